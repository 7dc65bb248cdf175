/*
 * Uploads the wrapped XML files found in the OUT folder and moves each accepted one to Sent. For
 * each file it reads document-type, partner-iln and document-version from Housekeeping and looks
 * for a relationship matching them. It then sends the Content element's inner XML through the web
 * service. Unreadable files and files with no matching relationship stay in OUT. A failed call, a
 * non-zero status or a failed move ends the run with a code, and 0 means all files were processed.
 */
using System;
using System.Xml;
using System.IO;

namespace LanvoVio
{
	public class Send
	{
		private LogFile m_Log;
		private Settings m_settings;
		private EDIWebService m_WebServiceConnector;
		private Relationships m_Relationships;

		public Send(LogFile p_Log, Settings p_settings, EDIWebService p_WebServiceConnector, Relationships p_Relationships)
		{
			m_Log = p_Log;
			m_settings = p_settings;
			m_WebServiceConnector = p_WebServiceConnector;
			m_Relationships = p_Relationships;
		}

		/// <summary>
		///     Отправка документов
		/// </summary>
		/// <returns></returns>
		public int Process()
		{
			string[] l_Files;
			XmlDocument l_RootDoc = new XmlDocument();
			l_RootDoc.XmlResolver = null;
			XmlNodeList l_TempNodeList;
			XmlElement l_Root;
			XmlElement l_Temp;
			string l_DocType;
			string l_recipientIln;
			string l_docVersion;
			string l_docStandard = "";
			string l_Test = "";
			RetRes l_RetRes;

			int k;
			string l_sub_res;
			int l_res;

			string l_sub_cnt;

			m_Log.Log("Отправка файлов");

			try
			{
				// If the folder cannot be listed, the method returns -5 before anything is sent.
				l_Files = Directory.GetFiles(m_settings.m_strFilesFolder + "\\OUT\\", "*.xml");
			}
			catch (Exception exc)
			{
				m_Log.Log(exc.ToString());
				return -5;
			}

			// Перебор файлов в каталоге OUT
			for (int i = 0; i < l_Files.Length; i++)
			{
				m_Log.Log("Обработка файла " + l_Files[i]);
				try
				{
					l_RootDoc.Load(l_Files[i]);
				}
				catch (Exception ex)
				{
					m_Log.Log(ex.ToString());
					continue;
				}
				l_Root = l_RootDoc.DocumentElement;
				// A missing Housekeeping element or any missing field raises an exception inside
				// this block, and the bare catch logs the file and skips it.
				try
				{
					l_Temp = l_Root["Housekeeping"];
					l_TempNodeList = l_Temp.GetElementsByTagName("document-type");
					l_DocType = l_TempNodeList[0].InnerText;

					l_TempNodeList = l_Temp.GetElementsByTagName("partner-iln");
					l_recipientIln = l_TempNodeList[0].InnerText;

					l_TempNodeList = l_Temp.GetElementsByTagName("document-version");
					l_docVersion = l_TempNodeList[0].InnerText;
				}
				catch
				{
					m_Log.Log("Неправильный формат файла " + l_Files[i]);
					continue;
				}

				l_DocType = l_DocType.ToUpper();

				// проверяем, а разрешён ли этот документ
				for (k = 0; k < m_Relationships.RelAmount; k++)
				{
					if (m_Relationships.RS[k].direction == "IN")
						continue;
					if (m_Relationships.RS[k].document_type.ToUpper() != l_DocType)
						continue;
					if (m_Relationships.RS[k].partner_iln != l_recipientIln)
						continue;
					if (m_Relationships.RS[k].document_version != l_docVersion)
						continue;

					break;
				}

				// нашли
				if (k != m_Relationships.RelAmount)
				{
					// The standard is always sent as XML and the type in upper case; only the test
					// flag comes from the matched relationship.
					l_docStandard = "XML";
					l_Test = m_Relationships.RS[k].document_test;

					m_Log.Log("Отправка файла " + l_Files[i]);
					try
					{
						l_RetRes = m_WebServiceConnector.Send(m_settings.m_strECODUser, m_settings.m_strECODPasswd, l_recipientIln, l_DocType, l_docVersion, l_docStandard, l_Test, "", l_Root["Content"].InnerXml, m_settings.m_iECODTimeout);
					}
					catch(Exception exc)
					{
						m_Log.Log("Ошибка при отсылке файла " + l_Files[i]);
						m_Log.Log(exc.ToString());
						return -2;
					}

					l_sub_res = l_RetRes.Res;
					l_sub_cnt = l_RetRes.Cnt;

					l_res = Convert.ToInt16(l_sub_res);

					if (l_res != 0)
					{
						m_Log.Log("Ошибка " + l_sub_res + " при отсылке файла " + l_Files[i]);
						return l_res;
					}

					string l_FileName = l_Files[i].Substring(l_Files[i].LastIndexOf('\\'));

					try
					{
						File.Move(l_Files[i], m_settings.m_strFilesFolder + "\\Sent" + l_FileName);
						m_Log.Log("Файл " + l_Files[i] + " был перемещён в директорию Sent.");
					}
					catch (Exception exc)
					{
						// If the target already exists, the old copy in Sent is replaced. Any other
						// failure is logged and ends the run; the file then stays in OUT.
						if (exc is IOException && File.Exists(m_settings.m_strFilesFolder + "\\Sent" + l_FileName))
						{
							File.Delete(m_settings.m_strFilesFolder + "\\Sent" + l_FileName);
							File.Move(l_Files[i], m_settings.m_strFilesFolder + "\\Sent" + l_FileName);
							m_Log.Log("Файл " + l_Files[i] + " был переpзаписан в директории Sent.");
						}
						else
						{
							m_Log.Log(exc.ToString());
							return -1;
						}
					}



				    m_Log.Log("Файл " + l_Files[i] + " отправлен. Submission_id " + l_sub_cnt);
				}
			}

			return 0;
		}
	}
}
