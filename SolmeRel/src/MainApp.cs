using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using LanvoVio;


namespace SolmeRel
{
	public class MainApp : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;
		public string APP_NAME = "SolmeRel";


		public EDIWebService m_WebServiceConnector;
		public Relationships m_Relationships;
		public Send m_Send;
		public Receive m_Recv;

		public Settings m_settings;
		public MyShowIcon m_Icons;

		public LogFile m_Log;
		public GetListMB m_GetListMB;
		public GetListPBs m_GetListPBs;
		public string Status;
		public int ManualStart;
		public int CurrentErrorState;

		public DateTime[] start_dates = new DateTime[100];
		public string GLobalParamStr;
		public int starts;

		public Label label1;
		public bool m_bExit;
		public bool m_bOptions;
		public string m_strCurrentPath;

		private System.Windows.Forms.NotifyIcon notifyIconWork;
		private System.Windows.Forms.ContextMenuStrip contextMenu;
		private System.Windows.Forms.ToolStripMenuItem menuTransfer;
		private System.Windows.Forms.ToolStripMenuItem menuOptions;
		private System.Windows.Forms.ToolStripSeparator menuSeparator;
		private System.Windows.Forms.ToolStripMenuItem menuExit;

		private int hsize = 500;
		private int vsize = 120;
		private bool isActive;
		private System.Threading.Thread oMainThread;

		public MainApp()
		{
			InitializeComponent();
			Init();
		}
		protected override void Dispose( bool disposing )
		{
			// Closing the form without MyExit only hides it, so the tray app keeps running until
			// exit is chosen from the menu.
			if(!m_bExit)
			{
				HideMainFormAct();
				return;
			}

			if( disposing )
			{
				//остановка цикла таймера
				oMainThread.Abort();
				oMainThread.Join();

				// Mono's NotifyIcon does not join the container, so it is disposed here.
				notifyIconWork.Dispose();
				if( components != null )
					components.Dispose();
					
				base.Dispose( disposing );
			}
		}
		public void MyExit()
		{
			//запись в лог
			m_Log.Log("Закрытие приложения");

			// The flag must be set before Close, otherwise Dispose treats the close as a hide
			// request and returns early.
			m_bExit = true;
			Close();

			//остановка цикла таймера
			Dispose(true);
		}
		private void InitializeComponent()
		{

			this.components = new System.ComponentModel.Container();

			this.Size=new System.Drawing.Size(hsize,vsize);
			this.MinimizeBox=false;
			this.MaximizeBox=false;
		}

		[STAThread]
		private static void Main()
		{
			// The named mutex is held for the whole message loop, so a second copy fails WaitOne
			// and only shows a message.
			using(Mutex mtx = new Mutex(false, "EcodConnector")) 
			{
				//предотвращение одновременного запуска нескольких приложени
				if(mtx.WaitOne(1, true)) 
				{
					MainApp oMain = new MainApp();
					Application.Run(oMain);
					//после закрытия главного окна
					//принудительное удаление контрольного файла ResFile.xml

					try
					{
						// The control file is removed only after the message loop ends; a missing
						// folder or locked file is ignored.
						File.Delete(oMain.m_strCurrentPath + "\\Control\\ResFile.xml");
					}
					catch{}
				}
				else 
				{
					MessageBox.Show("Приложение уже запущено", "Ошибка", MessageBoxButtons.OK);
				}
			}

		}
		private void Init()
		{
			m_bExit = false;
			CurrentErrorState = 0;

			//определение пути в каталоге приложения
			Module[] modList = Assembly.GetExecutingAssembly().GetModules(false);
			Module mod = modList[0];
			string curpath = mod.FullyQualifiedName;
			isActive = true;

			Text=APP_NAME+" v"+ProductVersion;

			// Strips the module file name from its full path, leaving the application folder with
			// a trailing separator.
			m_strCurrentPath=curpath.Substring(0, curpath.Length - mod.Name.Length);

            ContextMenuStrip = new ContextMenuStrip();
			m_Icons = new MyShowIcon(this);

			//инициализация меню
			this.notifyIconWork = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.menuOptions = new System.Windows.Forms.ToolStripMenuItem();
			this.menuTransfer = new System.Windows.Forms.ToolStripMenuItem();
			this.menuSeparator = new System.Windows.Forms.ToolStripSeparator();
			this.menuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenu.Items.AddRange(new ToolStripItem[]{
													 this.menuOptions,
													 this.menuTransfer,
													 this.menuSeparator,
													  this.menuExit});
			this.menuOptions.Text						= "Настройки...";
			this.menuOptions.Click						+= new System.EventHandler(this.menuOptions_Click);

			this.menuTransfer.Text						= "Обмен данными";
			this.menuTransfer.Click                     += new System.EventHandler(this.menuTransfer_Click);

			this.menuExit.Text							= "Выход";
			this.menuExit.Click							+= new System.EventHandler(this.menuExit_Click);

			//init iconview
			this.notifyIconWork.Icon = m_Icons.GetIcon(MyShowIcon.ShowIconEnum.SI_WORK);

			ChangeIcon(MyShowIcon.ShowIconEnum.SI_WORK, this.APP_NAME);
			this.notifyIconWork.Visible = true;

			this.notifyIconWork.ContextMenuStrip = contextMenu;
			this.notifyIconWork.DoubleClick+=new EventHandler(notifyIconWork_DoubleClick);


			//Объекты работы программы 

			//обработчик файла с настройками
			m_settings = new Settings();

			//обработчик связей
			m_Relationships = new Relationships(this);

			//обработчик логгинга
			m_Log = new LogFile();

			//обработчик списка запросов
			m_GetListMB = new GetListMB(this);

			//обработчик списка статусов
			m_GetListPBs = new GetListPBs(this);

			//обработчик отправки запросов
			m_Send = new Send(this);

			//обработчик получения запросов
			m_Recv = new Receive(this);          

			m_bOptions=false;

			//визуальный компонент для отображения текущего состояния
			label1=new Label();
			label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			label1.TextAlign=System.Drawing.ContentAlignment.MiddleCenter;   
			label1.ImageAlign=System.Drawing.ContentAlignment.TopLeft;
			label1.UseMnemonic=true;
			label1.Size=new System.Drawing.Size(hsize-100,40);
			label1.Location=new System.Drawing.Point(50,20);
            this.Controls.Add(label1);            
			//инициализация и запуск цикла опроса таймера 
			MainCycle oTimer = new MainCycle(this);
			oMainThread=new Thread(new ThreadStart(oTimer.Go));
			oMainThread.SetApartmentState(ApartmentState.STA);
			oMainThread.Start();

		}
		/// <summary>
		/// A double click toggles the window between shown and hidden.
		/// </summary>
		private void notifyIconWork_DoubleClick(System.Object Sender, EventArgs e)
		{
			if(isActive)
			{
				isActive=false;
				this.Visible=false;
				return;
			}
			isActive=true;
			this.Visible=true;
		}
		private void menuOptions_Click(System.Object Sender, EventArgs e)
		{
			// Only raises a flag; the polling thread is expected to notice it and open the
			// settings.
			m_bOptions = true;
		}
		private void menuTransfer_Click(System.Object Sender, EventArgs e)
		{
			// Only raises a flag for the polling thread to start an exchange on its next pass.
			this.ManualStart = 1;
		}
		private void menuStop_Click(System.Object Sender, EventArgs e)
		{
			this.notifyIconWork.Icon = m_Icons.GetIcon(MyShowIcon.ShowIconEnum.SI_STOP);
		}
		private void menuExit_Click(System.Object Sender, EventArgs e)
		{
			MyExit();
		}
		public  void ReportText(string Text)
		{
			label1.Text = Text;
			label1.Refresh();
		}

		private delegate void ReportTextDelegate(string text);
		// Вызов функции из главного потока
		public void ReportRegularText(string text)
		{
			if (InvokeRequired)
			{
				// We're not in the UI thread, so we need to call Invoke
				Invoke(new ReportTextDelegate(ReportText),new Object[]{text});
				return;
			}
			// Must be on the UI thread if we've got this far
			ReportText(text);
		}

		private delegate void HideMainFormDelegate();
		public void HideMainFormAct()
		{
			isActive=false;
			this.Visible=false;
			return;
		}
		public void HideMainForm() 
		{
			if (InvokeRequired) 
			{
				// We're not in the UI thread, so we need to call Invoke
				Invoke(new HideMainFormDelegate(HideMainFormAct), new object[]{});
				return;
			}
			// Must be on the UI thread if we've got this far
			HideMainFormAct();
		}

		private delegate void ExitApplicationDelegate();	
		public void ExitApplicationAct()
		{
			MyExit();
			return;
		}
		/// <summary>
		/// The polling thread can end the application through this, since MyExit must run on the UI
		/// thread.
		/// </summary>
		public void ExitApplication() 
		{
			if (InvokeRequired) 
			{
				// We're not in the UI thread, so we need to call Invoke
				Invoke(new ExitApplicationDelegate(MyExit), new object[]{});
				return;
			}
			// Must be on the UI thread if we've got this far
			ExitApplicationAct();
		}

		private delegate void ChangeIconDelegate(MyShowIcon.ShowIconEnum type,string Text);
		public void ChangeIconAct(MyShowIcon.ShowIconEnum type,string Text)
		{
			this.notifyIconWork.Icon = m_Icons.GetIcon(type);
			this.Icon = m_Icons.GetIcon(type);

			this.notifyIconWork.Text=Text;
			return;
		}
		/// <summary>
		/// Updates both the tray and window icons and the tray tooltip from any thread.
		/// </summary>
		public void ChangeIcon(MyShowIcon.ShowIconEnum type,string Text) 
		{
			if (InvokeRequired) 
			{
				// We're not in the UI thread, so we need to call Invoke
				Invoke(new ChangeIconDelegate(ChangeIconAct), new object[]{type,Text});
				return;
			}
			// Must be on the UI thread if we've got this far
			ChangeIconAct(type,Text);
		}
	}
}
