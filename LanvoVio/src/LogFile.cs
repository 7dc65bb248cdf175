/*
 * Appends timestamped, user-tagged lines to a text file whose path is set in LogFileName.
 * CheckLogFile must run first because it sets the flag that Log checks; until it succeeds, every
 * Log call writes nothing.
 */
using System;
using System.IO;

namespace LanvoVio
{
    public class LogFile
    {
        private bool m_HaveLog;

        public string User;
        public string LogFileName;

        public LogFile()
        {
        }

        public bool CheckLogFile()
        {
            FileInfo fi = new FileInfo(LogFileName);
            if (fi.Exists)
            {
                m_HaveLog = true;
                return true;
            }
            else
            {
                // A missing log file is created empty, but only when its folder already exists;
                // only an IOException is turned into false.
                if (System.IO.Directory.Exists(fi.DirectoryName))
                {
                    try
                    {
                        File.AppendAllText(LogFileName, "");
                        m_HaveLog = true;
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }
                else
                    return false;
            }
        }


        public void Log(string message)
        {
            if (m_HaveLog)
            {
                string l_user;
                // An empty User is shown as a placeholder. Each entry starts with |~~| and the
                // date and time in the current culture's short formats.
                if (User == "")
                    l_user = "<не указан>";
                else
                    l_user = User;

                File.AppendAllText(LogFileName, "|~~|" + DateTime.Now.ToShortDateString() + " " +
                                                    DateTime.Now.ToShortTimeString() + " - " +
                                                    l_user + " : " +
                                                    message + "\r\n");
            }
        }
    }
}
