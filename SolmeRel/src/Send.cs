using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using LanvoVio;

namespace SolmeRel
{
	/// <summary>
	/// Summary description for Send.
	/// </summary>
	public class Send
	{
		private MainApp m_app;

		public Send(MainApp app)
		{
			m_app = app;
		}

		/// <summary>
		/// Sends every XML file in path that matches an outgoing link. Returns -5 if the folder
		/// cannot be listed, -2 on a service exception, -1 if a sent file cannot be moved to Sent,
		/// otherwise 0.
		/// </summary>
		public int Process(string path)
		{
			string[] files;
			//сообщения
			XmlDocument file = new XmlDocument();
			file.XmlResolver = null;

			XmlNodeList nodeList;
			XmlElement rootElement, hk;
			string strDocumentType, strPartnerIln, strDocumentVersion, strContent;

			string result;

			int nResult;
			RetRes pRes;
			string strDocId;

			//проверка файлов, которые необходимо отправить
			try
			{
				files=Directory.GetFiles(path,"*.xml");
			}
			catch(System.Exception e)
			{
				m_app.m_Log.Log(e.ToString());
				return(-5);
			}
			//перебор файлов
			for(int i=0;i<files.Length;i++)
			{
				m_app.m_Log.Log("Обработка файла "+files[i]);
				m_app.ReportRegularText(files[i]);
				//загрузка xml
				try
				{
					// An unreadable file is skipped and stays in place, so it is tried again on
					// the next pass.
					file.Load(files[i]);
				}
				catch(System.Exception e)
				{
					m_app.m_Log.Log(e.ToString());
					continue;
				}

				rootElement = file.DocumentElement;

				//получение необходимых параметров сообщения
				try
				{
					hk=rootElement["Housekeeping"];
					nodeList=hk.GetElementsByTagName("document-type");
					strDocumentType=nodeList[0].InnerText;
					nodeList=hk.GetElementsByTagName("partner-iln");
					strPartnerIln=nodeList[0].InnerText;
					nodeList=hk.GetElementsByTagName("document-version");
					strDocumentVersion=nodeList[0].InnerText;
					strContent=rootElement["Content"].InnerXml;
				}
				catch
				{
					m_app.m_Log.Log("Неправильный формат файла "+files[i]);
					continue;
				}

				// The document type is compared without case, while partner and version must match
				// exactly.
				strDocumentType=strDocumentType.ToUpper();

                int j;
                for (j=0;j< m_app.m_Relationships.RelAmount;j++)
                {
                    if (m_app.m_Relationships.RS[j].direction == "IN")
                        continue;
                    if (m_app.m_Relationships.RS[j].document_type.ToUpper() != strDocumentType)
                        continue;
                    if (m_app.m_Relationships.RS[j].partner_iln != strPartnerIln)
                        continue;
                    if (m_app.m_Relationships.RS[j].document_version != strDocumentVersion)
                        continue;
                    break;
                }

                // The loop ran to RelAmount only if no link matched.
                if (j == m_app.m_Relationships.RelAmount)
                {
                    m_app.m_Log.Log("Нет связей для файла "+files[i]);
                    continue;
                }

                m_app.m_Log.Log("Отправка файла " + files[i]);

				// Checked before the network call so that exit does not wait for a send to finish.
				if(m_app.m_bExit)
				{
					return(0);
				}

                try
                {
                    pRes = m_app.m_WebServiceConnector.Send(m_app.m_settings.m_strECODUser, m_app.m_settings.m_strECODPasswd, strPartnerIln, strDocumentType,
                        strDocumentVersion, "XML", m_app.m_Relationships.RS[j].document_test, "", strContent, m_app.m_settings.m_iECODTimeout);
                }
                catch(System.Exception e)
                {
					m_app.m_Log.Log("Ошибка при отсылке файла "+files[i]);
					m_app.m_Log.Log(e.ToString());
					return (-2);
                }

				strDocId=pRes.Cnt;
				result=pRes.Res;
				nResult=Convert.ToInt16(result);

				//в случае, если сообщение отправлено успешно, оно перемещается в папку отправленных
				//иначе повторится попытка отправлени при следующем запуске
				if(nResult==0)
				{
					// Keeps the leading backslash, so the Sent path joins without adding a
					// separator.
					string rename=files[i].Substring(files[i].LastIndexOf('\\'));
					try
					{
						
						File.Move(files[i],m_app.m_settings.m_strFilesFolder+"\\Sent"+rename);
						m_app.m_Log.Log("Файл "+files[i]+ " был перемещён в директорию Sent.");
					}
					catch(System.Exception e) 
					{	
						// Most likely a file of the same name is already in Sent; it is deleted
						// and the move tried again. Any other failure is logged and ends the pass;
						// the file stays in place.
						if(e is IOException && File.Exists(m_app.m_settings.m_strFilesFolder+"\\Sent"+rename))
						{
							File.Delete(m_app.m_settings.m_strFilesFolder+"\\Sent"+rename);
							File.Move(files[i],m_app.m_settings.m_strFilesFolder+"\\Sent"+rename);
							m_app.m_Log.Log("Файл "+files[i]+ " был переpзаписан в директории Sent.");
						}
						else
						{
							m_app.m_Log.Log(e.ToString());
							return(-1);
						}
					}
					m_app.m_Log.Log("Файл "+files[i]+ " отправлен. Submission_id "+strDocId);
				}
				else
				{
					m_app.m_Log.Log("Ошибка "+result+" при отсылке файла "+files[i]);
					continue;
				}
			}
			return(0);
		}
	}
}
