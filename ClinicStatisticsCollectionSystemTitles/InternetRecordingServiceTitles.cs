/*
 * Defines two shared read-only templates for daily simple counters: one for full data unloads and
 * one for errors in those unloads. Both use identical settings and differ only in label.
 */
using StatisticsCollectionSystemClient;
namespace ClinicStatisticsCollectionSystemTitles
{
    public static class InternetRecordingServiceTitles
    {
        public static readonly CounterRequestTemplate CountOfFullDataUnloadings = new CounterRequestTemplate("Количество выгрузок полных данных",
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);

        public static readonly CounterRequestTemplate CountOfFullDataUnloadingErrors = new CounterRequestTemplate("Количество ошибок выгрузок полных данных",
            TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
