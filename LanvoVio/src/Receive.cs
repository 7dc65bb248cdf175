/*
 * Downloads incoming XML documents for the declared relationships and stores each one as a wrapped
 * file in the IN folder. For each relationship it gets the mailbox list through GetListMB and
 * reads its document-info entries. It filters those entries by receive date, fetches each document
 * with the web service Receive call, writes it with a Housekeeping header, and can then mark it as
 * received. The first failure ends the whole run with a code: a list or server status, -2 for a
 * failed service call, -6 for an unreadable list, or -1 for a write error. A result of 0 means
 * every relationship was handled.
 */
using System;
using System.Xml;
using System.IO;

namespace LanvoVio
{
    public class Receive
    {
        private LogFile m_Log;
        private Settings m_settings;
        private EDIWebService m_WebServiceConnector;
        private Relationships m_Relationships;

        public Receive(LogFile p_Log, Settings p_settings, EDIWebService p_WebServiceConnector, Relationships p_Relationships)
        {
            m_Log = p_Log;
            m_settings = p_settings;
            m_WebServiceConnector = p_WebServiceConnector;
            m_Relationships = p_Relationships;
        }

        /// <summary>
        /// Получение документов
        /// </summary>
        /// <returns></returns>
        public int Process(DateTime DateStart, DateTime DateEnd)
        {
            GetListMB l_Data;
            int l_Res, i, j;
            string l_partner_iln;
            string l_document_type;
            string l_tracking_id;
            string l_document_standard;
            string l_sub_res;
            string l_sub_cnt;
            string l_fileName;
            DateTime l_currDateTime;
            XmlDocument l_RootDoc = new XmlDocument();
            l_RootDoc.XmlResolver = null;
            XmlDocument l_TempDoc = new XmlDocument();
            XmlElement l_Root;
            XmlElement l_Temp;
            XmlNodeList l_InfoNodeList;
            XmlNodeList l_TempNodeList;
            string l_ReceiveDate;
            DateTime l_ReceiveDate1;
            // A DateStart or DateEnd equal to new DateTime() switches that side of the date filter
            // off.
            DateTime defDate = new DateTime();
            RetRes l_RetRes;

            m_Log.Log("Получение файлов");

            // One GetListMB is reused for all relationships, and each successful list call
            // overwrites its ResXML.
            l_Data = new GetListMB(m_Log, m_settings, m_WebServiceConnector);

            // перебираем объявленные связи
            for (i = 0; i < m_Relationships.RelAmount; i++)
            {
                // Only relationships whose direction is not OUT and whose standard is exactly XML
                // are polled; both comparisons are case-sensitive.
                if (m_Relationships.RS[i].direction == "OUT")
                    continue;
                if (m_Relationships.RS[i].document_standard != "XML")
                    continue;

                // нужные связи только идут сюда
                SetStatus("Получение файлов (" + m_Relationships.RS[i].relation_id + ")");

                // GetListMB returns 0 on success. Any other value, including -2 for a call that
                // threw, stops the run before later relationships are polled.
                l_Res = l_Data.Process(
                    m_Relationships.RS[i].relation_id,
                    m_Relationships.RS[i].partner_iln,
                    m_Relationships.RS[i].partner_name,
                    m_Relationships.RS[i].document_type,
                    m_Relationships.RS[i].document_version,
                    m_Relationships.RS[i].document_standard,
                    m_Relationships.RS[i].document_test,
                    m_Relationships.RS[i].description,
                    m_Relationships.RS[i].test,
                    m_Relationships.RS[i].form
                    );

                if (l_Res != 0)
                {
                    m_Log.Log("Ошибка получения списка файлов " + l_Res);
                    return l_Res;
                }

                try
                {
                    // The same XmlDocument is reused, so LoadXml replaces the previous
                    // relationship's list. Its XmlResolver is null, so external references in the
                    // list are not resolved.
                    l_RootDoc.LoadXml(l_Data.ResXML);
                }
                catch (Exception ex)
                {
                    m_Log.Log("Неправильный формат в сообщении ListPbRes");
                    m_Log.Log(ex.ToString());
                    return -6;
                }

                l_Root = l_RootDoc.DocumentElement;

                // GetElementsByTagName searches all descendants, so document-info entries at any
                // depth are counted.
                l_InfoNodeList = l_Root.GetElementsByTagName("document-info");


                // обработка файлов
                m_Log.Log("Файлов для загрузки - " + l_InfoNodeList.Count);

                for (j = 0; j < l_InfoNodeList.Count; j++)
                {
                    // The entry's children are wrapped in a single rel root so they parse as a
                    // standalone document and can be queried by tag name; the first match of each
                    // tag is used.
                    l_TempDoc.LoadXml("<rel>" + l_InfoNodeList[j].InnerXml + "</rel>");
                    l_Temp = l_TempDoc.DocumentElement;

                    l_TempNodeList = l_Temp.GetElementsByTagName("receive-date");
                    // An entry that lacks any required field is logged and skipped, and the
                    // remaining entries are still processed.
                    if (l_TempNodeList.Count == 0)
                    {
                        m_Log.Log("Ошибка в списке файлов, нет receive-date");
                        continue;
                    }
                    l_ReceiveDate = l_TempNodeList[0].InnerText;

                    l_ReceiveDate1 = ParseDate(l_ReceiveDate);

                    // Both bounds are inclusive, so an entry dated exactly DateStart or DateEnd is
                    // kept. An empty receive-date parses to the default value, which falls before
                    // any DateStart that is set.
                    if (DateStart != defDate)
                    {
                        if (l_ReceiveDate1 < DateStart)
                            continue;
                    }

                    if (DateEnd != defDate)
                    {
                        if (l_ReceiveDate1 > DateEnd)
                            continue;
                    }

                    l_TempNodeList = l_Temp.GetElementsByTagName("partner-iln");
                    if (l_TempNodeList.Count == 0)
                    {
                        m_Log.Log("Ошибка в списке файлов, нет partner_iln");
                        continue;
                    }
                    l_partner_iln = l_TempNodeList[0].InnerText;

                    l_TempNodeList = l_Temp.GetElementsByTagName("document-type");
                    if (l_TempNodeList.Count == 0)
                    {
                        m_Log.Log("Ошибка в списке файлов, нет document-type");
                        continue;
                    }
                    l_document_type = l_TempNodeList[0].InnerText;

                    l_TempNodeList = l_Temp.GetElementsByTagName("tracking-id");
                    if (l_TempNodeList.Count == 0)
                    {
                        m_Log.Log("Ошибка в списке файлов, нет tracking-id");
                        continue;
                    }
                    l_tracking_id = l_TempNodeList[0].InnerText;

                    l_TempNodeList = l_Temp.GetElementsByTagName("document-standard");
                    if (l_TempNodeList.Count == 0)
                    {
                        m_Log.Log("Ошибка в списке файлов, нет document-standard");
                        continue;
                    }
                    l_document_standard = l_TempNodeList[0].InnerText;

                    try
                    {
                        // Partner, type, tracking id and standard for the download come from the
                        // list entry, not from the relationship.
                        l_RetRes = m_WebServiceConnector.Receive(m_settings.m_strECODUser, m_settings.m_strECODPasswd, l_partner_iln, l_document_type, l_tracking_id, l_document_standard, "N", m_settings.m_iECODTimeout);
                    }
                    catch (Exception exc)
                    {
                        m_Log.Log(exc.ToString());
                        return -2;
                    }

                    l_sub_res = l_RetRes.Res;
                    l_sub_cnt = l_RetRes.Cnt;


                    // Only a positive status aborts the run; zero and negative statuses go on to
                    // write the content.
                    if (Convert.ToInt16(l_sub_res) > 0)
                        return Convert.ToInt16(l_sub_res);


                    // получили содержимое, сейчас надо записать в файл
                    // вначале надо врапить контент, пока щас оно лежит как есть 
                    l_currDateTime = DateTime.Now;

                    // The name is built from the relationship: the files folder, then IN, then
                    // type_relation_timestamp.xml, where the timestamp has 17 digits down to
                    // milliseconds. For example, type ORDERS and relation 12 give ORDERS_12_
                    // followed by those digits.
                    l_fileName = m_settings.m_strFilesFolder + @"\IN\" + m_Relationships.RS[i].document_type + "_" +
                        m_Relationships.RS[i].relation_id + "_" +
                        l_currDateTime.ToString("yyyyMMddHHmmssfff") + ".xml";

                    l_fileName.Replace(@"\\", @"\");

                    try
                    {
                        // Every part is written with Write, not WriteLine, so the whole wrapper
                        // sits on one line with tabs between its elements. Content holds the
                        // service text unchanged, and Send later reads back the same Housekeeping
                        // and Content elements.
                        StreamWriter l_Writer = new StreamWriter(l_fileName);

                        l_Writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
                        l_Writer.Write("<Document>");
                        l_Writer.Write("\t<Housekeeping>");
                        // The received date and time are local time taken once before the file
                        // name was built, so they match the timestamp in the name.
                        l_Writer.Write("\t\t<DateReceived>" + l_currDateTime.ToString("yyyy-MM-dd") + "</DateReceived>");
                        l_Writer.Write("\t\t<TimeReceived>" + l_currDateTime.ToString("HH:mm:ss") + "</TimeReceived>");
                        l_Writer.Write("\t\t<direction>" + m_Relationships.RS[i].direction + "</direction>");
                        l_Writer.Write("\t\t<relation-id>" + m_Relationships.RS[i].relation_id + "</relation-id>");
                        l_Writer.Write("\t\t<partner-iln>" + m_Relationships.RS[i].partner_iln + "</partner-iln>");
                        l_Writer.Write("\t\t<document-type>" + m_Relationships.RS[i].document_type + "</document-type>");
                        l_Writer.Write("\t\t<document-version>" + m_Relationships.RS[i].document_version + "</document-version>");
                        l_Writer.Write("\t\t<GLN>" + m_settings.m_strUserGLN + "</GLN>");
                        l_Writer.Write("\t</Housekeeping>");
                        l_Writer.Write("\t<Content>");
                        l_Writer.Write(l_sub_cnt);
                        l_Writer.Write("\t</Content>");
                        l_Writer.Write("</Document>");
                        l_Writer.Flush();
                        l_Writer.Close();
                    }
                    catch
                    {
                        // Any write failure returns -1 without a log entry, and documents already
                        // written stay in IN.
                        return -1;
                    }

                    m_Log.Log("Записан файл " + l_fileName);

                    // делаем квитанцию, принял документ
                    if (m_settings.m_ChangeDocumentStatus)
                    {
                        try
                        {
                            m_WebServiceConnector.ChangeDocumentStatus(m_settings.m_strECODUser, m_settings.m_strECODPasswd, l_tracking_id, "R");
                        }
                        catch (Exception exc)
                        {
                            m_Log.Log("Ошибка при изменении статуса документа");
                            m_Log.Log(exc.ToString());
                            return -2;
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Status text goes only to the log.
        /// </summary>
        private void SetStatus(string Text)
        {
            m_Log.Log(Text);
        }


        /// <summary>
        /// Reads the date by fixed positions: characters 0-3 give the year, 5-6 the month and 8-9
        /// the day. When the text is longer than 10 characters, 11-12 give the hour, 14-15 the
        /// minute and 17-18 the second; the separators in between are ignored. A 19-character
        /// yyyy-MM-dd HH:mm:ss value yields a date and time, a 10-character value yields midnight
        /// of that day, and an empty string yields the default DateTime. A value longer than 10 but
        /// shorter than 19 characters makes Substring throw.
        /// </summary>
        private DateTime ParseDate(string date)
        {
            string YearS;
            string MonthS;
            string DayS;
            string HourS;
            string MinuteS;
            string SecondS;
            DateTime retDate;
            DateTime defDate = new DateTime();

            retDate = defDate;

            if (date == "")
            {
                return retDate;
            }

            YearS = date.Substring(0, 4);
            MonthS = date.Substring(5, 2);
            DayS = date.Substring(8, 2);

            if (date.Length > 10)
            {
                HourS = date.Substring(11, 2);
                MinuteS = date.Substring(14, 2);
                SecondS = date.Substring(17, 2);

                retDate = new DateTime(int.Parse(YearS), int.Parse(MonthS), int.Parse(DayS),
                                        int.Parse(HourS), int.Parse(MinuteS), int.Parse(SecondS));
            }
            else
            {
                retDate = new DateTime(int.Parse(YearS), int.Parse(MonthS), int.Parse(DayS));
            }

            return retDate;
        }

    }
}
