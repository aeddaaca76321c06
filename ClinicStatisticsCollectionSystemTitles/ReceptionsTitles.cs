/*
 * Defines one shared read-only template for a daily simple counter of created receptions.
 */
using StatisticsCollectionSystemClient;
namespace ClinicStatisticsCollectionSystemTitles
{
    public static class ReceptionsTitles
    {
        public static readonly CounterRequestTemplate ReceptionsCreated = new CounterRequestTemplate("Приемов создано.", TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
