/*
 * Defines one shared read-only template for a daily simple counter of created medical cards.
 */
using StatisticsCollectionSystemClient;
namespace ClinicStatisticsCollectionSystemTitles
{
    public static class PersonTitles
    {
        public static readonly CounterRequestTemplate MedCardCreated = new CounterRequestTemplate("Создано медицинских карточек.", TypeCounter.SimpleCounter, Period.Day, 1, true, true);
    }
}
