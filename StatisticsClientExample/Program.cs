using ClinicStatisticsCollectionSystemTitles;
using StatisticsCollectionSystemClient;

namespace StatisticsClientExample
{
    /// <summary>
    /// Sends a counter, checks the connection and sends the DBMS info to the statistics server whose
    /// counters URL is given on the command line
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/Counters";
            ClientCounter.SetOptions(new Options { URL = url, Token = "example-token" }.Pack());
            ClientCounter.SetProduct("Lab-analyzer connector", "1.0");
            ClientCounter.SetClient("Clinic", "1234567890123", "123456789");

            ClientCounter.SendRequestAsync(LaboratoryTitles.ResultsReceived, Environment.MachineName, "Connector", "1.0", 1);
            Console.WriteLine("Check connection: " + ClientCounter.SendRequestCheckConnection());
            DbManagementSystemSender.SendDbManagementSystemInfo("127.0.0.1", "PostgreSQL", "15", "Community", "1", 0.5f);

            Thread.Sleep(2000);
            Console.WriteLine("Last error: " + (ClientCounter.LastException?.Message ?? "none"));
        }
    }
}
