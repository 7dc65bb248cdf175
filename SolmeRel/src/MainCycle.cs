using System;
using System.Threading;
using System.Windows.Forms;
using LanvoVio;

namespace SolmeRel
{
	/// <summary>
	/// The polling loop that MainApp runs on its own thread: loads the settings, then about once a
	/// second opens the settings dialog or runs an exchange when the menu asked for it.
	/// </summary>
	public class MainCycle
	{
		private MainApp m_app;

		public MainCycle(MainApp app)
		{
			m_app = app;
		}

		public void Go()
		{
			// the window must exist before its calls are marshalled to it
			while (!m_app.IsHandleCreated)
				Thread.Sleep(100);

			//загрузка настроек, при их отсутствии - диалог настроек
			if (m_app.m_settings.LoadSettings(m_app.m_strCurrentPath) == "OK")
				ApplySettings();
			else if (!ShowOptions())
			{
				m_app.ExitApplication();
				return;
			}

			while (!m_app.m_bExit)
			{
				if (m_app.m_bOptions)
				{
					m_app.m_bOptions = false;
					ShowOptions();
				}
				if (m_app.ManualStart == 1)
				{
					m_app.ManualStart = 0;
					Exchange();
				}
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Opens Form3; OK saves the new settings and applies them. Returns false on Cancel.
		/// </summary>
		private bool ShowOptions()
		{
			Form3 options = null;
			DialogResult result = DialogResult.Cancel;
			// the dialog runs on the window's thread, which Windows Forms under Mono needs
			m_app.Invoke((MethodInvoker)delegate
			{
				options = new Form3(m_app.m_Log, m_app.m_strCurrentPath);
				result = options.ShowDialog(m_app);
				options.Dispose();
			});
			if (result != DialogResult.OK)
				return false;
			m_app.m_settings = options.new_Settings;
			if (!m_app.m_settings.Encrypt(options.strNewSettings))
				m_app.m_Log.Log("Ошибка при записи файла settings.dat");
			ApplySettings();
			return true;
		}

		/// <summary>
		/// Log file, working folders and the web service, as the connector's InitWeb_Process sets it.
		/// </summary>
		private void ApplySettings()
		{
			Settings s = m_app.m_settings;
			m_app.m_Log.LogFileName = s.m_strLogFile;
			if (!m_app.m_Log.CheckLogFile())
				SetStatus("Не удалось открыть файл лога " + s.m_strLogFile);
			if (!LanvoVio.LanvoVio.CheckFolders(s.m_strFilesFolder))
				SetStatus("Не удалось создать рабочие каталоги");

			EDIWebService ws = new EDIWebService();
			m_app.m_WebServiceConnector = ws;
			try
			{
				ws.Url = s.m_strServerURI;
				if (s.m_bProxyUse)
				{
					ws.Proxy = new System.Net.WebProxy(s.m_strProxyServer, true);
					if (s.m_bProxyAuth)
						ws.Proxy.Credentials = new System.Net.NetworkCredential(s.m_strProxyUser, s.m_strProxyPasswd, s.m_strProxyDomain);
				}
			}
			catch (System.Exception e)
			{
				m_app.m_Log.Log(e.ToString());
				SetStatus("Ошибка инициализации Веб-сервиса");
				return;
			}
			SetStatus("Настройки загружены");
		}

		/// <summary>
		/// One exchange: links, sending, receiving and statuses; the first code that is not 0 ends it.
		/// </summary>
		private void Exchange()
		{
			m_app.ChangeIcon(MyShowIcon.ShowIconEnum.SI_PROCESS, "Обмен данными");
			SetStatus("Получение связей");
			int res = m_app.m_Relationships.Process();
			if (res == 0)
				res = m_app.m_Relationships.ParseRelations();
			if (res == 0)
			{
				SetStatus("Отправка файлов");
				res = m_app.m_Send.Process(m_app.m_settings.m_strFilesFolder + "\\OUT\\");
			}
			if (res == 0)
			{
				SetStatus("Получение файлов");
				res = m_app.m_Recv.Process();
			}
			for (int i = 0; res == 0 && i < m_app.m_Relationships.RelAmount; i++)
			{
				Relationships.RelStr rel = m_app.m_Relationships.RS[i];
				SetStatus("Получение статусов файлов (" + rel.relation_id + "," + rel.direction + ")");
				res = m_app.m_GetListPBs.Process(rel.relation_id, rel.partner_iln, rel.partner_name, rel.document_type,
					rel.document_version, rel.document_standard, rel.document_test, rel.description, rel.test, rel.form, rel.direction);
			}

			m_app.CurrentErrorState = res;
			if (res != 0)
			{
				SetStatus("Ошибка обмена данными: " + res);
				m_app.ChangeIcon(MyShowIcon.ShowIconEnum.SI_STOP, m_app.Status);
			}
			else
			{
				SetStatus("Обмен данными завершен");
				m_app.ChangeIcon(MyShowIcon.ShowIconEnum.SI_WORK, m_app.APP_NAME);
			}
		}

		private void SetStatus(string text)
		{
			m_app.Status = text;
			m_app.ReportRegularText(text);
			m_app.m_Log.Log(text);
		}
	}
}
