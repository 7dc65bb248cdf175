/*
 * Asks the web service, through ListMB, for the list of documents waiting in the mailbox for one
 * relationship, and keeps the returned content in the public ResXML field. Receive calls Process
 * once for each incoming relationship, checks the integer result, and only then reads ResXML.
 */
using System;

namespace LanvoVio
{
    public class GetListMB
    {
        private LogFile m_Log;
        private Settings m_settings;
        private EDIWebService m_WebServiceConnector;

        public string ResXML;

        public GetListMB(LogFile p_Log, Settings p_settings, EDIWebService p_WebServiceConnector)
        {
            m_Log = p_Log;
            m_settings = p_settings;
            m_WebServiceConnector = p_WebServiceConnector;
        }

        /// <summary>
        /// Получение списка документов в почтовом ящике по связи,
        /// список сохраняется в ResXML
        /// </summary>
        public int Process(
            string relation_id,
            string partner_iln,
            string partner_name,
            string document_type,
            string document_version,
            string document_standard,
            string document_test,
            string description,
            string test,
            string form
            )
        {
            RetRes l_RetRes;
            string l_res;
            string l_cnt;
            int l_Res;

            try
            {
                // The login, password and timeout come from Settings; the empty string fills the
                // argument slot just before the timeout.
                l_RetRes = m_WebServiceConnector.ListMB(m_settings.m_strECODUser, m_settings.m_strECODPasswd,
                    partner_iln, document_type, document_version, document_standard, document_test, "", m_settings.m_iECODTimeout);
            }
            catch (Exception exc)
            {
                m_Log.Log(exc.ToString());
                // -2 marks a call that threw; ResXML then keeps whatever an earlier call left in
                // it.
                return -2;
            }

            l_res = l_RetRes.Res;

            l_cnt = l_RetRes.Cnt;

            // Res is the service's status text; Receive treats any result other than 0 as a
            // failure.
            l_Res = Convert.ToInt16(l_res);
            ResXML = l_cnt;

            return l_Res;
        }
    }
}
