using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using LanvoVio;

namespace Tests
{
    /// <summary>The connector's API as the accounting program calls it.</summary>
    [TestFixture]
    public class ConnectorTests
    {
        private string m_Dir;
        private string[] m_Lines;
        private LanvoVio.LanvoVio m_Conn;

        [SetUp]
        public void SetUp()
        {
            m_Dir = Helpers.NewDir();
            m_Lines = Helpers.SettingsLines("http://127.0.0.1:1/", "user1", "pass1", Helpers.Gln1, m_Dir);
            Helpers.WriteSettings(m_Dir, m_Lines);
            m_Conn = new LanvoVio.LanvoVio();
        }

        [TearDown]
        public void TearDown()
        {
            // Ends the worker thread that Init started, so it does not run on into the next test.
            m_Conn.Exit();
        }

        private static string Poll(Func<string> result)
        {
            string res = "";
            // The lambda stores each answer, so if WaitFor times out (20 s), res is still "" and
            // the test's assert fails on that value.
            Helpers.WaitFor(() => (res = result()) != "");
            return res;
        }

        private string ReadSettings()
        {
            m_Conn.Init("buh");
            // An empty immediate answer means the request was queued for the worker; the outcome
            // comes only from ReadSettings_Result.
            Assert.AreEqual("", m_Conn.ReadSettings(m_Dir));
            return Poll(m_Conn.ReadSettings_Result);
        }

        [Test]
        public void InitStartsOneWorkerPerProcess()
        {
            Assert.AreEqual("Не произведена инициализация", m_Conn.ReadSettings(m_Dir));
            Assert.AreNotEqual("", ReadSettings());

            string second = null;
            // A second connector, created and initialised on another thread, still gets the
            // not-initialised answer, because only the first connector's worker serves the
            // process.
            Thread other = new Thread(() => { LanvoVio.LanvoVio conn = new LanvoVio.LanvoVio(); conn.Init(); second = conn.ReadSettings(m_Dir); });
            other.Start();
            other.Join();
            Assert.AreEqual("Не произведена инициализация", second);
        }

        [Test]
        public void ReadSettingsPreparesFoldersAndTheLicenceRefuses()
        {
            Assert.AreEqual("Ошибка чтения файла лицензии!", ReadSettings());
            // Folder names as CheckFolders creates them under the working folder, which here is
            // m_Dir.
            foreach (string folder in new string[] { "IN", "OUT", "Sent", "Control" })
                Assert.IsTrue(Directory.Exists(Path.Combine(m_Dir, folder)), folder);
            Assert.IsTrue(File.Exists(Path.Combine(m_Dir, "connector.log")));

            // every call behind the licence is held back
            Assert.AreEqual("Не загружена конфигурация", m_Conn.ReadRelations());
            Assert.AreEqual("Не загружена конфигурация", m_Conn.SendFiles());
            Assert.AreEqual("Не загружена конфигурация", m_Conn.ReceiveFiles("2024-01-01", ""));
            Assert.AreEqual("Не загружена конфигурация", m_Conn.GetStatuses());
            Assert.AreEqual("Не загружена конфигурация", m_Conn.ChangePassword("pass1", "new"));
            Assert.AreEqual("Не загружена конфигурация", m_Conn.GetLicenseInformation());
            // ShowOptions only queues the request; its result carries the same licence error.
            Assert.IsTrue(m_Conn.ShowOptions(m_Dir));
            Assert.AreEqual("Ошибка чтения файла лицензии!", m_Conn.ShowOptions_Result());
        }

        [Test]
        public void ReadSettingsWithoutSettingsFile()
        {
            File.Delete(Path.Combine(m_Dir, "settings.dat"));
            Assert.AreEqual("Ошибка чтения файла лицензии!", ReadSettings());
            // Without settings.dat the settings text is empty, and GetConfigInfo answers as
            // Settings.ConfigInfo does when nothing is loaded.
            Assert.AreEqual("", m_Conn.GetSettings(m_Dir));
            Assert.AreEqual("Не указаны настройки параметров", m_Conn.GetConfigInfo(1, m_Dir));
        }

        [Test]
        public void InitWebTakesTheSettings()
        {
            ReadSettings();
            Assert.AreEqual("", m_Conn.InitWeb());
            Assert.AreEqual("OK", Poll(m_Conn.InitWeb_Result));
        }

        [Test]
        public void SettingsTextConfigLinesAndGln()
        {
            ReadSettings();
            Assert.AreEqual(String.Join("\r\n", m_Lines), m_Conn.GetSettings(m_Dir));
            Assert.AreEqual("http://127.0.0.1:1/", m_Conn.GetConfigInfo(-1, m_Dir));
            Assert.AreEqual("1.0", m_Conn.GetConfigInfo(0, m_Dir));
            Assert.AreEqual(Helpers.Gln1, m_Conn.GetConfigInfo(1, m_Dir));
            Assert.AreEqual("p12", m_Conn.GetConfigInfo(12, m_Dir));
            Assert.AreEqual("ERROR", m_Conn.GetConfigInfo(13, m_Dir));
            Assert.AreEqual("ERROR", m_Conn.GetConfigInfo(-2, m_Dir));
            Assert.AreEqual(Helpers.Gln1, m_Conn.GetUserGLN());
        }

        [Test]
        public void ExitEndsTheWorker()
        {
            ReadSettings();
            // The private MainThread field is read by reflection to check later whether the first
            // worker has ended.
            Thread first = (Thread)typeof(LanvoVio.LanvoVio).GetField("MainThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Conn);
            m_Conn.Exit();
            // an Init right after Exit starts its worker only once the first one has ended
            m_Conn.Init("buh");
            Assert.IsFalse(first.IsAlive);
            m_Conn.Exit();
            Assert.AreEqual("Не произведена инициализация", m_Conn.ReadSettings(m_Dir));
            // Gives any remaining worker time for its idle pass before InitWeb is queued.
            Thread.Sleep(1500);
            // InitWeb enqueues without checking Init, but no worker is left to run it
            m_Conn.InitWeb();
            Thread.Sleep(1500);
            Assert.AreEqual("", m_Conn.InitWeb_Result());
        }

        [Test]
        public void SettingsDialogHandsOnTheEditedSettings()
        {
            Form3 form = new Form3(new LogFile(), m_Dir);
            form.Show();
            TextBox gln = null;
            Button ok = null;
            // The GLN box is found by its text and the OK button by its caption; no other box
            // holds Gln1.
            foreach (Control c in form.Controls)
            {
                if (c is TextBox && ((TextBox)c).Text == Helpers.Gln1)
                    gln = (TextBox)c;
                if (c is Button && c.Text == "OK")
                    ok = (Button)c;
            }
            gln.Text = Helpers.Gln2;
            // PerformClick runs ok_Click, which validates the text and sets DialogResult without a
            // modal loop.
            ok.PerformClick();

            Assert.AreEqual(DialogResult.OK, form.DialogResult);
            Assert.AreEqual(Helpers.Gln2, form.new_Settings.m_strUserGLN);
            Assert.AreEqual(String.Join("\r\n", m_Lines).Replace(Helpers.Gln1, Helpers.Gln2), form.strNewSettings);
            // the worker saves them into the same folder
            Assert.IsTrue(form.new_Settings.Encrypt(form.strNewSettings));
            Assert.AreEqual(form.strNewSettings, Settings.Decrypt(m_Dir));
            form.Dispose();
        }
    }

    /// <summary>The rules of Settings.</summary>
    [TestFixture]
    public class SettingsTests
    {
        [Test]
        public void LinesGoToTheirFields()
        {
            string dir = Helpers.NewDir();
            string[] lines = Helpers.SettingsLines("http://h/", "login", "pw", Helpers.Gln1, "/files");
            // Turns the proxy on, status change off and adds two blocked relations, differing from
            // the SettingsLines defaults.
            lines[19] = "1";
            lines[25] = "0";
            lines[26] = "7;9";
            Helpers.WriteSettings(dir, lines);

            Settings s = new Settings();
            Assert.AreEqual("Не указаны настройки параметров", s.ConfigInfo(0));
            Assert.AreEqual("OK", s.LoadSettings(dir));
            Assert.AreEqual("http://h/", s.m_strServerURI);
            Assert.AreEqual("login", s.m_strECODUser);
            Assert.AreEqual("pw", s.m_strECODPasswd);
            Assert.AreEqual(30, s.m_iECODTimeout);
            Assert.AreEqual("/files", s.m_strFilesFolder);
            Assert.AreEqual(Path.Combine("/files", "connector.log"), s.m_strLogFile);
            Assert.IsTrue(s.m_bProxyUse);
            Assert.AreEqual("proxy:3128", s.m_strProxyServer);
            Assert.IsFalse(s.m_bProxyAuth);
            Assert.AreEqual("pu", s.m_strProxyUser);
            Assert.AreEqual("pp", s.m_strProxyPasswd);
            Assert.AreEqual("pd", s.m_strProxyDomain);
            Assert.IsFalse(s.m_ChangeDocumentStatus);
            Assert.IsTrue(s.CheckBlockedRel("7"));
            Assert.IsTrue(s.CheckBlockedRel("9"));
            // Blocked ids are whole entries split at ';', so "79" matches neither "7" nor "9".
            Assert.IsFalse(s.CheckBlockedRel("79"));
        }

        [Test]
        public void UnusableTextIsRefused()
        {
            string dir = Helpers.NewDir();
            string[] lines = Helpers.SettingsLines("http://h/", "login", "pw", Helpers.Gln1, "/files");
            lines[16] = "thirty";
            Settings s = new Settings();
            // The timeout check names the bad value; a two-line text fails the line-count check
            // first.
            Assert.AreEqual("Неверно указан таймаут: thirty", s.SetText(dir, String.Join("\r\n", lines)));
            Assert.AreEqual("Неверный формат файла настроек", s.SetText(dir, "http://h/\r\n1.0"));
            Assert.AreEqual("Не указаны настройки параметров", s.ConfigInfo(-1));
            // Nothing was written to dir, so Decrypt gives "" and LoadSettings reports the read
            // error.
            Assert.AreNotEqual("OK", s.LoadSettings(dir));
        }
    }
}
