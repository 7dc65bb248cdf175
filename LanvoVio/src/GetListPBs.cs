using System;

namespace LanvoVio
{
    /// <summary>
    /// Fetches the status list for one relation and stores it as an XML file in the Control folder.
    /// </summary>
    public class GetListPBs
    {
        // объект настроек
        private Settings m_settings;
        // объект веб-сервиса
        private EDIWebService m_WebServiceConnector;
        // объект для ведения лога
        LogFile m_Log;

        // конструктор
        public GetListPBs(LogFile p_Log, Settings p_settings, EDIWebService p_WebServiceConnector)
        {
            m_Log = p_Log;
            m_settings = p_settings;
            m_WebServiceConnector = p_WebServiceConnector;
        }

        // параметры:
        // relation_id - ид связи
        // partner_iln - контрагент
        // partner_name - наименование контрагента
        // document_type - тип документа
        // document_version - версия документа
        // document_standard - стандарт документа
        // document_test - тестовый документ
        // description - описание
        // test - тестовый документ
        // form - форма проведения связи
        // dir - направление документооборота
        // DateFrom - дата начала
        // DateTo - дата окончания
        public int Process(string relation_id, string partner_iln, string partner_name, string document_type, string document_version, string document_standard, string document_test, string description, string test, string form, string dir, string DateFrom, string DateTo)
        {
            // Outgoing relations use ListPBEx sorted by "submission-date"; incoming ones use
            // ListPB. DateFrom and DateTo limit the period; the empty item filters stay unset.
            RetRes Ret;
            string Content, res;
            int EC;
            string FileName;

            try
            {
                if (dir == "OUT")
                    Ret = m_WebServiceConnector.ListPBEx(m_settings.m_strECODUser, m_settings.m_strECODPasswd, partner_iln, document_type, document_version, document_standard, document_test, DateFrom, DateTo, "", "", "submission-date", m_settings.m_iECODTimeout);
                else
                    Ret = m_WebServiceConnector.ListPB(m_settings.m_strECODUser, m_settings.m_strECODPasswd, partner_iln, document_type, document_version, document_standard, document_test, DateFrom, DateTo, "", "", m_settings.m_iECODTimeout);

            }
            catch (Exception ex1)
            {
                // Any transport exception maps to -2, "Ошибка соединения", in GetError.
                m_Log.Log(ex1.ToString());
                return -2;
            }
            res = Ret.Res;
            Content = Ret.Cnt;
            // Convert.ToInt16 throws on a non-numeric Res, and this call sits outside the try
            // block, so such a response escapes to the caller.
            EC = Convert.ToInt16(res);
            if (EC != 0)
            {
                return EC;
            }
            // The file name depends on direction and relation id, for example "PBEx_17.xml" or
            // "PB_17.xml". A later request for the same relation overwrites the earlier file.
            if (dir == "OUT")
                FileName = m_settings.m_strFilesFolder + "\\Control\\PBEx_" + relation_id + ".xml";
            else
                FileName = m_settings.m_strFilesFolder + "\\Control\\PB_" + relation_id + ".xml";
            try
            {
                //Файл в кодировке UTF-8
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(FileName))
                {
                    // StreamWriter defaults to UTF-8 without a BOM, which matches the declared
                    // encoding. The server content is written verbatim after this header.
                    sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
                    sw.Write(Content);
                    sw.Flush();
                    sw.Close();
                }
                m_Log.Log("Записан файл статусов " + FileName);
            }
            catch
            {
                return -1;
            }
            return 0;
        }
    }
}
