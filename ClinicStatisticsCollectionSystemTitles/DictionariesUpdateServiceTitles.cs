/*
 * Defines one shared read-only template for a daily simple counter of dictionary update launches.
 */
using StatisticsCollectionSystemClient;

namespace ClinicStatisticsCollectionSystemTitles
{
    public static class DictionariesUpdateServiceTitles
    {
        public static readonly CounterRequestTemplate CountOfLaunchUpdates = new CounterRequestTemplate("Количество запусков обновления справочников",
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
