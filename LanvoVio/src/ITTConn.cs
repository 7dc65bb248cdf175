namespace LanvoVio
{
		/// Интерфейс ITTConn содержит перечень функций API коннектора
    /// @see <a href="../../API.pdf">Описание API коннектора</a>
    public interface ITTConn
    {
        /// Функция Init производит инициализацию внутренних компонент коннектора
        void Init();

        /// Функция Init производит инициализацию внутренних компонент коннектора от имени выбранного пользователя
        /// @param user - имя пользователя Windows
        void Init(string user);

        /// Функция ReadSettings загружает настройки коннектора из файла 
        /// @param ConnDir - рабочий каталог коннектора
        /// @return - строка "OK" - если настрройки успешно загружены; другие строки описывают характер ошибок
        string ReadSettings(string ConnDir);

        /// Функция ReadSettings_Result опрашивает результат выполнения функции 
        /// @return - строка "OK" - при успешной загрузки настроек; другие строки описывают характер ошибок
        string ReadSettings_Result();

        /// Функция InitWeb производит инициализацию параметров веб-сервера в соответствии с
        /// параметрами указанными в настройках
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки
        string InitWeb();

        /// Функция InitWeb_Result опрашивает результат выполнения функции 
        /// @return - "OK" - при успешной инициализации подключения к веб-серверу; другие строки описывают характер ошибок
        string InitWeb_Result();

        /// Функция ReadRelations производит получение файла параметров связей (ParametersPB) 
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки
        string ReadRelations();

        /// Функция ReadRelations_Result опрашивает результат выполнения функции 
        /// @return - "OK" - при успешном получении связей с сервера; другие строки описывают характер ошибок
        string ReadRelations_Result();

        /// Функция SendFiles производит подготовку файлов на основании полученных связей и отправку на сервер
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки
        string SendFiles();

        /// Функция SendFiles_Result опрашивает результат выполнения функции 
        /// @return - "OK" - при успешной отправке файлов; другие строки описывают характер ошибок
        string SendFiles_Result();

        /// Функция ReceiveFiles производит скачивание файлов с сервера на основании полученных связей
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки
        string ReceiveFiles();
        /// <summary>
        /// Dates use the format "YYYY-MM-DD" or "YYYY-MM-DD HH:MM:SS"; "" means an open bound.
        /// </summary>
        string ReceiveFiles(string date_from, string date_to);

        /// Функция ReceiveFiles_Result опрашивает результат выполнения функции 
        /// @return - "OK" - при успешном скачивании файлов; другие строки описывают характер ошибок
        string ReceiveFiles_Result();

        /// Функция GetStatuses производит получение состояний файлов ранее отправленных из завершенных связей
        /// за весь период
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки;
        /// "OK" - при успешном получении файлов
        string GetStatuses();

        /// Функция GetStatusesInRange производит получение состояний файлов ранее отправленных из завершенных связей
        /// @param date_from - начало периода, если не указывать периода запрашиваестся за весь период
        /// @param date_to - конец периода
        /// @return - "" - в случае ошибки возвращает строку описывающую характер ошибки;
        /// "OK" - при успешном получении файлов
        string GetStatusesInRange( string date_from, string date_to );

        /// Функция GetStatuses_Result опрашивает результат выполнения функции 
        /// @return - "OK" - при успешном получении файлов; другие строки описывают характер ошибок
        string GetStatuses_Result();

        /// Функция ChangePassword производит изменение пароля пользователя
        /// @param OldPsw - текущий пароль пользователя
        /// @param NewPsw - новый пароль пользователя
        /// @return - текст ошибки или "Пароль изменен"
        string ChangePassword(string Old, string New);

        /// Функция GetLicenseInformation производит получение информации из файла лицензии
        /// @return - XML в виде строки содержащий информацию об окончании срока действия лицензии GLN и пароль пользователя, или
        /// <ERROR>ERROR</ERROR>" - при ошибке
        string GetLicenseInformation();

        /// Функция GetSettings производит расшифровку файла настроек settings.dat
        /// @param ConnDir - рабочий каталог коннектора
        /// @return - string - строку с данными из файла настроек; или
        /// "" - пустую строку, если файл отсутствует settings.dat не читаем

        string GetSettings(string ConnDir);

        /// <summary>
        /// part selects one settings line: -1 is server information, 0 to 12 are fixed setting
        /// fields.
        /// </summary>
        string GetConfigInfo(int part, string Path);

        /// Функция GetUserGLN получает GLN пользовдтеля из настроек
        /// @return - строка с GLN
        string GetUserGLN();

        /// Функция ShowOptions отображает диалоговое окно настроек коннектора
        /// @param Path - рабочий каталог коннектора
        /// @return - результат закрытия диалогового окна:
        /// true - если нажата кнопка ОК
        /// false - если нажата кнопка Отмена
        bool ShowOptions(string Path);

        /// Функция ShowOptions_Result опрашивает результат выполнения функции ShowOptions
        /// @return - Если был нажат OK в котрревном окне, возвращаем строку пустую строку, или
        /// "Ошибка при записи файла settings.dat" - при ошибки
        string ShowOptions_Result();

        /// Функция Exit - устанавливает флаг выхода 
        void Exit();
    }

}
