using StatisticsCollectionSystemClient;
namespace ClinicStatisticsCollectionSystemTitles
{
    /// <summary>
    /// Laboratory counters; unlike most other classes, every template here has its last flag false.
    /// </summary>
    public static class LaboratoryTitles
    {
        /// <summary>
        /// отправленные заказы в лаборатории
        /// </summary>
        public static readonly CounterRequestTemplate OrdersSended = new CounterRequestTemplate("Лаборатория. Заказов отправлено.",
            TypeCounter.SimpleCounter, Period.Day, 1, true, false);

        /// <summary>
        /// полученные результаты из лабораторий
        /// </summary>
        public static readonly CounterRequestTemplate ResultsReceived = new CounterRequestTemplate("Лаборатория. Результатов получено.",
            TypeCounter.SimpleCounter, Period.Day, 1, true, false);

        /// <summary>
        /// объём данных, полученных из прокси-системы интеграций с лабораториями - в килобайтах
        /// </summary>
        public static readonly CounterRequestTemplate VolumeOfReceivedDataFromLaboratoryProxyInKilobytes = new CounterRequestTemplate("Лаборатория. Объём данных, полученных из прокси-системы интеграций с лабораториями, КБ",
            TypeCounter.SumCounter, Period.Day, 1, true, false);

        /// <summary>
        /// количество запросов версий справочников из прокси-системы интеграций с лабораториями
        /// </summary>
        public static readonly CounterRequestTemplate NumberOfRequestsForDictionaryVersionsFromLaboratoryProxy = new CounterRequestTemplate("Лаборатория. " +
            "Количество запросов версий справочников из прокси-системы интеграций с лабораториями", TypeCounter.SumCounter, Period.Day, 1, true, false);

        /// <summary>
        /// количество обновлений справочников из прокси-системы интеграций с лабораториями
        /// </summary>
        public static readonly CounterRequestTemplate NumberOfUpdatesForDictionariesFromLaboratoryProxy = new CounterRequestTemplate("Лаборатория. " +
            "Количество обновлений справочников из прокси-системы интеграций с лабораториями", TypeCounter.SumCounter, Period.Day, 1, true, false);
    }
}
