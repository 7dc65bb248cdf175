using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Security.Cryptography;

namespace LanvoVio
{
    /// <summary>
    /// Public API of the connector. Every public operation except Init only enqueues a task and
    /// returns at once; the work runs on MainThread, and the caller polls the matching _Result
    /// method. An empty string from a _Result method means the task has not finished yet, because
    /// each enqueue call clears that result first.
    /// </summary>
    public class LanvoVio : ITTConn
    {		
		    // объект Settings хранит настрики коннектора
        private Settings m_Settings;
        // объект LogFile хранит файл лога
        private LogFile m_Log;
        // GLN пользователя указанное в лицензии
        private string LicGLN;
        // пароль пользователя указанное в лицензии
        private string LicPSW;
        // дата окончания действия лиценции указанное в лицензии
        private DateTime LicDate;
        // объект EDIWebService класса веб-сервиса
        private EDIWebService m_WebServiceConnector;
        // строка с версией коннектора
        private string strVersion;
        // объект Relationships хранит связи полученные с сервера
        private Relationships m_Relationships;
        // Флаг инициализации
        private bool InitDone = false;
        // иконка в области уведомлений - отображает состояние коннектора
        private NotifyIcon notifyIconWork;
        // рабочий каталог коннектора
        private string ConnectorDirectory;
        // Текущий пользователь
        private string curUser;
        // Флаг загрузки конфигурации
        private bool SettingsOK=false;
        // Флаг выхода
        private bool bExit = false;
        // поток вызывающей функции
        private Thread OwnerThread;
        // основной поток
        private Thread MainThread;
        // очередь задач для основного потока
        // 0 - чтение настроек (ReadSettings)
        // 1 - получение связей (ReadRelations)
        // 2 - инициализация вебсервиса(InitWeb)
        // 3 - отправка (Send)
        // 4 - прием (Receive)
        // 5 - получение статусов файлов
        private Queue<Operations> OpQueue;
        /// <summary>
        /// Task codes for OpQueue. They are executed strictly in the order they were enqueued, one
        /// at a time, on MainThread.
        /// </summary>
        private enum Operations
        {
            ReadSettings,
            ReadRelations,
            InitWeb,
            SendFiles,
            ReceiveFiles,
            GetStatusesInRange
        }
        // мьютекс очереди задач основного потока
        private Mutex mutQueue;
        // мьютекс обработки ошибок функций потока
        private Mutex mutResult;
        // мьютекс изменения настроек
        private Mutex mutSettings;
        // мьютекс регистрации коннектора
        private Mutex mutConnDir;
        // мьютекс единственного экземпляра коннектора
        private Mutex mutInstance;
        // Строка ключа RSA
        private string RSAstr = "RSA_KEY_XML_PLACEHOLDER";
        /// <summary>
        /// Idempotent while InitDone is true. Only the first process to take the named
        /// "EcodConnector" mutex starts MainThread; any later call returns early with InitDone
        /// still false and the tray icon hidden, so every later call is rejected with "Не
        /// произведена инициализация" or "Не загружена конфигурация".
        /// </summary>
        public void Init()
        {
            if (InitDone) return;
            // A worker that Exit has stopped is waited for, so that only one worker runs.
            if (MainThread != null && MainThread.IsAlive)
                MainThread.Join();

            // иконка в области уведомлений 
            notifyIconWork = new NotifyIcon();
            // устанавливаем начальное изображение иконки
            ChangeIcon(global::LanvoVio.Properties.Resources.work, "Ожидание");

            // Инициализация объектов классов
            m_Settings = new Settings();
            // These objects must exist before MainThread starts, because the worker uses them
            // without checking for null.
            m_Log = new LogFile();
            m_Log.User = curUser;
            m_WebServiceConnector = new EDIWebService();
            m_Relationships = new Relationships();

            // создание потока для основной выполняемой функции коннектора
            MainThread = new Thread(MainThread_RunOperations);
            // STA is needed because the worker may open the settings dialog through ShowOptions,
            // and Windows Forms dialogs require a single-threaded apartment.
            MainThread.SetApartmentState(ApartmentState.STA);
            MainThread.Name = "SolmeRel";
            // получение поток создающий основной поток
            OwnerThread = Thread.CurrentThread;

            // Four separate locks: mutQueue guards OpQueue and DateFrom/DateTo, mutResult guards
            // the retstr* results, mutSettings guards m_Settings, new_Settings and bExit, and
            // mutConnDir guards ConnectorDirectory. A Mutex is owned by the thread that acquired
            // it, so each WaitOne must be matched by a ReleaseMutex on the same thread.
            mutQueue = new Mutex();
            mutResult = new Mutex();
            mutSettings = new Mutex();
            mutConnDir = new Mutex();

            OpQueue = new Queue<Operations>();

            strVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            SettingsOK = false;
            bExit = false;
            // Resetting the results here makes every _Result method return "" until its first task
            // completes.
            retstrReadSettings = "";
            retstrInitWeb = "";
            retstrReadRelations = "";
            retstrSendFiles = "";
            retstrReceiveFiles = "";
            retstrGetStatuses = "";

            // Проверка на запущенные экземпляры коннектора 
            // The one-millisecond wait only tests whether another instance holds the named
            // mutex. The handle is kept in mutInstance, so the lock is kept for the life of the
            // connector.
            mutInstance = new Mutex(false, "EcodConnector");
            if (mutInstance.WaitOne(1, true))
            {
                // запуск основного потока коннектора
                MainThread.Start();
            }
            else
            {
                // Если  запущены уже  экземпляры коннектора выходим
                return;
            }

            // The icon is shown only after the worker has started; if this instance is a
            // duplicate, the icon stays hidden.
            notifyIconWork.Visible = true;

            // иннициализация завершена
            InitDone = true;
        }
        // initialisation with current user (need for autos)
        public void Init(string user)
        {
            // The user is recorded only on the first successful call; later calls are ignored.
            if (InitDone) return;
            curUser = user;
            Init();
        }

				/// Функция ReadSettings загружает настройки коннектора из файла 
				/// <param name="ConnDir">Рабочий каталог коннектора</param>
				/// <returns> 
				/// строка "OK" - если настрройки успешно загружены; другие строки описывают характер ошибок
        /// </returns>
        private string retstrReadSettings;
        /// <summary>
        /// Stores the working directory and enqueues ReadSettings. The immediate return value is ""
        /// on success; the actual outcome comes from ReadSettings_Result.
        /// </summary>
        public string ReadSettings(string ConnDir)
        {
            try
            {
                if (!InitDone)
                    return "Не произведена инициализация";

                // The previous result is cleared before enqueueing, so a caller polling
                // ReadSettings_Result cannot see a stale "OK" from an earlier run.
                mutResult.WaitOne();
                retstrReadSettings = "";
                mutResult.ReleaseMutex();

                mutConnDir.WaitOne();
                ConnectorDirectory = ConnDir;
                mutConnDir.ReleaseMutex();

                mutQueue.WaitOne();
                OpQueue.Enqueue(Operations.ReadSettings);
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

				/// Функция ReadSettings_Result опрашивает результат выполнения функции 
                /// <returns> 
                /// строка "OK" - при успешной загрузки настроек; другие строки описывают характер ошибок
                /// </returns>
        public string ReadSettings_Result()
        {
            // SettingsOK is recalculated on every poll. It becomes true only once this method has
            // read "OK", so the caller must poll here before ReadRelations, SendFiles,
            // ReceiveFiles or GetStatuses will accept work.
            mutResult.WaitOne();
            string res = retstrReadSettings;
            mutResult.ReleaseMutex();

            if (res == "OK")
                SettingsOK = true;
            else
                SettingsOK = false;
            return res;
        }

				/// Функция InitWeb производит инициализацию параметров веб-сервера в соответствии с
                /// параметрами указанными в настройках
                /// <returns> 
                /// "" - в случае ошибки возвращает строку описывающую характер ошибки
                /// </returns>
        private string retstrInitWeb;
        /// <summary>
        /// Unlike the other operations, this does not check InitDone or SettingsOK before
        /// enqueueing.
        /// </summary>
        public string InitWeb()
        {
            try
            {
                mutResult.WaitOne();
                retstrInitWeb = "";
                mutResult.ReleaseMutex();

                mutQueue.WaitOne();
                OpQueue.Enqueue(Operations.InitWeb);
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

				/// Функция InitWeb_Result опрашивает результат выполнения функции 
				/// <returns> 
				/// "OK" - при успешной инициализации подключения к веб-серверу; другие строки описывают характер ошибок
                /// </returns>
        public string InitWeb_Result()
        {
            mutResult.WaitOne();
            string res = retstrInitWeb;
            mutResult.ReleaseMutex();
            return res;
        }


				/// Функция ReadRelations производит получение файла параметров связей (ParametersPB) 
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки
                /// </returns>
        private string retstrReadRelations;
        public string ReadRelations()
        {
            try
            {
                // SettingsOK is set only by ReadSettings_Result, so calling this without first
                // polling that method is rejected.
                if (!SettingsOK)
                    return "Не загружена конфигурация";

                mutResult.WaitOne();
                retstrReadRelations = "";
                mutResult.ReleaseMutex();

                mutQueue.WaitOne();
                OpQueue.Enqueue(Operations.ReadRelations);
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

				/// Функция ReadRelations_Result опрашивает результат выполнения функции 
				/// <returns> 
				/// "OK" - при успешном получении связей с сервера; другие строки описывают характер ошибок
                /// </returns>
        public string ReadRelations_Result()
        {
            mutResult.WaitOne();
            string res = retstrReadRelations;
            mutResult.ReleaseMutex();
            return res;
        }

				/// Функция SendFiles производит подготовку файлов на основании полученных связей и отправку на сервер
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки
                /// </returns>
        private string retstrSendFiles;
        public string SendFiles()
        {
            try
            {
                if (!SettingsOK)
                    return "Не загружена конфигурация";

                mutResult.WaitOne();
                retstrSendFiles = "";
                mutResult.ReleaseMutex();

                mutQueue.WaitOne();
                OpQueue.Enqueue(Operations.SendFiles);
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

				/// Функция SendFiles_Result опрашивает результат выполнения функции 
				/// <returns> 
				/// "OK" - при успешной отправке файлов; другие строки описывают характер ошибок
                /// </returns>
        public string SendFiles_Result()
        {
            mutResult.WaitOne();
            string res = retstrSendFiles;
            mutResult.ReleaseMutex();
            return res;
        }

				/// Функция ReceiveFiles производит скачивание файлов с сервера на основании полученных связей
                /// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки
                /// </returns>
        private string retstrReceiveFiles;
        // период получения файлов
        private DateTime DateStart;
        /// <summary>
        /// Read by ReceiveFiles_Process on the worker thread. A default DateTime in either field
        /// means no bound in that direction.
        /// </summary>
        private DateTime DateEnd;

				/// Функция ReceiveFiles производит скачивание файлов с сервера
				/// за определенный период на основании полученных связей
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки
				/// </returns>
        public string ReceiveFiles()
        {
                return ReceiveFiles("", "");
        }

        /// <summary>
        /// Dates use the form "YYYY-MM-DD" or "YYYY-MM-DD HH:MM:SS"; an empty string means no
        /// bound. ParseDate runs outside the try block, so a malformed date throws to the caller
        /// instead of coming back as a message.
        /// </summary>
        public string ReceiveFiles(string date_from, string date_to)
        {
            DateTime noDate = new DateTime();

            DateStart = ParseDate(date_from);
            DateEnd = ParseDate(date_to);

            // An end date earlier than a given start date is dropped rather than rejected. For
            // example, from 2020-05-10 to 2020-05-01 becomes an open end.
            if(DateStart != noDate && DateEnd < DateStart)
                DateEnd = noDate;

            try
            {
                if (!SettingsOK)
                    return "Не загружена конфигурация";

                mutResult.WaitOne();
                retstrReceiveFiles = "";
                mutResult.ReleaseMutex();

                mutQueue.WaitOne();
                OpQueue.Enqueue(Operations.ReceiveFiles);
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }

				/// Функция ReceiveFiles_Result опрашивает результат выполнения функции 
				/// <returns> 
				/// "OK" - при успешном скачивании файлов; другие строки описывают характер ошибок
				/// </returns>
        public string ReceiveFiles_Result()
        {
            mutResult.WaitOne();
            string res = retstrReceiveFiles;
            mutResult.ReleaseMutex();
            return res;
        }

        
				/// Функция GetStatuses производит получение состояний файлов ранее отправленных из завершенных связей
				/// за весь период
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки;
				/// "OK" - при успешном получении файлов
                /// </returns>
        private string retstrGetStatuses;
        // период получения статусов файлов
        private string DateFrom;
        /// <summary>
        /// Unlike DateStart and DateEnd, these are kept as raw strings and passed to the server
        /// unparsed.
        /// </summary>
        private string DateTo;

				/// Функция GetStatuses производит получение состояний файлов ранее отправленных из завершенных связей
				/// за весь период
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки;
				/// "OK" - при успешном получении файлов
                /// </returns>
        public string GetStatuses()
        {
                return GetStatusesInRange("", "" );
        }

				/// Функция GetStatusesInRange производит получение состояний файлов ранее отправленных из завершенных связей
				/// @param date_from - начало периода, если не указывать периода запрашиваестся за весь период
				/// @param date_to - конец периода
				/// <returns> 
				/// "" - в случае ошибки возвращает строку описывающую характер ошибки;
				/// "OK" - при успешном получении файлов
				/// </returns>
        public string GetStatusesInRange( string date_from, string date_to )
        {
            try
            {
                if (!SettingsOK)
                    return "Не загружена конфигурация";

                mutResult.WaitOne();
                retstrGetStatuses = "";
                mutResult.ReleaseMutex();

                mutQueue.WaitOne();
                // The range is written under the queue lock, and the worker reads it under the
                // same lock. A second call made before the worker dequeues overwrites the range
                // for both queued tasks.
                DateFrom = date_from;
                DateTo = date_to;

                OpQueue.Enqueue( Operations.GetStatusesInRange );
                mutQueue.ReleaseMutex();

                return "";
            }
            catch (Exception E)
            {
                return E.Message;
            }
        }
				/// Функция GetStatuses_Result опрашивает результат выполнения функции 
				/// <returns> 
				/// "OK" - при успешном получении файлов; другие строки описывают характер ошибок
				/// </returns>
        public string GetStatuses_Result()
        {
            mutResult.WaitOne();
            string res = retstrGetStatuses;
            mutResult.ReleaseMutex();
            return res;
        }
				/// Функция ChangePassword производит изменение пароля пользователя
				/// @param OldPsw - текущий пароль пользователя
				/// @param NewPsw - новый пароль пользователя
				/// @return - текст ошибки или "Пароль изменен"
        public string ChangePassword(string OldPsw, string NewPsw)
        {
            bool res;
            // Both passwords are trimmed, so leading and trailing spaces never count. A null
            // argument throws here, because this method has no try block.
            string old = OldPsw.Trim(), New = NewPsw.Trim();

            if (!SettingsOK)
                return "Не загружена конфигурация";

            // The old password is compared with the one cached by the last GetLicInfo call, not
            // with the stored settings.
            if (LicPSW != old)
                return "Неправильный текущий пароль";
            if (New.Length == 0)
                return "Не задан новый пароль";

            // The licence is rewritten with the same GLN and expiry date and only the password
            // replaced. Settings still hold the old ECOD password, so later CheckLicense(…, true)
            // calls report a mismatch until the settings are updated.
            res = WriteLicense(LicDate.ToShortDateString(), LicGLN, New);
            if (!res)
                return "Ошибка записи файла лицензии";

            return "Пароль изменен";
        }
				/// Функция GetLicenseInformation производит получение информации из файла лицензии
				/// @return - XML в виде строки содержащий информацию об окончании срока действия лицензии GLN и пароль пользователя, или
				/// <ERROR>ERROR</ERROR>" - при ошибке
        public string GetLicenseInformation()
        {
            bool res;
            string LicFile;
            if (!SettingsOK)
                return "Не загружена конфигурация";

            mutConnDir.WaitOne();
            // The licence is read from the connector directory, while WriteLicense writes to
            // m_strFilesFolder. The two paths match only when these settings point to the same
            // place.
            LicFile = ConnectorDirectory + "\\license.dat";
            mutConnDir.ReleaseMutex();

            // Reading the licence refreshes the LicGLN, LicDate and LicPSW fields as a side
            // effect.
            res = GetLicInfo(LicFile);
            if (!res)
                return "<XML><ERROR>Ошибка чтения лицензии</ERROR></XML>";
            else
                return "<XML><GLN>" + LicGLN + "</GLN><End-Date>" + LicDate + "</End-Date><PSW>" + LicPSW + "</PSW><ERROR>OK</ERROR></XML>";
        }

				/// Функция GetSettings производит расшифровку файла настроек settings.dat
				/// @param ConnDir - рабочий каталог коннектора
                /// @return - string - строку с данными из файла настроек; или
                /// "" - пустую строку, если файл отсутствует settings.dat не читаем
				/// <seealso cref="Settings.Decrypt"/>
        public string GetSettings(string ConnDir)
        {
            // The lock serialises access to settings.dat with the worker, which rewrites that file
            // when new settings are saved.
            mutSettings.WaitOne();
            string ret = Settings.Decrypt(ConnDir);
            mutSettings.ReleaseMutex();
            return ret;
        }
				/// Функция GetConfigInfo производит получение информации из настроек
				/// @param part - номер строки запрашиваемой информации
				/// -1 - информация с сервера
				/// 0 - версия
				/// 1 - GLN
				/// 2 - Тип отправки
				/// 3 - тип получения
				/// 4 - тип ECoDonline
				/// 5 - тип WEDI
				/// 6 - тип 2007
				/// 7 - тип интернет доступа
				/// 8 - тип связи для отправки
				/// 9 - тип связи для получения
				/// 10 - активность поддержки МДЛП
				/// 11 - активность поддержки печати кодов маркировки
				/// 12 - тип алгоритма расчета кодов маркировки
				/// @param Path - рабочий каталог коннектора
				/// @return - информация согласно запросу (указанный номер строки) 
                /// или "ERROR" - при возникновении ошибок, или
                /// "Не указаны настройки параметров" - если не считаны настройки
				/// <seealso cref="Settings.ConfigInfo"/>
        public string GetConfigInfo( int part, string Path)
        {
            // The Path argument is not used; the part number is passed straight to ConfigInfo.
            mutSettings.WaitOne();
            string ret = m_Settings.ConfigInfo( part );
            mutSettings.ReleaseMutex();
            return ret;
        }


				/// Функция GetUserGLN получает GLN пользовдтеля из настроек
                /// @return - строка с GLN
        public string GetUserGLN()
        {
            mutSettings.WaitOne();
            string ret = m_Settings.m_strUserGLN;
            mutSettings.ReleaseMutex();
            return ret;
        }


				/// Функция ShowOptions отображает диалоговое окно настроек коннектора
				/// @param Path - рабочий каталог коннектора
                /// @return - результат закрытия диалогового окна:
                /// true - если нажата кнопка ОК
                /// false - если нажата кнопка Отмена
        private Settings new_Settings = null;
        /// <summary>
        /// new_Settings and strNewSettings are a hand-off slot: ShowOptions fills them on OK, and
        /// the idle branch of MainThread_RunOperations consumes them and sets new_Settings back to
        /// null.
        /// </summary>
        private string strNewSettings;
        /// <summary>
        /// Can run on the caller's thread or on MainThread, the latter through StartCheck or
        /// ReadSettings_Process. It returns true on every error path, so callers must read
        /// retstrReadSettings rather than trust the bool.
        /// </summary>
        public bool ShowOptions(string Path)
        {
            // A bad directory is reported through retstrReadSettings, so callers poll
            // ReadSettings_Result or ShowOptions_Result for it.
            if (Directory.Exists(Path))
            {
                mutConnDir.WaitOne();
                ConnectorDirectory = Path;
                mutConnDir.ReleaseMutex();
            }
            else
            {
                mutResult.WaitOne();
                retstrReadSettings = "Неверно задан каталог коннектора";
                mutResult.ReleaseMutex();
                return true;
            }

            mutSettings.WaitOne();
            // The form is built under the settings lock, presumably because it reads the shared
            // settings file.
            Form3 options = new Form3(m_Log, Path);
            mutSettings.ReleaseMutex();
            // The licence is checked before the dialog opens, without comparing GLN and password,
            // so the user can still fix a mismatch in the dialog.
            string res = CheckLicense(Path, false);
            if (res != "OK")
            {
                mutResult.WaitOne();
                retstrReadSettings = res;
                mutResult.ReleaseMutex();
                options.Dispose();
                return true;
            }

           // The dialog is modal and is shown without holding any mutex, so the worker keeps
           // running while it is open.
           if (options.ShowDialog() == DialogResult.OK)
            {
                mutSettings.WaitOne();
                // Only a reference is handed over; the worker applies it on its next idle pass.
                new_Settings = options.new_Settings;
                strNewSettings = options.strNewSettings;
                mutSettings.ReleaseMutex();
                options.Dispose();
                return true;
            }
            options.Dispose();
            return false;
        }

				/// Функция ShowOptions_Result опрашивает результат выполнения функции ShowOptions
				/// @return - Если был нажат OK в котрревном окне, возвращаем строку пустую строку, или
				/// "Ошибка при записи файла settings.dat" - при ошибки
        public string ShowOptions_Result()
        {
            // "" means new settings are pending or have already been applied. Otherwise the method
            // returns the last settings or licence error, which may be "" if none occurred.
            mutSettings.WaitOne();
            if (new_Settings != null)
            {
                mutSettings.ReleaseMutex();
                return ""; // Всегда возвращаем ""
            }
            else
            {
                mutSettings.ReleaseMutex();
                mutResult.WaitOne();
                string res = retstrReadSettings;
                mutResult.ReleaseMutex();
                return res;
            }
        }

        
				/// Функция Exit - устанавливает флаг выхода
        public void Exit()
        {
            // The lock is taken only after Init, because mutSettings does not exist before it. The
            // worker sees bExit on its next idle pass, after finishing its current task.
            if (InitDone)
                mutSettings.WaitOne();
            bExit = true;
            if (InitDone)
                mutSettings.ReleaseMutex();
            // Clearing InitDone makes later API calls fail fast with "Не произведена
            // инициализация"; a later Init waits for this worker to end before it starts a new one.
            InitDone = false;
        }


				/// Функция ParseDate разбирает строку с датами на составные части
				/// @param date - строка с датой и временем выида YYYY-MM-DD HH:MM:SS
				/// @return DateTime - переменная с датой и временем 
        private DateTime ParseDate(string date)
        {
            // "" yields DateTime.MinValue, which the callers treat as "no date". Fixed offsets
            // require exact zero-padding: "2021-3-5" throws or misreads.
            if (date == "")
                return new DateTime();
            string year = date.Substring(0, 4);
            string month = date.Substring(5, 2);
            string day = date.Substring(8, 2);
            string hour, minute, second;
            DateTime NewDate;
            // Any length above 10 is treated as containing a time, and anything shorter than
            // "YYYY-MM-DD HH:MM:SS" throws from Substring.
            if (date.Length > 10)
            {
                hour = date.Substring(11, 2);
                minute = date.Substring(14, 2);
                second = date.Substring(17, 2);
                NewDate = new DateTime(
                    Int32.Parse(year),
                    Int32.Parse(month),
                    Int32.Parse(day),
                    Int32.Parse(hour),
                    Int32.Parse(minute),
                    Int32.Parse(second));
            }
            else
                NewDate = new DateTime(
                    Int32.Parse(year),
                    Int32.Parse(month),
                    Int32.Parse(day));

            return NewDate;
        }

				/// Фунция WriteLicense записывает файл лицензии
				/// @param Date - дата окончания срока действия лицензии
				/// @param GLN - GLN-адрес пользователя
				/// @param PSW - пароль ECOD пользователя
				/// @return - false, если при записи возникли ошибки
        private bool WriteLicense(string Date, string GLN, string PSW)
        {
            // Licence layout before encryption: GLN, 0, Date, 0, PSW. Three bytes are reserved for
            // terminators but only two are written, so the last byte stays 0.
            int j=0;
            int i;
            FileStream lic;
            // Длина массива байт записываемых в файл лицензии + почта + пароль + 3 завершающих символа 0 для разделения полей
            byte[] buff = new byte[Date.Length + GLN.Length + PSW.Length + 3 ];
            try
            {
                // шифруем
                byte[] encryptedData;

                // PKCS#1 v1.5 encryption, chosen by the false argument, limits one RSA block to
                // the key size in bytes minus 11. If the GLN, date and password together are
                // longer than that, the call throws and this method returns false.
                RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
                RSAalg.FromXmlString(RSAstr);
                //Запись массива байт из строок

                for (i = 0; i < GLN.Length; i++)
                    buff[j++] = Convert.ToByte(GLN[i]);
                buff[j++] = 0;
                for (i = 0; i < Date.Length; i++)
                    buff[j++] = Convert.ToByte(Date[i]);
                buff[j++] = 0;
                for (i = 0; i < PSW.Length; i++)
                    buff[j++] = Convert.ToByte(PSW[i]);

                encryptedData = RSAalg.Encrypt(buff, false);

                // The licence file path is taken under the settings lock because m_Settings can be
                // replaced by the worker. If File.Create throws, the mutex is never released.
                mutSettings.WaitOne();
                // Запись файла лицензии 
                lic = File.Create(m_Settings.m_strFilesFolder + "\\license.dat");
                mutSettings.ReleaseMutex();
                lic.Write(encryptedData, 0, encryptedData.Length);
                lic.Flush();
                // The stream is not in a using block, so a Write failure leaves the file handle
                // open until finalisation.
                lic.Close();

                return true;
            }
            catch 
            {
                return false;
            }
        }

				/// Фунция StartCheck - производит проверки при старте:
				/// проверка на корректность корневого каталога коннектора - в случае ошибки функция останавливается;
                /// проверка лог файла - если нет пробует создать, в случае ошибки отображает диалоговое окно настроек;
                /// проверка рабочих каталогов - если нет пробует создать, в случае ошибки функция останавливается
                /// проверка лицензии
				/// @param CheckGLNandPSW - задает необходимость проверки ранее считанных настроек с информацией из лицензии (GLN и пароля)
				/// @return - строка "OK" - в случае успешного прохождения всех проверок или строку с описанием ошибки 
        private string StartCheck(bool CheckGLNandPSW)
        {
            // Runs on the worker thread. Order matters: remove the old result file, check the log,
            // create the folders, then check the licence.
            mutConnDir.WaitOne();
            string cln = ConnectorDirectory;
            mutConnDir.ReleaseMutex();
            // удаление предыдущего результирующего файла
            if (File.Exists(cln + "\\Control\\ResFile.xml"))
                File.Delete(cln + "\\Control\\ResFile.xml");


            // Проверка файла на возможность записи 
            if (!m_Log.CheckLogFile())
            {
                // If the log cannot be opened, the settings dialog is shown, and pressing OK
                // counts as a passed check. The folder and licence checks are then skipped for
                // this call.
                if (ShowOptions(cln))
                    return "OK";
                else
                    return "Не удалось открыть файл лога коннектора";
            }
            // проверка каталогов (создаем если нет) и пустой файл очереди
            if (!CheckFolders(cln))
                return "Не удалось создать рабочие каталоги";

            return CheckLicense(cln, CheckGLNandPSW);
        }

				/// Функция CheckFolders - производить проверку наличия рабочих каталогов:
				/// <root>\IN - каталог с входящими файлами
				/// <root>\OUT - каталог с исходящими файлами
				/// <root>\Sent - каталог с отосланными файлами
				/// <root>\Control - каталог с файлами задач
				/// сли их нет пытаемся создать
				/// @param root - корневой каталог коннектора
				/// @return true - если все каталоги есть
        internal static bool CheckFolders( string root)
        {
            // Each folder is created only if missing; the first failure stops the check, so later
            // folders may not exist.
            if (!Directory.Exists(root + "\\IN"))
            {
                try
                {
                    Directory.CreateDirectory(root + "\\IN");
                }
                catch
                {
                    return false;
                }
            }
            if (!Directory.Exists(root + "\\OUT"))
            {
                try
                {
                    Directory.CreateDirectory(root + "\\OUT");
                }
                catch
                {
                    return false;
                }
            }
            if (!Directory.Exists(root + "\\Sent"))
            {
                try
                {
                    Directory.CreateDirectory(root + "\\Sent");
                }
                catch
                {
                    return false;
                }
            }
            if (!Directory.Exists(root + "\\Control"))
            {
                try
                {
                    Directory.CreateDirectory(root + "\\Control");
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

				/// Функция GetLicInfo читает файл лицензии
				/// @param LicFile - Файл лицензии
				/// @return true - если прочитано успешно
        private bool GetLicInfo(string LicFile)
        {
            // res - массив прочитанных байт
            byte[] EncData,res;
            // LicGLN is cleared before parsing, so a failed read leaves a partial or empty GLN
            // rather than the old one.
            string Date = "";
            LicGLN = "";
            int i,j;
            RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();

            // чтение файла лицензи
            try
            {
                // A key that can't be read is a failed read as well.
                RSAalg.FromXmlString(RSAstr);
                // Decryption needs the private key, so RSAstr must contain the full key pair, not
                // only the public part.
                EncData = File.ReadAllBytes(LicFile);
            }
            catch
            {
                return false;
            }
            // расшифровка
            try
            {
                res = RSAalg.Decrypt(EncData, false);
            }
            catch
            {
                return false;
            }
            try
            {
                // выделение GLN
                for (i = 0; (res[i] != 0) && (i < res.Length); i++)
                    LicGLN += Convert.ToChar(res[i]);
                // выделение даты
                j = i + 1;
                // res[i] is tested before the bounds check, so a missing terminator runs past the
                // end of the array. The resulting IndexOutOfRange is caught below and reported as
                // a failed read.
                for (i = j; (res[i] != 0) && (i < res.Length); i++)
                    Date += Convert.ToChar(res[i]);
                // DateTime.Parse uses the current culture, so the date written by
                // ToShortDateString must be read back under the same regional settings.
                LicDate = DateTime.Parse(Date);

                // выделение пароля
                j = i;
                LicPSW = "";
                // The password has no terminator in the buffer, so this loop stops at the array
                // end or at the padding zero.
                for (i = j + 1; (i < res.Length) && (res[i] != 0); i++)
                    LicPSW += Convert.ToChar(res[i]);
            }
            catch
            {
                return false;
            }

            return true;
        }

				/// Функция CheckLicense проверяет лицензию:
				/// производит проверку GLN и пароля пользователя полученных из файла лицензии с аналогичными данными считанными в настройках
				/// @param path - рабочий каталог коннектора
				/// @param CheckGLNandPSW - нужно ли проверять 
				/// @return строка "OK" в случае успеха
        private string CheckLicense(string path, bool CheckGLNandPSW)
        {
            // The expiry date counts as the last valid day: the licence fails only once today is
            // strictly later than LicDate.
            bool res;
            res = GetLicInfo(path + "\\license.dat");
            if (!res)
                return "Ошибка чтения файла лицензии!";
            if (DateTime.Today > LicDate)
                return "Срок действия лицензии истек " + LicDate.ToShortDateString();
            if (CheckGLNandPSW)
            {
                // Every early return releases mutSettings first; any new branch must do the same.
                mutSettings.WaitOne();
                if (LicGLN != m_Settings.m_strUserGLN)
                {
                    mutSettings.ReleaseMutex();
                    return "Несоответствие GLN в настройках и лицензии!";
                }
                if (LicPSW != m_Settings.m_strECODPasswd)
                {
                    mutSettings.ReleaseMutex();
                    return "Несоответствие пароля ECOD в настройках и лицензии!";
                }
                mutSettings.ReleaseMutex();
            }
            return "OK";
        }

				/// Функция GetError возвращает строку описывающую характер ошибки указанной кодом ошибки
				/// @param EC - код ошибки
				/// @return текст ошибки
        private string GetError(int EC)
        {
            // Negative codes are local failures, 0 is success, and positive codes come from the
            // server's Res field. For example, 1 is an authorisation error, and 2 to 4 are server
            // errors.
            switch (EC)
            {
                case -7: 
                    return "Не проведена инициализация";
                case -6:
                    return "Непавильный формат файла почтового ящика";
                case -5:
                    return "Ошибка при работе с каталогом отсылки";
                case -4: 
                    return "Cвязи не определены";
                case -3:
                    return "Ошибка чтения файла";
                case -2:
                    return "Ошибка соединения";
                case -1:
                    return "Ошибка записи файла";
                case 0:
                    return "OK";
                case 1:
                    return "Ошибка авторизации";
                case 2:
                case 3:
                case 4:
                    return "Внутренняя ошибка сервера";
                default:
                    return "Неизвестная ошибка";
            }
        }

				/// Функция ChangeIcon изменяет иконку и текст подсказки иконки в трее
				/// @param icon - новый icon
				/// @param Text - подсказка иконки
        private void ChangeIcon(Icon icon, string Text)
        {
            // Called from both the caller's thread and MainThread, without marshalling to the UI
            // thread.
            notifyIconWork.Icon = icon;
            notifyIconWork.Text = Text;
        }

				/// Функция MainThread_RunOperations расчитана на запуск в отдельном потоке
				/// (основной поток коннектора)
				/// Работает по принципу:
                /// проверяет, если есть элементы в очереди задач получает из нее следующий элемент,
                /// в зависимости от полученного элемента исполняет необходимый код,
                /// по завершении работы пишет результат работы в соответствующую переменную, которую
                /// при необходимости потом может получить вызывающая функция;
                /// если очередь сообщений пуста производит проверку нету ли изменения настроек;
                /// если настройки изменены сохраняет новые настройки и проверяет соединение с новыми настройками;
				/// диски связь с основным потоком:
				/// 1. постановка задачь в очередь
				/// 2. получение результата выполнения задачи и мгновенных настроек
				/// проверка завершен ли вызывающий поток; если завершен завершаемся
        private void MainThread_RunOperations()
        {
            // check if owner thread is still alive
            while (OwnerThread.IsAlive)
            {
                // task is receive
                mutQueue.WaitOne();
                // The queue lock is held only long enough to dequeue, so callers can enqueue while
                // a long task runs.
                if (OpQueue.Count > 0)
                {
                    Operations op = OpQueue.Dequeue();
                    mutQueue.ReleaseMutex();
                    switch (op)
                    {
                        // читаем настройки
                        case Operations.ReadSettings:
                            // Each task sets its result only after it has fully finished, so a
                            // poll during the run keeps returning "".
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Чтение настроек");
                            string retRS = ReadSettings_Process();
                            mutResult.WaitOne();
                            retstrReadSettings = retRS;
                            mutResult.ReleaseMutex();
                            break;
                        // инициализация веб-сервиса согласно настройкам
                        case Operations.InitWeb:
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Установка соединения");
                            string retIW = InitWeb_Process();
                            mutResult.WaitOne();
                            retstrInitWeb = retIW;
                            mutResult.ReleaseMutex();
                            break;
                        // загружаем связи с вебсервиса
                        case Operations.ReadRelations:
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Получение связей");
                            string retRR = ReadRelations_Process();
                            mutResult.WaitOne();
                            retstrReadRelations = retRR;
                            mutResult.ReleaseMutex();
                            break;
                        // формируем сообщения для отправки и отправляем на веб-сервис
                        case Operations.SendFiles:
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Отправка файлов");
                            string retSF = SendFiles_Process();
                            mutResult.WaitOne();
                            retstrSendFiles = retSF;
                            mutResult.ReleaseMutex();
                            break;
                        case Operations.ReceiveFiles:
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Получение файлов");
                            string retRF = ReceiveFiles_Process();
                            mutResult.WaitOne();
                            retstrReceiveFiles = retRF;
                            mutResult.ReleaseMutex();
                            break;
                        case Operations.GetStatusesInRange:
                            ChangeIcon(global::LanvoVio.Properties.Resources.process, "Получение статусов файлов");
                            string retGS = GetStatusesInRange_Process();
                            mutResult.WaitOne();
                            retstrGetStatuses = retGS;
                            mutResult.ReleaseMutex();
                            break;
                    }
                }
                else
                    mutQueue.ReleaseMutex();
                    // The else has no braces, so only ReleaseMutex is conditional. The settings
                    // check, the tray icon reset and the one-second sleep run after every task as
                    // well as when the queue is empty.
                    mutSettings.WaitOne();
                    // The lock is released before breaking, as the loop also ends without it when
                    // the owner thread has died.
                    if (bExit)
                    {
                        mutSettings.ReleaseMutex();
                        break;
                    }
                    if (new_Settings != null)
                    {
                        // Pending settings replace the live settings before the write is
                        // attempted, so a failed write still leaves the new values active in
                        // memory.
                        m_Settings = new_Settings;
                        ChangeIcon(global::LanvoVio.Properties.Resources.process, "Сохранение настроек");
                        new_Settings = null;
						// запись настроек
                        if (!m_Settings.Encrypt(strNewSettings))
                        {
                            mutResult.WaitOne();
                            retstrReadSettings = "Ошибка при записи файла settings.dat";
                            mutResult.ReleaseMutex();
                            mutSettings.ReleaseMutex();
                            // continue skips the sleep and the tray icon reset, so the next pass
                            // begins immediately.
                            continue;
                        }

						// инициализация по новым настройкам
                        string res = StartCheck(true);
                        if (res != "OK")
                        {
                            mutResult.WaitOne();
                            retstrReadSettings = res;
                            mutResult.ReleaseMutex();
                            mutSettings.ReleaseMutex();
                            continue;
                        }

						// инициализация веб-сервиса
                        string res1 = InitWeb_Process();
                        mutResult.WaitOne();
                        // Сохраняем результат выполнения 
                        retstrReadSettings = res1;
                        mutResult.ReleaseMutex();
                    }
                    mutSettings.ReleaseMutex();
                    // Устанавливаем стандатную иконку
                    ChangeIcon(global::LanvoVio.Properties.Resources.work, "SolmeRel v" + strVersion);
                    Thread.Sleep(1000);
                }
                // Reached also when the owner thread has died; mutSettings is not held here.
                notifyIconWork.Visible = false;
        }


				/// Функция ReadSettings_Process- считывает файл настроек сохраняет их в памяти
				/// @return - any of start check resulting strings
        private string ReadSettings_Process()
        {
            // Runs on MainThread. A missing settings.dat opens the dialog on this thread, which is
            // why MainThread is STA.
            mutConnDir.WaitOne();
            string cln = ConnectorDirectory;
            mutConnDir.ReleaseMutex();
            if (!File.Exists(cln + "\\settings.dat"))
                if (ShowOptions(cln))
                {
                    mutResult.WaitOne();
                    string ret = retstrReadSettings;
                    mutResult.ReleaseMutex();
                    return ret;
                }
                else
                    return "Не указаны настройки коннектора";
            mutSettings.WaitOne();
            // LoadSettings must succeed before the log path can be applied and before StartCheck
            // runs against the folders.
            string res = m_Settings.LoadSettings(cln);
            mutSettings.ReleaseMutex();
            if (res != "OK")
                return res;

            mutSettings.WaitOne();
            m_Log.LogFileName = m_Settings.m_strLogFile;
            mutSettings.ReleaseMutex();

            // GLN and password are not compared here, because the licence may legitimately differ
            // before the user edits the settings.
            return StartCheck(false);
        }

				/// Функция InitWeb_Process - производит иницализацию веб-сервиса
				///  согласно настроек
				/// @return - возвращает строку <"OK"> - в случае успеха или "Ошибка инициализации Веб-сервиса" - при ошибке
        private string InitWeb_Process()
        {
            try
            {
                // The lock is taken inside the try so that the catch can release it. Every
                // exception thrown after WaitOne lands there.
                mutSettings.WaitOne();

                // Web-сервис
                m_WebServiceConnector.Url = m_Settings.m_strServerURI;

                // Proxy - if used
                if (m_Settings.m_bProxyUse)
                {
                    // The second argument bypasses the proxy for local addresses.
                    System.Net.IWebProxy wb = new System.Net.WebProxy(m_Settings.m_strProxyServer, true);
                    m_WebServiceConnector.Proxy = wb;
                    // If proxy authentification
                    if (m_Settings.m_bProxyAuth)
                    {
                        System.Net.ICredentials c = new System.Net.NetworkCredential(m_Settings.m_strProxyUser, m_Settings.m_strProxyPasswd, m_Settings.m_strProxyDomain);
                        // Credentials are set only when proxy authentication is on; turning it off
                        // later leaves the previous proxy object unchanged unless the proxy itself
                        // is replaced.
                        m_WebServiceConnector.Proxy.Credentials = c;
                    }
                }

                mutSettings.ReleaseMutex();
                return "OK";
            }
            catch
            {
                mutSettings.ReleaseMutex();
                return "Ошибка инициализации Веб-сервиса";
            }
        }

				/// Функция ReadRelations_Process - получает связи
				/// @return - any of start check resulting strings
				/// @return - "OK" в случае успеха, или описание ошибки при неудаче
				/// <seealso cref="Relationships.Process"/>
        private string ReadRelations_Process()
        {
            int res;
            // Every network task first reruns the full start check, so an expired licence or a
            // settings mismatch stops it before any server call.
            string ret = StartCheck(true);
            if (ret != "OK")
                return ret;

            m_Log.Log("Получение файла параметров связей");
            mutSettings.WaitOne();
            // Init runs under the settings lock because it captures a reference to the current
            // m_Settings.
            m_Relationships.Init(m_Log, m_Settings, m_WebServiceConnector);
            mutSettings.ReleaseMutex();
            res = m_Relationships.Process();
            if (res == 0)
                m_Log.Log("Файл параметров связей получен");
            else
                m_Log.Log("Ошибка при получении файла параметров связей: " + GetError(res));
            return GetError(res);
        }

				/// Функция SendFiles_Process - отправляет файлы согласно связей
				/// @return - возвращет строку ерез GetError
				/// @return - ("") в случае ошибки возвращает строку описывающую характер ошибки
				/// @return - ("OK") - при успешном отправлении файлов
				/// @see StartCheck()
				/// @see Relationships.ParseRelations()
				/// @see Send.Process()
        private string SendFiles_Process()
        {
            Send SendFile;
            int res;

            string ret = StartCheck(true);
            if (ret != "OK")
                return ret;

            mutSettings.WaitOne();
            SendFile = new Send(m_Log, m_Settings, m_WebServiceConnector,m_Relationships);
            m_Relationships.Init(m_Log, m_Settings, m_WebServiceConnector);
            mutSettings.ReleaseMutex();

            // Relations are parsed from the file fetched earlier by ReadRelations. A non-zero code
            // skips the send and is returned as the result.
            res = m_Relationships.ParseRelations();
            if (res == 0)
            {
                res = SendFile.Process();
                if (res == 0)
                    m_Log.Log("Файлы отправлены");
                else
                    m_Log.Log("Ошибка при отправке файлов: " + GetError(res));
            }
            return GetError(res);
        }

				/// Функция ReceiveFiles_Process - скачивает файлы согласно связей
				/// @return - "OK" - в случае успеха или описание ошибки при неудаче
				/// @see Relationships.ParseRelations()
				/// @see Receive.Process()
				/// <seealso cref="StartCheck"/>
        private string ReceiveFiles_Process()
        {
            Receive RecvFile;
            int res;

            string ret = StartCheck(true);
            if (ret != "OK")
                return ret;

            mutSettings.WaitOne();
            RecvFile = new Receive(m_Log, m_Settings, m_WebServiceConnector,m_Relationships);
            m_Relationships.Init(m_Log, m_Settings, m_WebServiceConnector);
            mutSettings.ReleaseMutex();

            res = m_Relationships.ParseRelations();
            if (res == 0)
            {
                // DateStart and DateEnd are read without a lock; a ReceiveFiles call made while
                // this runs can change them.
                res = RecvFile.Process(DateStart, DateEnd);
                if (res == 0)
                    m_Log.Log("Файлы получены");
                else
                    m_Log.Log("Ошибка при получении файлов: " + GetError(res));
            }
            return GetError(res);
        }

				/// Функция GetStatusesInRange_Process - получает состояния файлов согласно связей
				/// @return - "OK" - в случае успеха или описание ошибки при неудаче
				/// @see Relationships.ParseRelations()
				/// @see GetListPBs.Process()
				/// <seealso cref="GetStatusesInRange"/>
        private string GetStatusesInRange_Process()
        {
            // The range is copied under the queue lock so that a concurrent GetStatusesInRange
            // call cannot change it while it is being read.
            mutQueue.WaitOne();
            GetListPBs PB;
            int res;
            string ret;
            int i;
            string Date_from = DateFrom;
            string Date_to = DateTo;
            mutQueue.ReleaseMutex();
            ret = StartCheck(true);
            if (ret != "OK")
                return ret;

            mutSettings.WaitOne();
            PB = new GetListPBs(m_Log, m_Settings, m_WebServiceConnector);
            m_Relationships.Init(m_Log, m_Settings, m_WebServiceConnector);
            mutSettings.ReleaseMutex();

            res = m_Relationships.ParseRelations();
            if (res == 0)
            {
                // The first relation that fails stops the loop; status files for earlier relations
                // remain written. With RelAmount 0, res stays 0 and the result is "OK".
                for (i = 0; i < m_Relationships.RelAmount; i++)
                {
                    m_Log.Log("Получение статусов файлов (" +
                        m_Relationships.RS[i].relation_id + "," +
                        m_Relationships.RS[i].direction + ")");
                    res = PB.Process(m_Relationships.RS[i].relation_id, m_Relationships.RS[i].partner_iln,
                        m_Relationships.RS[i].partner_name, m_Relationships.RS[i].document_type, m_Relationships.RS[i].document_version,
                        m_Relationships.RS[i].document_standard, m_Relationships.RS[i].document_test, m_Relationships.RS[i].description,
                        m_Relationships.RS[i].test, m_Relationships.RS[i].form, m_Relationships.RS[i].direction, Date_from, Date_to);
                    if (res != 0)
                    {
                        m_Log.Log("Ошибка при получении файла состояний: " + GetError(res));
                        break;
                    }
                }
            }
            return GetError(res);
        }
    }
}
