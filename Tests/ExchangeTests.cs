/*
 * Runs the exchange steps one at a time against an EdiStub process that is started for every test
 * and killed after it. The nested Connector class prepares a settings folder for one user, points
 * it at the process's URL and builds the objects the steps share. User1 and User2 are the two
 * users, whose relations carry ORDERS from user1 to user2 and ORDRSP back. Each test then checks
 * the returned code or what the steps leave in the IN, OUT, Sent and Control folders. One test
 * instead catches a raw request with an HttpListener to check its encoding.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using NUnit.Framework;
using LanvoVio;

namespace Tests
{
    /// <summary>
    /// The work that the licence holds back, begun behind it: the classes that LanvoVio.cs
    /// hands the work to, joined as it joins them, against the web service stand-in.
    /// </summary>
    [TestFixture]
    public class ExchangeTests
    {
        private Stub m_Stub;

        [SetUp]
        public void StartStub()
        {
            m_Stub = new Stub();
        }

        [TearDown]
        public void StopStub()
        {
            m_Stub.Dispose();
        }

        /// <summary>A connector folder as ReadSettings_Process, CheckFolders and InitWeb_Process leave it.</summary>
        private class Connector
        {
            public string Dir;
            public Settings Settings = new Settings();
            public LogFile Log = new LogFile();
            public EDIWebService Web = new EDIWebService();
            public Relationships Rel = new Relationships();

            public Connector(Stub stub, string login, string password, string gln, string blocked = "")
            {
                Dir = Helpers.NewDir();
                string[] lines = Helpers.SettingsLines(stub.Url, login, password, gln, Dir);
                lines[26] = blocked;
                Helpers.WriteSettings(Dir, lines);
                Assert.AreEqual("OK", Settings.LoadSettings(Dir));
                Log.LogFileName = Settings.m_strLogFile;
                Assert.IsTrue(Log.CheckLogFile());
                Assert.IsTrue(LanvoVio.LanvoVio.CheckFolders(Dir));
                Web.Url = Settings.m_strServerURI;
                Rel.Init(Log, Settings, Web);
            }

            /// <summary>
            /// Downloads the relation list with Process, then parses it; the first non-zero code is
            /// returned, so 0 means both steps succeeded.
            /// </summary>
            public int ReadRelations()
            {
                int res = Rel.Process();
                return res != 0 ? res : Rel.ParseRelations();
            }

            /// <summary>
            /// Full paths of the files directly inside one of the connector's folders.
            /// </summary>
            public string[] Files(string folder)
            {
                return Directory.GetFiles(Path.Combine(Dir, folder));
            }
        }

        private Connector User1(string blocked = "") { return new Connector(m_Stub, "user1", "pass1", Helpers.Gln1, blocked); }
        private Connector User2() { return new Connector(m_Stub, "user2", "pass2", Helpers.Gln2); }

        /// <summary>
        /// Writes an OUT document with type "orders" addressed to Gln2, then runs Send; the tests
        /// that use it expect the file to leave OUT.
        /// </summary>
        private static void SendOrder(Connector c, string number)
        {
            Helpers.WriteOutDocument(c.Dir, "order" + number + ".xml", "orders", Helpers.Gln2, "<Order><Number>" + number + "</Number></Order>");
            Assert.AreEqual(0, new Send(c.Log, c.Settings, c.Web, c.Rel).Process());
        }

        [Test]
        public void ReadRelationsSavesAndParsesTheList()
        {
            Connector c = User1();
            Assert.AreEqual(0, c.ReadRelations());
            // Process stores the server's list in Control/rel.xml; user1's list holds relation 11
            // (OUT, ORDERS) and relation 12 (IN).
            StringAssert.Contains("<relation-id>11</relation-id>", File.ReadAllText(Path.Combine(c.Dir, "Control", "rel.xml")));
            Assert.AreEqual(2, c.Rel.RelAmount);
            Assert.AreEqual("11", c.Rel.RS[0].relation_id);
            Assert.AreEqual(Helpers.Gln2, c.Rel.RS[0].partner_iln);
            Assert.AreEqual("OUT", c.Rel.RS[0].direction);
            Assert.AreEqual("ORDERS", c.Rel.RS[0].document_type);
            Assert.AreEqual("IN", c.Rel.RS[1].direction);
        }

        [Test]
        public void SendMovesTheDocumentToSent()
        {
            Connector c = User1();
            c.ReadRelations();
            SendOrder(c, "1");
            Assert.AreEqual(0, c.Files("OUT").Length);
            Assert.AreEqual("order1.xml", Path.GetFileName(c.Files("Sent")[0]));
            // a document of the same name replaces the one in Sent
            SendOrder(c, "1");
            Assert.AreEqual(0, c.Files("OUT").Length);
            Assert.AreEqual(1, c.Files("Sent").Length);
        }

        [Test]
        public void RequestsGoOutInUtf8()
        {
            // A listener on a free port catches the request; it is only read, never answered.
            string url = "http://127.0.0.1:" + Helpers.FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            EDIWebService web = new EDIWebService();
            web.Url = url;
            // Starts the request asynchronously with no callback; GetContext below blocks until
            // the request arrives.
            web.BeginRelationships("user1", "pass1", 30, null, null);
            HttpListenerContext context = listener.GetContext();
            Assert.AreEqual("text/xml; charset=utf-8", context.Request.ContentType);
            StringAssert.StartsWith("<?xml", new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
            listener.Close();
        }

        [Test]
        public void ReceiveWritesTheDocumentIntoInWithinTheRange()
        {
            Connector sender = User1();
            sender.ReadRelations();
            SendOrder(sender, "2");

            Connector c = User2();
            c.ReadRelations();
            Receive recv = new Receive(c.Log, c.Settings, c.Web, c.Rel);
            // A range in 2000 finds nothing to fetch, so IN stays empty.
            Assert.AreEqual(0, recv.Process(new DateTime(2000, 1, 1), new DateTime(2000, 12, 31)));
            Assert.AreEqual(0, c.Files("IN").Length);
            // With today as the start and a default DateTime as the end, the order sent above is
            // fetched; its file name starts with the document type and user2's receiving relation,
            // 21.
            Assert.AreEqual(0, recv.Process(DateTime.Today, new DateTime()));
            string[] files = c.Files("IN");
            Assert.AreEqual(1, files.Length);
            StringAssert.StartsWith("ORDERS_21_", Path.GetFileName(files[0]));
            string text = File.ReadAllText(files[0]);
            StringAssert.Contains("<Content><Order><Number>2</Number></Order>\t</Content>", text);
            StringAssert.Contains("<GLN>" + Helpers.Gln2 + "</GLN>", text);

            // the status was changed to received, so the next run has nothing to fetch
            Assert.AreEqual(0, recv.Process(new DateTime(), new DateTime()));
            Assert.AreEqual(1, c.Files("IN").Length);
        }

        [Test]
        public void StatusesAreSavedPerRelationAndDirection()
        {
            Connector sender = User1();
            sender.ReadRelations();
            SendOrder(sender, "3");
            Connector c = User2();
            c.ReadRelations();

            GetListPBs pb = new GetListPBs(sender.Log, sender.Settings, sender.Web);
            // RS[0] is relation 11 for the sender; below, it is relation 21 for the receiver.
            RelStr r = sender.Rel.RS[0];
            Assert.AreEqual(0, pb.Process(r.relation_id, r.partner_iln, r.partner_name, r.document_type, r.document_version,
                r.document_standard, r.document_test, r.description, r.test, r.form, r.direction, "", ""));
            // For the sending relation the statuses go to Control/PBEx_11.xml; for the receiving
            // one below, they go to Control/PB_21.xml.
            StringAssert.Contains("<partner-iln>" + Helpers.Gln2 + "</partner-iln>", File.ReadAllText(Path.Combine(sender.Dir, "Control", "PBEx_11.xml")));

            pb = new GetListPBs(c.Log, c.Settings, c.Web);
            r = c.Rel.RS[0];
            string file = Path.Combine(c.Dir, "Control", "PB_21.xml");
            Assert.AreEqual(0, pb.Process(r.relation_id, r.partner_iln, r.partner_name, r.document_type, r.document_version,
                r.document_standard, r.document_test, r.description, r.test, r.form, r.direction, "", ""));
            StringAssert.Contains("<partner-iln>" + Helpers.Gln1 + "</partner-iln>", File.ReadAllText(file));

            // a range in the past lists none of today's documents, one that holds today lists them
            Assert.AreEqual(0, pb.Process(r.relation_id, r.partner_iln, r.partner_name, r.document_type, r.document_version,
                r.document_standard, r.document_test, r.description, r.test, r.form, r.direction, "2020-01-01", "2020-12-31"));
            // Each call rewrites the same file, so its content reflects only the latest range.
            StringAssert.DoesNotContain("<document-info>", File.ReadAllText(file));
            Assert.AreEqual(0, pb.Process(r.relation_id, r.partner_iln, r.partner_name, r.document_type, r.document_version,
                r.document_standard, r.document_test, r.description, r.test, r.form, r.direction, "2020-01-01", DateTime.Today.ToString("yyyy-MM-dd")));
            StringAssert.Contains("<partner-iln>" + Helpers.Gln1 + "</partner-iln>", File.ReadAllText(file));
        }

        [Test]
        public void WrongPasswordIsAnAuthorisationError()
        {
            // A wrong password makes Relationships.Process return 1 and write no rel.xml.
            Connector c = new Connector(m_Stub, "user1", "wrong", Helpers.Gln1);
            Assert.AreEqual(1, c.Rel.Process());
            Assert.IsFalse(File.Exists(Path.Combine(c.Dir, "Control", "rel.xml")));
        }

        [Test]
        public void UnmatchedDocumentStaysInOut()
        {
            Connector c = User1();
            c.ReadRelations();
            // INVOIC matches none of user1's relations, so Send still returns 0 but leaves the
            // file in OUT.
            Helpers.WriteOutDocument(c.Dir, "other.xml", "INVOIC", Helpers.Gln2, "<Invoice/>");
            Assert.AreEqual(0, new Send(c.Log, c.Settings, c.Web, c.Rel).Process());
            Assert.AreEqual(1, c.Files("OUT").Length);
            Assert.AreEqual(0, c.Files("Sent").Length);
        }

        [Test]
        public void BlockedRelationIsDropped()
        {
            // Blocking 11 leaves only relation 12 after parsing.
            Connector c = User1("11");
            Assert.AreEqual(0, c.ReadRelations());
            Assert.AreEqual(1, c.Rel.RelAmount);
            Assert.AreEqual("12", c.Rel.RS[0].relation_id);
        }

        [Test]
        public void PreviousListIsKeptInRelBak()
        {
            Connector c = User1();
            string rel = Path.Combine(c.Dir, "Control", "rel.xml");
            // An existing rel.xml is kept as rel.bak when Process writes the new list.
            File.WriteAllText(rel, "<relations/>");
            Assert.AreEqual(0, c.Rel.Process());
            Assert.AreEqual("<relations/>", File.ReadAllText(Path.Combine(c.Dir, "Control", "rel.bak")));
            StringAssert.Contains("<relation-id>11</relation-id>", File.ReadAllText(rel));
        }
    }
}
