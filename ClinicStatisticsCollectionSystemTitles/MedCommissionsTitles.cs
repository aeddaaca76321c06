/*
 * Defines one shared read-only template for a daily simple counter of completed inspections.
 */
using StatisticsCollectionSystemClient;
namespace ClinicStatisticsCollectionSystemTitles
{
    public static class MedCommissionsTitles
    {
        public static readonly CounterRequestTemplate InspectionsCompleted = new CounterRequestTemplate("Осмотров завершено.", TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
