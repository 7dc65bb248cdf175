namespace LanvoVio
{
    // структура содержащая информацию об одной связи
    public struct RelStr
    {
        /// <summary>
        /// Fields are kept as the server returns them, as strings, including the numeric flags.
        /// </summary>
        public string relation_id;               // ID связи
        public string partner_iln;               // GLN контрагента
        /// <summary>
        /// "OUT" selects the ListPBEx status request; any other value selects ListPB.
        /// </summary>
        public string direction;                 // Направление документооборота
        public string partner_name;              // Наименование контрагента
        public string document_type;             // Тип документа
        public string document_version;          // Версия документа
        public string document_standard;         // Стандарт документа
        public string document_test;             // 0 = не тестовый, 1 - тестовый
        public string description;               // Описание
        public string test;                      // 0 = не тестовый, 1 - тестовый
        /// <summary>
        /// Stored as a string code, not an enum.
        /// </summary>
        public string form;                      // 1 - Ecodonline, 2 - Портал WEDI, 3 - ECOD 2007, 4 - через интернет, 5 - через доступ к файловой системе
    }
}
