/*
 * Reads the database type, connection string and author login from appSettings, falling back to
 * built-in defaults. It then initializes the connector, prints each device's state, blocks until
 * Ctrl+C and stops the devices that are still running.
 */
using System.Configuration;
using SimplexAnalyzersCommon;
using SimplexAnalyzersConnector;

namespace SimplexAnalyzersService
{
    /// <summary>
    /// Starts the connector with the settings of App.config and keeps the devices running until Ctrl+C
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var connector = new AnalyzersConnector();
            // Enum.Parse throws on a DatabaseType name it does not know, so a misspelt setting
            // ends the program before Init.
            connector.SetOptions(
                (DatabaseType)Enum.Parse(typeof(DatabaseType), ConfigurationManager.AppSettings["DatabaseType"] ?? "PostgreSQL"),
                ConfigurationManager.AppSettings["ConnectionString"] ?? "Host=localhost;Username=postgres;Password=postgres;Database=simplex",
                ConfigurationManager.AppSettings["LabTestAuthorLogin"] ?? "analyzers");
            if (!connector.Init())
            {
                Console.Error.WriteLine("Анализаторы не запущены: ошибка инициализации (подробности в журнале)");
                return 1;
            }

            if (connector.GetAnalyzersInfo(out List<ExternalDeviceInfo2> devices, false, out _))
                foreach (ExternalDeviceInfo2 device in devices)
                    Console.WriteLine($"{device.ExternalDeviceId} '{device.ExternalDeviceName}': {device.ExternalDeviceState}");
            Console.WriteLine("Анализаторы работают. Ctrl+C - выход");

            var stop = new ManualResetEvent(false);
            // Setting Cancel keeps Ctrl+C from ending the process at once, so the code after
            // WaitOne can stop the devices.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            // Only devices reported as Started are stopped, and the error text of a failed stop is
            // discarded.
            if (connector.GetAnalyzersInfo(out devices, false, out _))
                foreach (ExternalDeviceInfo2 device in devices.Where(x => x.ExternalDeviceState == AnalyzerState.Started))
                    connector.StopAnalyzer(device.ExternalDeviceId, out _);
            return 0;
        }
    }
}
