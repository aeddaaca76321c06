/*
 * Declares two enumerations, a period and a counter type, each with explicit values starting at 1.
 */
namespace StatisticsCollectionSystemClient
{
    public enum Period { No = 1, Minute = 2, Hour = 3, Day = 4 };
    public enum TypeCounter { SimpleCounter = 1, AverageCounter = 2, MaxCounter = 3, MinCounter = 4, RatioCounter = 5, SumCounter = 6, InstantCounter = 7 };
}
