/*
 * Fetches the latest status list for one partner and document kind from the EDI web service and
 * saves it as an XML control file named after the relation id. A dir of "OUT" uses ListPBEx with
 * "submission-date" and writes PBEx_<id>.xml; any other dir uses ListPB and writes PB_<id>.xml.
 * Returns -2 if the call throws, the service's nonzero code unchanged, -1 if writing fails,
 * otherwise 0.
 */
using System;
using System.IO;
using LanvoVio;

namespace SolmeRel
{
	public class GetListPBs
	{
		private MainApp m_app;

		public GetListPBs(MainApp app)
		{
			m_app = app;
		}
		public int Process(string relation_id,string partner_iln,string partner_name,string document_type,string document_version,string document_standard, string document_test,string description,string test,string form,string dir)
		{
			RetRes pRes;
			String strResult,strContent;

			int nResult;
			string filename;
			//запрос последних статусов
			try
			{
				if(dir=="OUT")
				{
					pRes=m_app.m_WebServiceConnector.ListPBEx(m_app.m_settings.m_strECODUser,m_app.m_settings.m_strECODPasswd,partner_iln,document_type,document_version
						,document_standard,document_test,"","",
						"","","submission-date",m_app.m_settings.m_iECODTimeout);
				}
				else
				{
					pRes=m_app.m_WebServiceConnector.ListPB(m_app.m_settings.m_strECODUser,m_app.m_settings.m_strECODPasswd,partner_iln,document_type,document_version
						,document_standard,document_test,"","",
						"","",m_app.m_settings.m_iECODTimeout);
				}
			}
			catch(System.Exception e)
			{
				m_app.m_Log.Log(e.ToString());
				//работа приложения приостанавливается до тех пор пока не будет достигнуто
				//согласование аварийных ситуаций
				return (-2);
			}

			strResult=pRes.Res;
			strContent=pRes.Cnt;

			nResult=Convert.ToInt16(strResult);
			// A nonzero service code returns before the write, so any earlier control file for
			// this relation is left as it was.
			if(nResult!=0) return(nResult);

			if(dir=="OUT")
				filename=m_app.m_settings.m_strFilesFolder+"\\Control\\PBEx_"+relation_id+".xml";
			else
				filename=m_app.m_settings.m_strFilesFolder+"\\Control\\PB_"+relation_id+".xml";
			//запись списка последних статусов в контрольный файл
			try
			{
				using(StreamWriter oStream = new StreamWriter(filename))
				{
					// StreamWriter's default encoding is UTF-8, which matches the declaration
					// written here ahead of the content.
					oStream.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
					oStream.Write(strContent);
					oStream.Flush();
					oStream.Close();
				}
				m_app.m_Log.Log("Записан файл статусов "+filename);
			}
			catch
			{
				return(-1);
			}

			return( 0);

		}
	}
}
