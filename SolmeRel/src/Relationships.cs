/*
 * Fetches the list of document relationships through the web service connector, saves the returned
 * content as Control\rel.xml in the configured files folder, and later parses that file into the
 * fixed-size RS array of RelStr records. ParseRelations reads only the file on disk, so it sees
 * whatever Process (or an earlier run) last wrote there. Both methods report their outcome as
 * integer codes: 0 for success, negative values for local failures, and Process also passes
 * positive service results through. Consumers read RS entries from index 0 up to RelAmount.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols; 
using System.Xml;
using LanvoVio;

namespace SolmeRel
{
  	/// <summary>
  	/// Класс для работы со связями электронных документов
  	/// </summary>
  	public class Relationships
  	{
    		/// <summary>
    		/// Count of leading RS entries filled by the last successful ParseRelations; entries
    		/// past it may still hold data from an earlier parse, since they are not cleared.
    		/// </summary>
    		public int RelAmount;
    		private MainApp m_app = null;
    		/// <summary>
    		/// Fixed capacity of 150 relations; ParseRelations stops storing once k reaches
    		/// RS.Length.
    		/// </summary>
    		public RelStr[] RS = new RelStr[150];

    		public Relationships(MainApp app)
    		{
      			m_app = app;
      			// RelStr is a struct, so each array element already exists and its fields can be
      			// assigned in place; setting them to empty strings means readers never get null
      			// from an unfilled slot.
      			for (int i = 0; i < RS.Length; i++ )
      			{
        				RS[i].relation_id    = "";
        				RS[i].partner_iln    = "";
        				RS[i].direction      = "";
        				RS[i].partner_name   = "";
        				RS[i].document_type  = "";
        				RS[i].document_version = "";
        				RS[i].document_standard = "";
        				RS[i].document_test = "";
        				RS[i].description = "";
        				RS[i].test = "";
        				RS[i].form = "";
      			}
    		}

    		/// <summary>
    		/// Returns the service's Res value when it is positive, -2 if the call or the Res
    		/// conversion throws, -1 if the backup or the write fails, and 0 once Cnt has been
    		/// saved.
    		/// </summary>
    		public int Process()
    		{
      			string filename = m_app.m_settings.m_strFilesFolder + @"\Control\rel.xml";
      			string filename_bak = m_app.m_settings.m_strFilesFolder + @"\Control\rel.bak";
      			string strCnt;
      			string strRes;

      			RetRes ret;

      			try 
      			{
       				ret = m_app.m_WebServiceConnector.Relationships(
        				m_app.m_settings.m_strECODUser,
        				m_app.m_settings.m_strECODPasswd,
        				m_app.m_settings.m_iECODTimeout);

        				strCnt = ret.Cnt;
        				strRes = ret.Res;

      				// Res must parse as a 16-bit integer; text such as "abc" or a value above
      				// 32767 throws, which the catch below turns into -2. For example, Res "3"
      				// returns 3 without touching the file, while "0" goes on to save Cnt.
      				if (Convert.ToInt16(strRes) > 0)
      				{					
        				return Convert.ToInt16(strRes);
      				}
      				}
      				catch(Exception exc) 
      				{					
        				m_app.m_Log.Log(exc.ToString());
        				return -2;
      				}
      			
      				m_app.m_Log.Log("Сохранение файла");      				    				
      				// The previous rel.xml is copied over any existing rel.bak first; if that copy
      				// fails the method returns -1 before writing, so the old rel.xml stays in
      				// place.
      				if (System.IO.File.Exists(filename) == true)
	  				{
	  					try
	  					{
	    					System.IO.File.Copy(filename, filename_bak, true);
	  					}
	  					catch
	  					{
	    					return -1;
	  					}
	  				}

	  				// A failed write returns -1; when a previous rel.xml existed, rel.bak still
	  				// holds its content at this point.
	  				try
	  				{
	    				// The StreamWriter overwrites rel.xml; it is closed also when Write throws.
	    				using(StreamWriter SW=new StreamWriter(filename))
	    				{
	    					SW.Write(strCnt);
	    					SW.Flush();
	    					SW.Close();
	    				}
	  				}
	  				catch
	  				{
	    				return -1;
	  				}
					return 0;
    		}

    		/// <summary>
    		/// Returns -3 when the file cannot be loaded, -4 when it has no relation elements, and
    		/// 0 otherwise; on -3 or -4, RS and RelAmount keep their earlier values.
    		/// </summary>
    		public int ParseRelations()
    		{
      			int k = 0;
      			XmlDocument xmlDoc = new XmlDocument();
      			XmlDocument xmlFrag = new XmlDocument();
      			// With no resolver, the documents do not fetch external resources such as DTDs
      			// that the XML refers to.
      			xmlDoc.XmlResolver = null;
      			xmlFrag.XmlResolver = null;
      			XmlNodeList xmlRelatList, xmlViewList;
      			XmlElement xmlElem;
      			int i;
      			string strRelId;
      			string strPartnerIln;
      			string strDirection;
      			string strPartnerName;
      			string strDocumentType;
      			string strDocumentVersion;
      			string strDocumentStandard;
      			string strDocumentTest;
      			string strDescription;
      			string strTest;
      			string strForm;

      			string filename = m_app.m_settings.m_strFilesFolder + @"\Control\rel.xml";

      			if (filename.Length == 0)
      			{
        				return -3;
      			}

      			try 
      			{        				
        				xmlDoc.Load(filename);
     			}
      			catch
      			{
        				m_app.m_Log.Log("Не удалось прочитать файл связей");
        				return -3;
      			}

      			XmlElement xmlRoot = xmlDoc.DocumentElement;
      			// GetElementsByTagName matches relation elements at any depth below the root, in
      			// document order.
      			xmlRelatList = xmlRoot.GetElementsByTagName("relation");
      			if (xmlRelatList.Count == 0)
      			{
        				m_app.m_Log.Log("Ошибка обработки, связи не определены");
        				return -4;
      			}

      			// i counts relation elements in the file while k counts stored entries, so k falls
      			// behind i whenever an entry is skipped. For example, three relations where the
      			// second lacks a form element give RS[0] and RS[1] and RelAmount 2.
      			for (i = 0; i < xmlRelatList.Count; i++)			
      			{
        				if (k >= RS.Length)
        				{
        					m_app.m_Log.Log("Достигнуто максимальное поддерживаемое количество связей: " + k);
          					break;
        				}

        				// Re-parsing the relation's inner XML under a new rel root limits the tag
        				// searches below to this one relation's descendants.
        				xmlFrag.LoadXml("<rel>" + xmlRelatList[i].InnerXml + "</rel>");
        				xmlElem = xmlFrag.DocumentElement;

        				// Each of the eleven fields is required: if any tag is missing, the
        				// relation is logged with its file index i and skipped. Only the first
        				// match of each tag is used. partner-name is read first so that the later
        				// messages can include it.
        				xmlViewList = xmlElem.GetElementsByTagName("partner-name");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи, индекс " + i);
          					continue;
        				}
        				strPartnerName = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("relation-id");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strRelId = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("partner-iln");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName +", индекс " + i);
          					continue;
        				}
        				strPartnerIln = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("direction");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDirection = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("document-type");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDocumentType = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("document-version");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDocumentVersion = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("document-standard");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDocumentStandard = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("document-test");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDocumentTest = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("description");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strDescription = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("test");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strTest = xmlViewList[0].InnerText;

        				xmlViewList = xmlElem.GetElementsByTagName("form");
        				if (xmlViewList.Count == 0)
        				{
          					m_app.m_Log.Log("Ошибка обработки связи для "+ strPartnerName + ", индекс " + i);
          					continue;
        				}
        				strForm = xmlViewList[0].InnerText;

        				// Relations whose id CheckBlockedRel reports as blocked are dropped
        				// without taking a slot in RS.
        				if (m_app.m_settings.CheckBlockedRel(strRelId) == false)
        				{
        					RS[k].relation_id = strRelId;
        					RS[k].partner_iln = strPartnerIln;
        					RS[k].direction = strDirection;
        					RS[k].partner_name = strPartnerName;
        					RS[k].document_type = strDocumentType;
        					RS[k].document_version = strDocumentVersion;
        					RS[k].document_standard = strDocumentStandard;
        					RS[k].document_test = strDocumentTest;
        					RS[k].description = strDescription;
        					RS[k].test = strTest;
        					RS[k].form = strForm;
        					k++;
        				}
      			}

      			// Set only when the loop finishes, either at the end of the list or at the
      			// capacity limit.
      			RelAmount = k;
      			return 0;
    		}
    		/// <summary>
    		/// Holds one relation; every field is the InnerText of the matching element, stored as
    		/// text without further parsing.
    		/// </summary>
    		public struct RelStr
    		{
      			//Идентификатор связи
      			public string relation_id;
      			//ILN партнера
      			public string partner_iln;
      			//Входящий или исходящий документ
      			public string direction;
      			//Наименование партнера
      			public string partner_name;
      			//Тип документа
      			public string document_type;
      			//Версия документа
      			public string document_version;
      			//Версия стандарта EDI
      			public string document_standard;
      			//Признак тестовых документов
      			public string document_test;
      			//Описание
      			public string description;
      			//Тестовый документ или нет
      			public string test;
      			//Форма печати
      			public string form;
    		}
  	}
}
