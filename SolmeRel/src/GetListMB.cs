/*
 * Asks the EDI web service for the message list of one partner and document kind. It returns the
 * service's status code and leaves the returned content in the shared MainApp.GLobalParamStr.
 */
using System;
using LanvoVio;

namespace SolmeRel
{
	public class GetListMB
	{
		private MainApp m_app;

		public GetListMB(MainApp app)
		{
			m_app = app;
		}
		public int Process(string relation_id,string partner_iln,string partner_name,string document_type,string document_version,string document_standard, string document_test,string description,string test,string form)
		{
			RetRes pRes;
			String strResult;

			int nResult;
			//запрос списка запросов
			try
			{
				pRes=m_app.m_WebServiceConnector.ListMB(m_app.m_settings.m_strECODUser,m_app.m_settings.m_strECODPasswd,
					partner_iln,document_type,document_version,
					document_standard,document_test,"",m_app.m_settings.m_iECODTimeout);
			}
			catch(System.Exception e)
			{
				m_app.m_Log.Log(e.ToString());
				//работа приложения приостанавливается до тех пор пока не будет достигнуто
				//согласование аварийных ситуаций
				return (-2);
			}

			strResult=pRes.Res;

			// The service reports its status as text in Res, which is read as a 16-bit number.
			nResult=Convert.ToInt16(strResult);

			// Cnt is stored whatever the code, so callers must check the return value before
			// reading GLobalParamStr.
			m_app.GLobalParamStr=pRes.Cnt;

			return(nResult);

		}
	}
}
