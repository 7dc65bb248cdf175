using System;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Does the accounting program's part: creates the connector and calls ITTConn on a connector
    /// folder given as the argument, printing each answer.
    /// </summary>
    class Program
    {
        // опрос функции _Result, пока задача не завершена
        static string Poll(Func<string> result)
        {
            string res;
            while ((res = result()) == "")
                Thread.Sleep(200);
            return res;
        }

        static void Main(string[] args)
        {
            string dir = args[0];
            LanvoVio.ITTConn conn = new LanvoVio.LanvoVio();

            conn.Init(Environment.UserName);
            Console.WriteLine("ReadSettings: " + conn.ReadSettings(dir));
            Console.WriteLine("ReadSettings_Result: " + Poll(conn.ReadSettings_Result));
            Console.WriteLine("GetSettings:\n" + conn.GetSettings(dir));
            for (int part = -1; part <= 12; part++)
                Console.WriteLine("GetConfigInfo(" + part + "): " + conn.GetConfigInfo(part, dir));
            Console.WriteLine("GetUserGLN: " + conn.GetUserGLN());
            Console.WriteLine("InitWeb: " + conn.InitWeb());
            Console.WriteLine("InitWeb_Result: " + Poll(conn.InitWeb_Result));
            Console.WriteLine("ReadRelations: " + conn.ReadRelations());
            conn.Exit();
            // the worker ends on its next idle pass, while this thread still lives
            Thread.Sleep(1500);
        }
    }
}
