/*
 * Defines shared read-only templates for daily simple counters about sending to EGISZ. There are
 * separate counters for document send attempts, successful document sends, sent requests and
 * erroneous documents. Each is built with identical settings (simple counter, day period, 1, both
 * flags true), so only the label separates them.
 */
using StatisticsCollectionSystemClient;

namespace ClinicStatisticsCollectionSystemTitles
{
    public static class EgiszTitles
    {
        public static readonly CounterRequestTemplate CountOfAttemptDocsSendingsToEgiszOverElnetmed = new CounterRequestTemplate("Количество попыток отправок документов в ЕГИСЗ через ЭлНетМед",
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfSuccessDocsSendingsToEgiszOverElnetmed = new CounterRequestTemplate("Количество успешных отправок документов в ЕГИСЗ через ЭлНетМед", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfRequestsSendingsToEgiszOverElnetmed = new CounterRequestTemplate("Количество отправок обращений в ЕГИСЗ через ЭлНетМед", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        /// <summary>
        /// Counts erroneous documents handed over. It is kept apart from the attempt and success
        /// counters, and its label counts documents rather than sends.
        /// </summary>
        public static readonly CounterRequestTemplate CountOfErrorDocsSendingsToEgiszOverElnetmed = new CounterRequestTemplate("Количество ошибочных документов, переданных в ЕГИСЗ через ЭлНетМед", 
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
