/*
 * Defines one shared read-only template for a daily simple counter of sends to the regional
 * gateway named in its label.
 */
using StatisticsCollectionSystemClient;

namespace ClinicStatisticsCollectionSystemTitles
{
    public static class IntegrationGatewayCPP_HMAO
    {
        public static readonly CounterRequestTemplate CountOfSendsInCPP_HMAO = new CounterRequestTemplate("Количество отправок в ЦПП ХМАО.", TypeCounter.SimpleCounter, Period.Day,
            1, true, true);
    }
}
