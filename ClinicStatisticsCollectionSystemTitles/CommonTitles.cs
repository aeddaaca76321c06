/*
 * Defines two shared read-only templates for daily simple counters of launches.
 */
using StatisticsCollectionSystemClient;

namespace ClinicStatisticsCollectionSystemTitles
{
    public static class CommonTitles
    {
        public static readonly CounterRequestTemplate CountOfLaunches = new CounterRequestTemplate("Количество запусков.", TypeCounter.SimpleCounter, Period.Day,
            1, true, true);

        /// <summary>
        /// Matches CountOfLaunches in label, type, period and 1, but passes false for both trailing
        /// flags instead of true.
        /// </summary>
        public static readonly CounterRequestTemplate CountOfLaunchesWithoutProdVerAndStaticClient = new CounterRequestTemplate("Количество запусков.", TypeCounter.SimpleCounter,
            Period.Day, 1, false, false);
    }
}
