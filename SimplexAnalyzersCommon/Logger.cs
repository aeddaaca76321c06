using System.Text;

namespace SimplexAnalyzersCommon
{
    /// <summary>
    /// Log of the host and of the drivers: a daily text file per module in the Logs folder beside the
    /// program, echoed to the console. Never throws to its caller.
    /// </summary>
    public static class Logger
    {
        private const string CommonModuleName = "Common";
        private static readonly object locker = new object();

        /// <summary>
        /// Writes a line to the common log of the host
        /// </summary>
        public static void SaveMessage(LogMessageType _MessageType, string _Message)
        {
            SaveMessage(_MessageType, _Message, CommonModuleName);
        }

        /// <summary>
        /// Writes a line to the log of a module (driver)
        /// </summary>
        public static void SaveMessage(LogMessageType _MessageType, string _Message, string _ModuleName)
        {
            try
            {
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{_MessageType}] {_Message}";
                lock (locker)
                {
                    Console.WriteLine($"{_ModuleName}: {line}");
                    File.AppendAllText(Path.Combine(GetModuleFolder(_ModuleName), $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the bytes as a file into the log folder of the module; the array is left as it is
        /// </summary>
        public static void SaveFile(string _ModuleName, string _FileName, ref byte[] _Content)
        {
            try
            {
                lock (locker)
                    File.WriteAllBytes(Path.Combine(GetModuleFolder(_ModuleName), _FileName), _Content ?? new byte[0]);
            }
            catch
            {
            }
        }

        private static string GetModuleFolder(string _ModuleName)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", Helpers.GetPathNameFromExternalDeviceName(_ModuleName));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
