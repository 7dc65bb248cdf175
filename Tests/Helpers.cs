/*
 * Provides the tests' shared pieces: unique temp folders, a 27-line settings text, settings.dat
 * written through Settings, a free local port, a polling wait, OUT documents and relation XML.
 * Stub builds a data folder with two users and their relation lists, then starts EdiStub.exe under
 * mono with the port and that folder. It returns once the process has printed its first line, and
 * Dispose kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanvoVio;

namespace Tests
{
    static class Helpers
    {
        public const string Gln1 = "4600000000001", Gln2 = "4600000000002";

        public static string NewDir()
        {
            // A GUID in "N" form makes each folder unique; the folders are not removed here.
            string dir = Path.Combine(Path.GetTempPath(), "edi-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The 27 settings lines, in settings.dat order.</summary>
        public static string[] SettingsLines(string server, string login, string password, string gln, string folder)
        {
            // Index k+1 holds "p"+k for k from 2 to 12, so GetConfigInfo(12) gives "p12". Index 16
            // is the timeout "30", 18 the log path inside the folder, 19 and 21 turn proxy use and
            // proxy authorisation off, and 26 lists no blocked relations.
            return new string[] { server, "1.0", gln, "p2", "p3", "p4", "p5", "p6", "p7", "p8", "p9", "p10", "p11", "p12",
                login, password, "30", folder, Path.Combine(folder, "connector.log"), "0", "proxy:3128", "0", "pu", "pp", "pd", "1", "" };
        }

        /// <summary>Writes dir's settings.dat as the settings dialog hands it on: Settings.Encrypt.</summary>
        public static void WriteSettings(string dir, string[] lines)
        {
            string text = String.Join("\r\n", lines);
            Settings settings = new Settings();
            // SetText both checks the text and records dir, which Encrypt writes into; either
            // failure throws.
            if (settings.SetText(dir, text) != "OK" || !settings.Encrypt(text))
                throw new Exception("settings.dat not written");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; stopping the listener releases it
            // for the caller.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Checks the condition first and then every 100 ms; returns true as soon as it holds, or
        /// false once the deadline (default 20 s) has passed.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static void WriteOutDocument(string folder, string name, string type, string partner, string content)
        {
            File.WriteAllText(Path.Combine(folder, "OUT", name),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Document><Housekeeping><document-type>" + type + "</document-type><partner-iln>" +
                partner + "</partner-iln><document-version>1</document-version></Housekeeping><Content>" + content + "</Content></Document>");
        }

        public static string Relation(string id, string partner, string direction, string type)
        {
            // partner-name is "P" plus the id, for example "P11"; version, standard, test flags
            // and form are fixed.
            return "<relation><relation-id>" + id + "</relation-id><partner-iln>" + partner + "</partner-iln><partner-name>P" + id +
                "</partner-name><direction>" + direction + "</direction><document-type>" + type + "</document-type><document-version>1" +
                "</document-version><document-standard>XML</document-standard><document-test>0</document-test><description>d</description>" +
                "<test>0</test><form>4</form></relation>";
        }
    }

    /// <summary>
    /// The web service stand-in (stubs/EdiStub) on a free port of 127.0.0.1: user1 sends ORDERS to
    /// user2 (relations 11 and 21), user2 answers with ORDRSP (relations 22 and 12).
    /// </summary>
    class Stub : IDisposable
    {
        public string Url;
        private Process m_Process;

        public Stub()
        {
            string data = Helpers.NewDir();
            // One user per line as login;password;GLN, matching the logins used by User1 and
            // User2.
            File.WriteAllText(Path.Combine(data, "users.txt"), "user1;pass1;" + Helpers.Gln1 + "\nuser2;pass2;" + Helpers.Gln2 + "\n");
            File.WriteAllText(Path.Combine(data, "user1.xml"), "<relations>" + Helpers.Relation("11", Helpers.Gln2, "OUT", "ORDERS") +
                Helpers.Relation("12", Helpers.Gln2, "IN", "ORDRSP") + "</relations>");
            File.WriteAllText(Path.Combine(data, "user2.xml"), "<relations>" + Helpers.Relation("21", Helpers.Gln1, "IN", "ORDERS") +
                Helpers.Relation("22", Helpers.Gln1, "OUT", "ORDRSP") + "</relations>");

            int port = Helpers.FreePort();
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EdiStub.exe") + "\" " + port + " \"" + data + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            m_Process = Process.Start(psi);
            // Blocks until the process writes its first output line, so Url is set and the
            // constructor returns only after that.
            m_Process.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            m_Process.Kill();
        }
    }
}
