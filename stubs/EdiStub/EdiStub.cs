// Stand-in for the outside EDI web service that EDIWebService (LanvoVio/src/Reference.cs)
// calls over SOAP 1.1. It is not the real service: it answers the seven operations that the
// connector and the tray program call, on 127.0.0.1, keeping the documents in memory.
//   mono EdiStub.exe PORT DATA_FOLDER
// DATA_FOLDER holds users.txt (one user a line: login;password;GLN) and, for each user,
// LOGIN.xml: the relations list that Relationships returns to that user.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace EdiStub
{
    class Document
    {
        public string Id, From, To, Type, Version, Standard, Content, Status;
        public DateTime Time;
    }

    class Program
    {
        const string Ns = "http://www.comarch.com/";

        static string m_Data;
        static List<Document> m_Docs = new List<Document>();

        static void Main(string[] args)
        {
            m_Data = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        static void Answer(HttpListenerContext context)
        {
            // the client sends UTF-8; Load reads the encoding from the XML declaration
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            string action = context.Request.Headers["SOAPAction"].Trim('"');
            string op = action.Substring(action.LastIndexOf('/') + 1);
            Dictionary<string, string> arg = new Dictionary<string, string>();
            foreach (XmlNode node in request.GetElementsByTagName(op, Ns)[0].ChildNodes)
                arg[node.LocalName] = node.InnerText;
            Console.WriteLine(op + " " + arg["Name"]);

            string res = "0", cnt = "";
            string gln = Login(arg["Name"], arg["Password"]);
            if (gln == null)
                res = "1";
            else if (op == "Relationships")
            {
                string file = Path.Combine(m_Data, arg["Name"] + ".xml");
                if (File.Exists(file))
                    cnt = File.ReadAllText(file);
                else
                    res = "2";
            }
            // a document with no content is refused
            else if (op == "Send" && arg["DocumentContent"] == "")
                res = "3";
            else if (op == "Send")
            {
                Document doc = new Document();
                doc.Id = (m_Docs.Count + 1).ToString();
                doc.From = gln;
                doc.To = arg["PartnerIln"];
                doc.Type = arg["DocumentType"];
                doc.Version = arg["DocumentVersion"];
                doc.Standard = arg["DocumentStandard"];
                doc.Content = arg["DocumentContent"];
                doc.Status = "N";
                doc.Time = DateTime.Now;
                m_Docs.Add(doc);
                cnt = doc.Id;
            }
            else if (op == "ListMB")
                cnt = List(gln, arg, false, true);
            else if (op == "ListPB")
                cnt = List(gln, arg, false, false);
            else if (op == "ListPBEx")
                cnt = List(gln, arg, true, false);
            else
            {
                // Receive and ChangeDocumentStatus take one of the caller's documents
                Document doc = m_Docs.Find(d => d.Id == arg["TrackingId"] && d.To == gln);
                if (doc == null)
                    res = "2";
                else if (op == "Receive")
                    cnt = doc.Content;
                else
                    doc.Status = arg["Status"];
            }

            StringBuilder sb = new StringBuilder();
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.OmitXmlDeclaration = true;
            using (XmlWriter w = XmlWriter.Create(sb, ws))
            {
                w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                w.WriteStartElement(op + "Response", Ns);
                w.WriteStartElement(op + "Result", Ns);
                w.WriteElementString("Res", Ns, res);
                w.WriteElementString("Cnt", Ns, cnt);
                w.WriteEndDocument();
            }
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + sb);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // GLN of the user, or null for a wrong login or password
        static string Login(string name, string password)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(m_Data, "users.txt")))
            {
                string[] f = line.Split(';');
                if (f.Length == 3 && f[0] == name && f[1] == password)
                    return f[2];
            }
            return null;
        }

        // sent: documents the caller sent to the partner, else those the partner sent to it;
        // waiting: only those whose status is not yet "R"
        static string List(string gln, Dictionary<string, string> arg, bool sent, bool waiting)
        {
            StringBuilder sb = new StringBuilder("<document-list>");
            foreach (Document d in m_Docs)
            {
                if ((sent ? d.From : d.To) != gln || (sent ? d.To : d.From) != arg["PartnerIln"])
                    continue;
                if (!String.Equals(d.Type, arg["DocumentType"], StringComparison.OrdinalIgnoreCase))
                    continue;
                if (waiting && d.Status == "R")
                    continue;
                // ListPB and ListPBEx keep the documents of the period DateFrom..DateTo
                if (!waiting && (d.Time < Bound(arg, "DateFrom") || d.Time > Bound(arg, "DateTo")))
                    continue;
                sb.Append("<document-info><tracking-id>" + d.Id + "</tracking-id><partner-iln>" + (sent ? d.To : d.From) +
                    "</partner-iln><document-type>" + d.Type + "</document-type><document-version>" + d.Version +
                    "</document-version><document-standard>" + d.Standard + "</document-standard><status>" + d.Status +
                    "</status><receive-date>" + d.Time.ToString("yyyy-MM-dd HH:mm:ss") + "</receive-date></document-info>");
            }
            return sb.Append("</document-list>").ToString();
        }

        // a bound "YYYY-MM-DD" or "YYYY-MM-DD HH:MM:SS"; an empty or missing one does not limit,
        // and a DateTo without a time takes in that whole day
        static DateTime Bound(Dictionary<string, string> arg, string name)
        {
            string date;
            bool end = name == "DateTo";
            if (!arg.TryGetValue(name, out date) || date == "")
                return end ? DateTime.MaxValue : DateTime.MinValue;
            DateTime t = DateTime.ParseExact(date, date.Length > 10 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return end && date.Length <= 10 ? t.AddDays(1).AddTicks(-1) : t;
        }
    }
}
