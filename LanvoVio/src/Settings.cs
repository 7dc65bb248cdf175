using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SolmeRel")]

namespace LanvoVio
{
    /// <summary>
    /// Settings of the connector. settings.dat in the connector folder holds the settings text,
    /// encrypted for the current user, one value per line in a fixed order (see LineCount).
    /// </summary>
    public class Settings
    {
        // количество строк в тексте настроек
        public const int LineCount = 27;

        public string m_strServerURI;
        public string m_strECODUser;
        public string m_strECODPasswd;
        public int m_iECODTimeout;
        public string m_strUserGLN;
        public string m_strFilesFolder;
        public string m_strLogFile;
        public bool m_bProxyUse;
        public string m_strProxyServer;
        public bool m_bProxyAuth;
        public string m_strProxyUser;
        public string m_strProxyPasswd;
        public string m_strProxyDomain;
        public bool m_ChangeDocumentStatus;

        // каталог, в котором лежит settings.dat этих настроек
        private string m_strDir;
        // строки текста настроек, null - настройки не загружены
        private string[] m_Lines;
        // заблокированные связи
        private string[] m_BlockedRel = new string[0];

        /// <summary>
        /// Loads settings.dat of the connector folder.
        /// </summary>
        /// <returns>"OK" or the error text</returns>
        public string LoadSettings(string dir)
        {
            string text = Decrypt(dir);
            if (text == "")
                return "Ошибка чтения файла настроек settings.dat";
            return SetText(dir, text);
        }

        /// <summary>
        /// Line part+1 of the settings text: -1 is the server address, 0 the version, 1 the GLN.
        /// </summary>
        public string ConfigInfo(int part)
        {
            if (m_Lines == null)
                return "Не указаны настройки параметров";
            if (part < -1 || part > 12)
                return "ERROR";
            return m_Lines[part + 1];
        }

        /// <summary>
        /// Writes the text, encrypted for the current user, to settings.dat of these settings.
        /// </summary>
        public bool Encrypt(string text)
        {
            try
            {
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(m_strDir + "\\settings.dat", data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <returns>the settings text, or "" if settings.dat is missing or can't be read</returns>
        public static string Decrypt(string dir)
        {
            try
            {
                byte[] data = File.ReadAllBytes(dir + "\\settings.dat");
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return "";
            }
        }

        public bool CheckBlockedRel(string relationId)
        {
            return Array.IndexOf(m_BlockedRel, relationId) >= 0;
        }

        /// <summary>
        /// Takes the settings text of the folder dir into the fields; used by LoadSettings and by
        /// the settings dialog.
        /// </summary>
        /// <returns>"OK" or the error text, the fields stay unchanged on error</returns>
        internal string SetText(string dir, string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            int timeout;
            if (lines.Length < LineCount)
                return "Неверный формат файла настроек";
            if (!Int32.TryParse(lines[16], out timeout))
                return "Неверно указан таймаут: " + lines[16];

            m_strDir = dir;
            m_Lines = lines;
            m_strServerURI = lines[0];
            m_strUserGLN = lines[2];
            m_strECODUser = lines[14];
            m_strECODPasswd = lines[15];
            m_iECODTimeout = timeout;
            m_strFilesFolder = lines[17];
            m_strLogFile = lines[18];
            m_bProxyUse = lines[19] == "1";
            m_strProxyServer = lines[20];
            m_bProxyAuth = lines[21] == "1";
            m_strProxyUser = lines[22];
            m_strProxyPasswd = lines[23];
            m_strProxyDomain = lines[24];
            m_ChangeDocumentStatus = lines[25] == "1";
            m_BlockedRel = lines[26].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return "OK";
        }
    }
}
