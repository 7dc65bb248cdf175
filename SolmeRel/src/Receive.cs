/*
 * For each inbound link taken from the relationship table, the message list comes from GetListMB
 * through the shared MainApp.GLobalParamStr, and each listed document is then fetched with the
 * service's Receive call. The document is stored with a Housekeeping header built from the link
 * and settings. When the settings enable it, the document is then marked on the service with
 * status "R". The first error code ends the whole pass, and files already written stay on disk.
 */
using System;
using System.Xml;
using System.IO;
using LanvoVio;

namespace SolmeRel
{
	/// <summary>
	/// Downloads the incoming documents of every inbound XML link into the IN folder.
	/// </summary>
	public class Receive
	{
		private MainApp m_app;

		public Receive(MainApp app)
		{
			m_app = app;
		}

		/// <summary>
		/// Returns the list or service code when it is not zero, -2 on a service exception, -6 on a
		/// list that can't be parsed, -1 when a file can't be written, otherwise 0.
		/// </summary>
		public int Process()
		{
			XmlDocument list = new XmlDocument();
			list.XmlResolver = null;
			XmlDocument entry = new XmlDocument();
			XmlNodeList infoList, nodeList;
			string strPartnerIln, strDocumentType, strTrackingId, strDocumentStandard;
			string filename;
			int nResult;
			RetRes pRes;
			DateTime now;

			m_app.m_Log.Log("Получение файлов");

			// Only the first RelAmount slots are read; slots above them may still hold entries
			// from an earlier parse.
			for (int i = 0; i < m_app.m_Relationships.RelAmount; i++)
			{
				Relationships.RelStr rel = m_app.m_Relationships.RS[i];
				// Outgoing links and links whose standard is not "XML" are skipped; any other
				// direction, even an empty one, is treated as inbound.
				if (rel.direction == "OUT" || rel.document_standard != "XML")
					continue;

				m_app.ReportRegularText("Получение файлов (" + rel.relation_id + ")");
				//запрос списка документов, список остается в GLobalParamStr
				nResult = m_app.m_GetListMB.Process(rel.relation_id, rel.partner_iln, rel.partner_name, rel.document_type,
					rel.document_version, rel.document_standard, rel.document_test, rel.description, rel.test, rel.form);
				if (nResult != 0)
				{
					m_app.m_Log.Log("Ошибка получения списка файлов " + nResult);
					return (nResult);
				}

				try
				{
					// The list must be read here, before the next GetListMB call replaces the
					// shared field.
					list.LoadXml(m_app.GLobalParamStr);
				}
				catch (System.Exception e)
				{
					m_app.m_Log.Log("Неправильный формат в сообщении ListMB");
					m_app.m_Log.Log(e.ToString());
					return (-6);
				}

				infoList = list.DocumentElement.GetElementsByTagName("document-info");
				m_app.m_Log.Log("Файлов для загрузки - " + infoList.Count);

				for (int j = 0; j < infoList.Count; j++)
				{
					// Wrapping the entry's inner XML in a synthetic root lets each document-info
					// be searched on its own; one entry document is reused for every pass.
					entry.LoadXml("<rel>" + infoList[j].InnerXml + "</rel>");
					try
					{
						nodeList = entry.DocumentElement.GetElementsByTagName("partner-iln");
						// A missing tag makes the indexer yield null, so InnerText throws and the
						// entry is logged by index and skipped without stopping the pass.
						strPartnerIln = nodeList[0].InnerText;
						nodeList = entry.DocumentElement.GetElementsByTagName("document-type");
						strDocumentType = nodeList[0].InnerText;
						nodeList = entry.DocumentElement.GetElementsByTagName("tracking-id");
						strTrackingId = nodeList[0].InnerText;
						nodeList = entry.DocumentElement.GetElementsByTagName("document-standard");
						strDocumentStandard = nodeList[0].InnerText;
					}
					catch
					{
						m_app.m_Log.Log("Ошибка в списке файлов, индекс " + j);
						continue;
					}

					try
					{
						pRes = m_app.m_WebServiceConnector.Receive(m_app.m_settings.m_strECODUser, m_app.m_settings.m_strECODPasswd,
							strPartnerIln, strDocumentType, strTrackingId, strDocumentStandard, "N", m_app.m_settings.m_iECODTimeout);
					}
					catch (System.Exception e)
					{
						m_app.m_Log.Log(e.ToString());
						return (-2);
					}

					// Only a positive code stops the pass: "3" returns 3, while "0" or "-1" both
					// go on to write the file.
					nResult = Convert.ToInt16(pRes.Res);
					if (nResult > 0)
						return (nResult);

					//документ записывается в IN в обертке
					now = DateTime.Now;
					// With type T and link 12 the name is IN\T_12_ followed by a 17-digit local
					// time stamp down to milliseconds.
					filename = m_app.m_settings.m_strFilesFolder + @"\IN\" + rel.document_type + "_" + rel.relation_id + "_" +
						now.ToString("yyyyMMddHHmmssfff") + ".xml";
					try
					{
						StreamWriter oStream = new StreamWriter(filename);
						// The parts carry tabs but no line breaks, so the file is one line, and
						// Cnt is inserted as is inside Content.
						oStream.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
						oStream.Write("<Document>");
						oStream.Write("\t<Housekeeping>");
						oStream.Write("\t\t<DateReceived>" + now.ToString("yyyy-MM-dd") + "</DateReceived>");
						oStream.Write("\t\t<TimeReceived>" + now.ToString("HH:mm:ss") + "</TimeReceived>");
						oStream.Write("\t\t<direction>" + rel.direction + "</direction>");
						oStream.Write("\t\t<relation-id>" + rel.relation_id + "</relation-id>");
						oStream.Write("\t\t<partner-iln>" + rel.partner_iln + "</partner-iln>");
						oStream.Write("\t\t<document-type>" + rel.document_type + "</document-type>");
						oStream.Write("\t\t<document-version>" + rel.document_version + "</document-version>");
						// The GLN comes from the settings, not from the link.
						oStream.Write("\t\t<GLN>" + m_app.m_settings.m_strUserGLN + "</GLN>");
						oStream.Write("\t</Housekeeping>");
						oStream.Write("\t<Content>");
						oStream.Write(pRes.Cnt);
						oStream.Write("\t</Content>");
						oStream.Write("</Document>");
						oStream.Flush();
						oStream.Close();
					}
					catch
					{
						return (-1);
					}
					m_app.m_Log.Log("Записан файл " + filename);

					//квитанция о приеме документа
					if (m_app.m_settings.m_ChangeDocumentStatus)
					{
						try
						{
							// The receipt is sent only after the file has been written, so a
							// failed write never marks a document as received.
							m_app.m_WebServiceConnector.ChangeDocumentStatus(m_app.m_settings.m_strECODUser, m_app.m_settings.m_strECODPasswd, strTrackingId, "R");
						}
						catch (System.Exception e)
						{
							m_app.m_Log.Log("Ошибка при изменении статуса документа");
							m_app.m_Log.Log(e.ToString());
							return (-2);
						}
					}
				}
			}
			return (0);
		}
	}
}
