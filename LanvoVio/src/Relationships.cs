/*
 * Downloads the relationship list from the web service into Control\rel.xml, then parses that file
 * into the RS array, which Send and Receive read by index up to RelAmount. Init must run before
 * Process or ParseRelations. Process only writes the file and ParseRelations only reads it, so a
 * parse after a failed download still works on the older rel.xml. Results are 0 for success, a
 * positive service code passed through, -1 for a file copy or write failure, -2 for a service
 * exception, -3 for an unreadable file and -4 when no relation entries exist.
 */
using System;
using System.Xml;
using System.IO;

namespace LanvoVio
{
    /// <summary>
    /// Holds at most 150 relationships; only the first RelAmount entries are valid.
    /// </summary>
    public class Relationships
    {
        /// <summary>
        /// Each parse refills slots from index 0 and never clears the rest, so after a shorter list
        /// the slots past RelAmount still hold entries from an earlier parse.
        /// </summary>
        public RelStr[] RS = new RelStr[150];

        /// <summary>
        /// Assigned only after the parse loop finishes, so a ParseRelations call that returns early
        /// or throws leaves the count from the previous successful parse, or 0 before the first
        /// one.
        /// </summary>
        public int RelAmount;

        private LogFile m_Log;
        private Settings m_settings;
        private EDIWebService m_WebServiceConnector;

        /// <summary>
        /// Set only by Init; both public methods check it before doing any work.
        /// </summary>
        private bool init_done = false;

        /// <summary>
        /// RelStr is assigned field by field through the array index, so it must be a struct. The
        /// fields start as empty strings rather than null.
        /// </summary>
        public Relationships()
        {
            // to init array
            for (int i = 0; i < RS.Length; i++)
            {
                RS[i].relation_id = "";
                RS[i].partner_iln = "";
                RS[i].direction = "";
                RS[i].partner_name = "";
                RS[i].document_type = "";
                RS[i].document_version = "";
                RS[i].document_standard = "";
                RS[i].document_test = "";
                RS[i].description = "";
                RS[i].test = "";
                RS[i].form = "";
            }
        }

        /// <summary>
        /// Calling Init again replaces the dependencies but leaves RS and RelAmount as they are.
        /// </summary>
        public void Init(LogFile p_log, Settings p_settings, EDIWebService p_WebServiceConnector)
        {
            m_Log = p_log;
            m_settings = p_settings;
            m_WebServiceConnector = p_WebServiceConnector;
            init_done = true;
        }

        /// <summary>
        /// ф-я возвращает список связей. если файл уже существует,
        /// то предыдущая версия списка сохраняется в файл rel.bak
        /// </summary>
        public int Process()
        {
            string l_FileName;
            string l_FileNameBak;

            // ParseRelations builds the same rel.xml path, so the file written here is the one it
            // parses later.
            l_FileName = m_settings.m_strFilesFolder + "\\Control\\" + "rel.xml";
            l_FileNameBak = m_settings.m_strFilesFolder + "\\Control\\" + "rel.bak";


            if (!init_done)
                return -7;

            string l_cnt;
            string l_res;

            try
            {
                // The call, the Res check and Convert.ToInt16 share one try, so a non-numeric or
                // out-of-range Res is reported as -2 like a connection failure. For example, Res
                // "3" returns 3, while "0" or "-1" go on to saving the file.
                RetRes l_RetRes = m_WebServiceConnector.Relationships(m_settings.m_strECODUser, m_settings.m_strECODPasswd, m_settings.m_iECODTimeout);
                l_res = l_RetRes.Res;
                l_cnt = l_RetRes.Cnt;
                if (Convert.ToInt16(l_res) > 0)
                    return Convert.ToInt16(l_res);
            }
            catch (Exception exc)
            {
                m_Log.Log(exc.ToString());
                return -2;
            }


            m_Log.Log("Сохранение файла");

            // The backup is copied before the overwrite, so rel.bak always holds the previous
            // download.
            if (File.Exists(l_FileName))
                try
                {
                    // The overwrite flag replaces an older rel.bak; if the copy fails, -1 is
                    // returned before rel.xml is touched, so the current list stays in place.
                    File.Copy(l_FileName, l_FileNameBak, true);
                }
                catch
                {
                    return -1;
                }

            // записать этот файл
            try
            {
                // The received text is written unvalidated; ParseRelations reports any parse
                // failure later.
                using (StreamWriter l_SW = new StreamWriter(l_FileName))
                {
                    l_SW.Write(l_cnt);
                    l_SW.Flush();
                    l_SW.Close();
                }
            }
            catch
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// обработка файла параметров связи
        /// + удаление ненужных связей
        /// </summary>
        public int ParseRelations()
        {
            int j;
            XmlDocument l_RootDoc = new XmlDocument();
            // Keeps the loaded rel.xml from pulling in external resources while it is parsed.
            l_RootDoc.XmlResolver = null;
            // One document is reused for every entry; each LoadXml replaces what the previous
            // entry left in it.
            XmlDocument l_TempDoc = new XmlDocument();
            XmlNodeList l_Nodes;
            XmlNodeList l_TempNodeList;
            XmlElement l_Root;
            XmlElement l_Temp;

            if (!init_done)
                return -7;

            m_Log.Log("Обработка Файла параметров связей");

            string l_FileName;
            string l_partner_name;        // p/name поле
            string l_f_relation_id;       // rel_id
            string l_f_partner_iln;       // p_iln поле
            string l_f_direction;         // IN/OUT
            string l_f_document_type;     // docs
            string l_f_document_version;  // версия
            string l_f_document_standard; // XML/EDIFACT
            string l_f_document_test;     // Y/N
            string l_f_description;       // url_pic поле
            string l_f_test;              // tst/fst поле
            string l_f_form;              // F/T поле

            int l_RelAmount;

            l_FileName = m_settings.m_strFilesFolder + "\\Control\\" + "rel.xml";
            // The path always contains "\\Control\\rel.xml", so its length is never zero.
            if (l_FileName.Length == 0)
                return -3;

            // here we spec parameters
            try
            {
                // A missing file or malformed XML returns -3 here, leaving RS and RelAmount from
                // the last good parse.
                l_RootDoc.Load(l_FileName);
            }
            catch
            {
                m_Log.Log("Не удалось прочитать файл связей");
                return -3;
            }


            l_Root = l_RootDoc.DocumentElement;

            // The search covers every depth, so a relation element nested inside another one would
            // also be counted as a separate entry.
            l_Nodes = l_Root.GetElementsByTagName("relation");
            if (l_Nodes.Count == 0)
            {
                m_Log.Log("Ошибка обработки, связи не определены");
                return -4;
            }

            // l_RelAmount counts filled slots while j counts source entries, and they drift apart
            // once an entry is skipped. For example, if entry 0 lacks direction, entry 1 is stored
            // in RS[0].
            l_RelAmount = 0;

            for (j = 0; j < l_Nodes.Count; j++)
            {
                // Entries past the 150th are dropped, and a message is logged when that happens.
                if (l_RelAmount >= RS.Length)
                {
                    m_Log.Log("Достигнуто максимальное поддерживаемое количество связей: " + l_RelAmount);
                    break;
                }

                // An invalid entry throws here and aborts the parse, with RelAmount left
                // unchanged.
                l_TempDoc.LoadXml("<rel>" + l_Nodes[j].InnerXml + "</rel>");
                l_Temp = l_TempDoc.DocumentElement;

                // All eleven fields are required; a missing one logs the source index and skips
                // the entry without taking a slot. Only the first match is used, and because the
                // search goes to any depth, a same-named element nested deeper in the entry can be
                // the one picked.
                l_TempNodeList = l_Temp.GetElementsByTagName("partner-name");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи, индекс " + j);
                    continue;
                }
                l_partner_name = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("relation-id");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_relation_id = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("partner-iln");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_partner_iln = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("direction");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                // Stored untrimmed and case-sensitive. Receive skips only the exact text "OUT" and
                // Send skips only the exact text "IN", so a value such as "out" counts as both
                // inbound and outbound.
                l_f_direction = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("document-type");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_document_type = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("document-version");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_document_version = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("document-standard");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                // Receive handles only relations whose stored standard is exactly "XML", so other
                // standards are kept here but not downloaded.
                l_f_document_standard = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("document-test");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_document_test = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("description");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_description = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("test");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_test = l_TempNodeList[0].InnerText;

                l_TempNodeList = l_Temp.GetElementsByTagName("form");
                if (l_TempNodeList.Count == 0)
                {
                    m_Log.Log("Ошибка обработки связи для " + l_partner_name + ", индекс " + j);
                    continue;
                }
                l_f_form = l_TempNodeList[0].InnerText;

                // Blocked ids are dropped before they take a slot, so the stored indexes stay
                // contiguous.
                if (m_settings.CheckBlockedRel(l_f_relation_id))
                    continue;

                // Relations are stored in file order, minus skipped and blocked entries, so an
                // index into RS depends on what the last rel.xml contained.
                RS[l_RelAmount].relation_id = l_f_relation_id;
				RS[l_RelAmount].partner_iln = l_f_partner_iln;
				RS[l_RelAmount].direction = l_f_direction;
				RS[l_RelAmount].partner_name = l_partner_name;
				RS[l_RelAmount].document_type = l_f_document_type;
				RS[l_RelAmount].document_version = l_f_document_version;
                RS[l_RelAmount].document_standard = l_f_document_standard;
                RS[l_RelAmount].document_test = l_f_document_test;
                RS[l_RelAmount].description = l_f_description;
                RS[l_RelAmount].test = l_f_test;
                RS[l_RelAmount].form = l_f_form;
                ++l_RelAmount;
            }

            // кол - во связей - определилось
            RelAmount = l_RelAmount;
            m_Log.Log("Файл параметров связей обработан");
            // A file whose entries are all invalid or blocked still returns 0, with RelAmount set
            // to 0, so Send and Receive then find no relations to process.
            return 0;
        }
    }
}
