/*
 * Runs the tray program's Main through reflection on the test thread, while a driver thread waits
 * for the main window and drives it by calling its private event handlers on the UI thread. Each
 * test checks the status text, the applied settings, the exchange folders and the log. SetUp
 * writes settings.dat from m_Lines before Main starts. Run closes the program through the exit
 * handler unless the drive step already ended it, so Main returns, and then it rethrows any
 * failure from the driver thread on the test thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using LanvoVio;
using SolmeRel;

namespace Tests
{
    /// <summary>
    /// The tray program as Main starts it. Main runs on the test thread, which owns
    /// the single-instance mutex; a driver thread uses the window and the menu as a person would.
    /// </summary>
    [TestFixture]
    public class TrayTests
    {
        private Stub m_Stub;
        // SolmeRel.exe's folder, where it keeps settings.dat
        private string m_AppDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new folder for each test, passed into the settings; the program creates IN, OUT, Sent
        /// and Control in it and writes connector.log there.
        /// </summary>
        private string m_Files;
        /// <summary>
        /// The settings as lines, kept so a test can change one line and compare it with the saved
        /// file: index 16 maps to m_iECODTimeout, and a wrong value at index 15 makes the service
        /// answer with error 1.
        /// </summary>
        private string[] m_Lines;

        [SetUp]
        public void SetUp()
        {
            m_Stub = new Stub();
            m_Files = Helpers.NewDir();
            m_Lines = Helpers.SettingsLines(m_Stub.Url, "user2", "pass2", Helpers.Gln2, m_Files);
            // With this file present, Main loads the settings at once and shows no first settings
            // dialog; the cancel test deletes it to get that dialog.
            Helpers.WriteSettings(m_AppDir, m_Lines);
        }

        [TearDown]
        public void TearDown()
        {
            m_Stub.Dispose();
            File.Delete(Path.Combine(m_AppDir, "settings.dat"));
        }

        private static T Find<T>() where T : Form
        {
            // Application.OpenForms is enumerated from the driver thread while the UI thread may
            // open or close forms, so the enumeration can throw; returning null then lets WaitFor
            // try again. IsHandleCreated is required before Invoke can be used on the form.
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (f is T && f.IsHandleCreated)
                        return (T)f;
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }

        private static void Call(MainApp app, string name)
        {
            app.Invoke((MethodInvoker)delegate
            {
                // Handlers are private, so they are found by name and called with the form as
                // sender; Invoke blocks the driver until the handler has run on the UI thread.
                typeof(MainApp).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { app, EventArgs.Empty });
            });
        }

        /// <summary>Starts Main, lets drive use the program, then leaves through "Выход".</summary>
        private void Run(Action<MainApp> drive)
        {
            // Set on the driver thread and read only after Join, so the test thread sees it.
            Exception failure = null;
            Thread driver = new Thread(() =>
            {
                MainApp app = null;
                try
                {
                    Assert.IsTrue(Helpers.WaitFor(() => (app = Find<MainApp>()) != null), "no window");
                    drive(app);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // Exiting ends Main's message loop so Run can return. It is skipped when drive
                // already exited or the form was disposed, as after the cancel in the first
                // dialog.
                if (app != null && !app.IsDisposed && !app.m_bExit)
                    Call(app, "menuExit_Click");
            });
            driver.Start();
            // Blocks the test thread until the program exits; Join then waits for the driver's
            // last step.
            typeof(MainApp).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            driver.Join();
            if (failure != null)
                throw failure;
        }

        private static void WaitStatus(MainApp app, string prefix)
        {
            // Polls until the status starts with the prefix; the message shows the last status
            // when the wait runs out.
            Assert.IsTrue(Helpers.WaitFor(() => app.Status != null && app.Status.StartsWith(prefix)), "status " + app.Status);
        }

        private static void Dialog(Action<Form3, TextBox[], Button, Button> use)
        {
            Form3 form = null;
            Assert.IsTrue(Helpers.WaitFor(() => (form = Find<Form3>()) != null), "no settings dialog");
            // Text boxes are taken in the order of form.Controls, and a test relies on that order
            // matching the settings lines, as boxes[16] matches m_Lines[16].
            TextBox[] boxes = new TextBox[Settings.LineCount];
            Button ok = null, cancel = null;
            int i = 0;
            foreach (Control c in form.Controls)
            {
                if (c is TextBox)
                    boxes[i++] = (TextBox)c;
                else if (c is Button)
                {
                    // Any button whose text is not OK is taken as the cancel button.
                    if (c.Text == "OK") ok = (Button)c; else cancel = (Button)c;
                }
            }
            // The test's actions run on the dialog's own thread, since PerformClick and Text must
            // not be used from the driver thread.
            form.Invoke((MethodInvoker)delegate { use(form, boxes, ok, cancel); });
        }

        [Test]
        public void StartShowsTheWindowAndAppliesTheSettings()
        {
            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                Assert.AreEqual("Настройки загружены", app.label1.Text);
                Assert.IsTrue(app.Visible);
                Assert.AreEqual("user2", app.m_settings.m_strECODUser);
                Assert.AreEqual(m_Stub.Url, app.m_WebServiceConnector.Url);
                foreach (string folder in new string[] { "IN", "OUT", "Sent", "Control" })
                    Assert.IsTrue(Directory.Exists(Path.Combine(m_Files, folder)), folder);
                StringAssert.Contains("Настройки загружены", File.ReadAllText(Path.Combine(m_Files, "connector.log")));
            });
        }

        [Test]
        public void SettingsMenuSavesAndAppliesTheSettings()
        {
            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                // Cleared so the next wait passes only on the load after OK, not on the load at
                // start.
                app.Status = "";
                Call(app, "menuOptions_Click");
                Dialog((form, boxes, ok, cancel) => { boxes[16].Text = "45"; ok.PerformClick(); });
                WaitStatus(app, "Настройки загружены");
                Assert.AreEqual(45, app.m_settings.m_iECODTimeout);
                m_Lines[16] = "45";
                Assert.AreEqual(String.Join("\r\n", m_Lines), Settings.Decrypt(m_AppDir));
            });
        }

        [Test]
        public void ExchangeSendsReceivesAndFetchesStatuses()
        {
            EDIWebService partner = new EDIWebService();
            partner.Url = m_Stub.Url;
            // Before the program starts, the partner sends one ORDERS document to Gln2, so the
            // exchange has a document to receive; Res "0" means it was accepted.
            Assert.AreEqual("0", partner.Send("user1", "pass1", Helpers.Gln2, "ORDERS", "1", "XML", "0", "", "<Order>5</Order>", 30).Res);

            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                // the service refuses the empty document, taken first, and the answer after it is
                // still sent; a document without Content is skipped
                string outFolder = Path.Combine(m_Files, "OUT");
                Helpers.WriteOutDocument(m_Files, "a.xml", "ordrsp", Helpers.Gln1, "");
                Helpers.WriteOutDocument(m_Files, "b.xml", "ordrsp", Helpers.Gln1, "");
                // The file listed second is overwritten with real content, so one empty document
                // comes before the answer.
                string answer = Path.GetFileName(Directory.GetFiles(outFolder)[1]);
                Helpers.WriteOutDocument(m_Files, answer, "ordrsp", Helpers.Gln1, "<Answer>5</Answer>");
                Helpers.WriteOutDocument(m_Files, "nocontent.xml", "ordrsp", Helpers.Gln1, "");
                string noContent = Path.Combine(outFolder, "nocontent.xml");
                // Removing the whole Content element, not just its text, gives a document without
                // Content.
                File.WriteAllText(noContent, File.ReadAllText(noContent).Replace("<Content></Content>", ""));
                Call(app, "menuTransfer_Click");
                WaitStatus(app, "Обмен данными завершен");
                Assert.AreEqual(0, app.CurrentErrorState);
                Assert.AreEqual("Обмен данными завершен", app.label1.Text);
                Assert.IsTrue(File.Exists(Path.Combine(m_Files, "Sent", answer)));
                // The empty document and the one without Content stay in OUT; only the answer was
                // moved to Sent.
                Assert.AreEqual(2, Directory.GetFiles(outFolder).Length);
                string[] received = Directory.GetFiles(Path.Combine(m_Files, "IN"));
                Assert.AreEqual(1, received.Length);
                StringAssert.Contains("<Content><Order>5</Order>", File.ReadAllText(received[0]));
                // The answer is the second document sent, after the partner's, so the ListPBEx
                // control file shows tracking id 2.
                StringAssert.Contains("<tracking-id>2</tracking-id>", File.ReadAllText(Path.Combine(m_Files, "Control", "PBEx_22.xml")));
                // The partner receives document 2 and gets the answer's content back, so the
                // answer was delivered.
                Assert.AreEqual("<Answer>5</Answer>", partner.Receive("user1", "pass1", Helpers.Gln2, "ORDRSP", "2", "XML", "N", 30).Cnt);
                Assert.IsTrue(File.Exists(Path.Combine(m_Files, "Control", "PB_21.xml")));
                Assert.IsTrue(File.Exists(Path.Combine(m_Files, "Control", "rel.xml")));
            });
        }

        [Test]
        public void DoubleClickTogglesTheWindow()
        {
            Run(app =>
            {
                Call(app, "notifyIconWork_DoubleClick");
                Assert.IsFalse(app.Visible);
                Call(app, "notifyIconWork_DoubleClick");
                Assert.IsTrue(app.Visible);
            });
        }

        [Test]
        public void ExitLogsAndRemovesTheControlFile()
        {
            // The exit handler is expected to delete Control\ResFile.xml in the program's folder,
            // not in the exchange folder.
            Directory.CreateDirectory(Path.Combine(m_AppDir, "Control"));
            string control = Path.Combine(m_AppDir, "Control", "ResFile.xml");
            File.WriteAllText(control, "<x/>");
            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                Call(app, "menuExit_Click");
            });
            Assert.IsFalse(File.Exists(control));
            StringAssert.EndsWith("Закрытие приложения\r\n", File.ReadAllText(Path.Combine(m_Files, "connector.log")));
        }

        [Test]
        public void ServiceErrorStopsTheExchange()
        {
            // With this line wrong, the exchange ends with error state 1 and the answer stays in
            // OUT.
            m_Lines[15] = "wrong";
            Helpers.WriteSettings(m_AppDir, m_Lines);
            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                Helpers.WriteOutDocument(m_Files, "answer.xml", "ordrsp", Helpers.Gln1, "<Answer/>");
                Call(app, "menuTransfer_Click");
                WaitStatus(app, "Ошибка обмена данными");
                Assert.AreEqual(1, app.CurrentErrorState);
                Assert.AreEqual("Ошибка обмена данными: 1", app.label1.Text);
                Assert.IsTrue(File.Exists(Path.Combine(m_Files, "OUT", "answer.xml")));
            });
        }

        [Test]
        public void UnmovableDocumentStopsTheExchange()
        {
            Run(app =>
            {
                WaitStatus(app, "Настройки загружены");
                // With Sent gone, moving the sent answer fails, which gives error state -1 and
                // leaves the file in OUT.
                Directory.Delete(Path.Combine(m_Files, "Sent"));
                Helpers.WriteOutDocument(m_Files, "answer.xml", "ordrsp", Helpers.Gln1, "<Answer/>");
                Call(app, "menuTransfer_Click");
                WaitStatus(app, "Ошибка обмена данными");
                Assert.AreEqual(-1, app.CurrentErrorState);
                Assert.IsTrue(File.Exists(Path.Combine(m_Files, "OUT", "answer.xml")));
            });
        }

        [Test]
        public void CancelInTheFirstSettingsDialogEndsTheProgram()
        {
            // Without settings the program opens the settings dialog at start; cancel there must
            // end it, set m_bExit and write no settings file.
            File.Delete(Path.Combine(m_AppDir, "settings.dat"));
            MainApp started = null;
            Run(app =>
            {
                started = app;
                Dialog((form, boxes, ok, cancel) => cancel.PerformClick());
                Assert.IsTrue(Helpers.WaitFor(() => app.IsDisposed), "still running");
            });
            Assert.IsTrue(started.m_bExit);
            Assert.IsFalse(File.Exists(Path.Combine(m_AppDir, "settings.dat")));
        }
    }
}
