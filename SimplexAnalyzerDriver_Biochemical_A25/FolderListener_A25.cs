/*
 * Watches an export folder for new .txt files, reads each one and turns its tab-separated rows
 * into per-patient result objects raised through OnResultReceived. Callers set options with
 * SetOptions, then call Start, which builds a FileSystemWatcher on the configured folder; Stop
 * tears it down. Each Created event runs Watcher_Created, which retries the read and hands the
 * text to ParseFileContent. ParseFileContent groups rows by their first field and raises the
 * results only after the whole file has parsed. Failures reach OnException either directly or
 * through the LastException setter, which drops repeats of the same message.
 */
using System.Globalization;
using System.Text;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Biochemical_A25
{
    /// <summary>
    /// Holds at most one watcher at a time; Start and SetOptions replace it, and Stop releases it.
    /// </summary>
    internal class FolderListener_A25
    {
        /// <summary>
        /// Обработчик исключений
        /// </summary>
        /// <param name="_Exception"></param>
        public delegate void OnExceptionDelegate(Exception _Exception);

        /// <summary>
        /// Обработчик результатов
        /// </summary>
        /// <param name="_Results"></param>
        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Biochemical_A25_Results _Results);
        #region Переменные
        /// <summary>
        /// Настройки подключения
        /// </summary>
        AnalyzerDriver_Biochemical_A25_Options? options;

        /// <summary>
        /// Запущено ли прослушивание
        /// </summary>
        bool isStarted;

        /// <summary>
        /// Наблюдатель за папкой экспорта
        /// </summary>
        FileSystemWatcher? watcher;
        #endregion

        #region События
        /// <summary>
        /// Корневой обработчик исключений
        /// </summary>
        public event OnExceptionDelegate? OnException;

        /// <summary>
        /// Корневой обработчик результатов
        /// </summary>
        public event OnResultReceivedDelegate? OnResultReceived;
        #endregion
        #region Свойства
        /// <summary>
        /// Запущено ли прослушивание
        /// </summary>
        public bool IsStarted { get => isStarted; private set => isStarted = value; }

        /// <summary>
        /// Содержит последнее произошедшее исключение
        /// </summary>
        public Exception LastException {
            get => lastException;
            set {
                // Notifies only when the message differs from the stored one, so repeated
                // identical failures raise OnException once. For example, two read failures for
                // the same path in a row raise only the first; a different path changes the
                // message and raises again. Because the field starts as a placeholder exception,
                // the first real failure with another message is always reported.
                if (lastException == null || lastException.Message != value.Message) {
                    OnException(value);
                }
                // The value is stored even when the notification is skipped, so LastException
                // always holds the newest error.
                lastException = value;
            }
        }
        #endregion
        #region Переменные
        /// <summary>
        /// Идентификатор модуля
        /// </summary>
        private string moduleName = string.Empty;

        /// <summary>
        /// Последняя выявленная ошибка
        /// </summary>
        Exception lastException = new Exception("Неизвестная ошибка");
        #endregion

        #region Конструктор
        public FolderListener_A25(string _ModuleName)
        {
            // These no-op subscriptions keep both events non-null, which the direct
            // OnException(...) and OnResultReceived(...) invocations elsewhere in the class rely
            // on; without them an unsubscribed event would throw when raised.
            OnException += FolderListener_A25_OnException;
            OnResultReceived += FolderListener_A25_OnResultReceived;
            moduleName = _ModuleName;
        }
        #endregion

        #region Обработчик результатов
        /// <summary>
        /// Placeholder subscriber that keeps the event non-null; external handlers run alongside
        /// it.
        /// </summary>
        private void FolderListener_A25_OnResultReceived(AnalyzerDriver_Biochemical_A25_Results _Results)
        {
        }
        #endregion

        #region Обработчик исключений
        /// <summary>
        /// Placeholder subscriber that keeps the event non-null; external handlers run alongside
        /// it.
        /// </summary>
        private void FolderListener_A25_OnException(Exception _Exception)
        {
        }
        #endregion

        /// <summary>
        /// Устанавливает опции
        /// </summary>
        /// <param name="_Options"></param>
        /// <returns></returns>
        public void SetOptions(AnalyzerDriver_Biochemical_A25_Options _Options)
        {
            // A running listener is restarted so the new options, such as another export folder,
            // take effect at once; a stopped one only stores them until the next Start.
            if (IsStarted)
            {
                Stop();
                options = _Options;
                Start();
            }
            else
            {
                options = _Options;
            }
        }


        /// <summary>
        /// Запуск данных для получения данных
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            try
            {
                // Without options there is no folder to watch, so Start fails quietly and leaves
                // state unchanged.
                if (options == null) { return false; }
                // Disposes any existing watcher first, so calling Start twice never leaves two
                // watchers raising events.
                if (IsStarted) { Stop(); }
                // Set before building the watcher; the catch block resets it if construction or
                // configuration throws.
                IsStarted = true;
                // The FileSystemWatcher constructor throws when the path is empty or the directory
                // does not exist, which lands in the catch below.
                watcher = new(options.FoulderExport);
                watcher.Created += Watcher_Created;
                // Only .txt files in the top folder are reported; files in subfolders and other
                // extensions are ignored.
                watcher.Filter = "*.txt";
                watcher.IncludeSubdirectories = false;
                // Events start flowing only from this point, after the handler and filter are in
                // place.
                watcher.EnableRaisingEvents = true;

                return true;
            }
            catch (Exception e)
            {
                IsStarted = false;
                // Reported through LastException, so the same failure repeated on each retry is
                // raised only once.
                LastException = new Exception("Ошибка открытия сокета: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Обработчик создания файла в папке
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            string text = string.Empty;
            bool isReadOk = false;
            // Makes up to 20 read attempts 100 ms apart, waiting about two seconds in all when
            // every attempt fails. The Created event can arrive while the writer still has the
            // file open, and the read then throws until it is closed.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    // Runs on the watcher's thread-pool thread, so results and errors are raised
                    // on that thread, not on the caller's.
                    text = File.ReadAllText(e.FullPath);
                    isReadOk = true;
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }

            // After 20 failures the file is abandoned and an error naming its path is reported; it
            // is not queued for a later retry.
            if (isReadOk == false)
            {
                LastException = new($"Не удалось прочитать содержимое файла '{e.FullPath}'");
                return;
            }

            // The parse result is not checked here; parse errors are already reported inside
            // ParseFileContent.
            ParseFileContent(ref text);
        }



        /// <summary>
        /// Остановливает
        /// </summary>
        /// <returns></returns>
        public void Stop()
        {
            // Cleared first so IsStarted reads false even when no watcher exists; calling Stop
            // again does nothing more.
            IsStarted = false;
            if (watcher != null)
            {
                // Events are switched off before disposal so no new Created callbacks start during
                // teardown.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                // Nulling the field lets Start and the null check here tell that no watcher is
                // live.
                watcher = null;
            }
        }



        /// <summary>
        /// Парсим контент файла
        /// </summary>
        /// <param name="_FileContent"></param>
        /// <returns></returns>
        bool ParseFileContent(ref string _FileContent)
        {
            // A file whose whole content is exactly "test" counts as success and produces no
            // results.
            if (_FileContent == "test") { return true; }
            try
            {
                List<AnalyzerDriver_Biochemical_A25_Results> resultList = new List<AnalyzerDriver_Biochemical_A25_Results>();
                // Normalises Windows line endings so both CRLF and LF files split into the same
                // rows; a trailing newline yields an empty last row, which the field check below
                // skips.
                string[] lines = _FileContent.Replace("\r\n", "\n").Split('\n');
                foreach (var line in lines)
                {
                    var lineArgs = line.Split( '\t');
                    // Rows with fewer than six tab-separated fields, such as blank or header
                    // lines, are skipped. Field 0 is the patient key, 1 the test code, 3 the
                    // result and 5 the timestamp; fields 2 and 4 are not read.
                    if (lineArgs.Length >= 6)
                    {
                        //номер пробирки
                        var patient = lineArgs[0];

                        // Groups rows by patient key, so rows "7 ALT …" and "7 AST …" fill one
                        // result object and it is raised once with both values.
                        var result = resultList.Find(x => x.PATIENT == patient);
                        if (result == null)
                        {
                            result = new AnalyzerDriver_Biochemical_A25_Results();
                            result.PATIENT = lineArgs[0];
                            // The timestamp comes only from a patient's first row; later rows for
                            // the same patient do not change it. A timestamp not in exactly
                            // dd.MM.yyyy HH:mm:ss throws and aborts the whole file.
                            result.DATETIME = DateTime.ParseExact(lineArgs[5], "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            resultList.Add(result);
                        }


                        //Код теста
                        var testName = lineArgs[1];

                        //Результат
                        var testResult = lineArgs[3];

                        // Each known test code maps to the matching result property; a repeated
                        // code for the same patient overwrites the earlier value.
                        var isParsed = false;
                        //Result
                        if (testName == "ALT")
                        {
                            isParsed = true;
                            result.ALT = testResult;
                        }
                        else if (testName == "AST")
                        {
                            isParsed = true;
                            result.AST = testResult;
                        }
                        else if (testName == "CREATININE")
                        {
                            isParsed = true;
                            result.CREATININE = testResult;
                        }
                        else if (testName == "GLUCOSE")
                        {
                            isParsed = true;
                            result.GLUCOSE = testResult;
                        }
                        else if (testName == "CHOLESTEROL")
                        {
                            isParsed = true;
                            result.CHOLESTEROL = testResult;
                        }
                        else if (testName == "ALP-DEA")
                        {
                            isParsed = true;
                            result.ALP_DEA = testResult;
                        }
                        else if (testName == "MAGNESIUM")
                        {
                            isParsed = true;
                            result.MAGNESIUM = testResult;
                        }
                        else if (testName == "UREA UV")
                        {
                            isParsed = true;
                            result.UREA_UV = testResult;
                        }
                        else if (testName == "g-GT")
                        {
                            isParsed = true;
                            result.g_GT = testResult;
                        }
                        else if (testName == "AMYLASE DIRECT")
                        {
                            isParsed = true;
                            result.AMYLASE_DIRECT = testResult;
                        }
                        else if (testName == "CALCIUM ARSENAZO")
                        {
                            isParsed = true;
                            result.CALCIUM_ARSENAZO = testResult;
                        }
                        else if (testName == "TRIGLYCERIDES")
                        {
                            isParsed = true;
                            result.TRIGLYCERIDES = testResult;
                        }
                        else if (testName == "ASO")
                        {
                            isParsed = true;
                            result.ASO = testResult;
                        }
                        else if (testName == "ADA")
                        {
                            isParsed = true;
                            result.ADA = testResult;
                        }
                        else if (testName == "BILIRUBIN TOTAL")
                        {
                            isParsed = true;
                            result.BILIRUBIN_TOTAL = testResult;
                        }
                        else if (testName == "ALP-AMP")
                        {
                            isParsed = true;
                            result.ALP_AMP = testResult;
                        }
                        else if (testName == "CHOL HDL DIRECT")
                        {
                            isParsed = true;
                            result.CHOL_HDL_DIRECT = testResult;
                        }
                        else if (testName == "BILIRUBIN DIRECT")
                        {
                            isParsed = true;
                            result.BILIRUBIN_DIRECT = testResult;
                        }
                        else if (testName == "CRP")
                        {
                            isParsed = true;
                            result.CRP = testResult;
                        }
                        else if (testName == "FERRITIN")
                        {
                            isParsed = true;
                            result.FERRITIN = testResult;
                        }
                        else if (testName == "IRON FERROZINE")
                        {
                            isParsed = true;
                            result.IRON_FERROZINE = testResult;
                        }
                        else if (testName == "PROTEIN TOTAL")
                        {
                            isParsed = true;
                            result.PROTEIN_TOTAL = testResult;
                        }
                        else if (testName == "CHOL LDL DIRECT")
                        {
                            isParsed = true;
                            result.CHOL_LDL_DIRECT = testResult;
                        }
                        else if (testName == "URIC ACID")
                        {
                            isParsed = true;
                            result.URIC_ACID = testResult;
                        }
                        else if (testName == "BILI DIRECT DPD")
                        {
                            isParsed = true;
                            result.BILI_DIRECT_DPD = testResult;
                        }
                        else if (testName == "RF")
                        {
                            isParsed = true;
                            result.RF = testResult;
                        }
                        else if (testName == "HbA1C")
                        {
                            isParsed = true;
                            result.HbA1C = testResult;
                        }
                        else if (testName == "HbA1C_DIR")
                        {
                            isParsed = true;
                            result.HbA1C_DIR = testResult;
                        }
                        else if (testName == "HbA1C_ENZ")
                        {
                            isParsed = true;
                            result.HbA1C_ENZ = testResult;
                        }
                        else if (testName == "ALBUMIN")
                        {
                            isParsed = true;
                            result.ALBUMIN = testResult;
                        }
                        else if (testName == "ALBUMIN_MICROALB")
                        {
                            isParsed = true;
                            result.ALBUMIN_MICROALB = testResult;
                        }
                        else if (!isParsed)
                        {
                            // An unrecognised test code does not stop parsing: its raw row is
                            // saved as a UTF-8 log file named with the current time to the second,
                            // and the rest of the file is still processed.
                            var logBytes = Encoding.UTF8.GetBytes(line);
                            Logger.SaveFile(moduleName, $"Result_message_unknown_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref logBytes);
                        }
                    }


                }

                // Results are raised only after every row has parsed, so a failing row means no
                // result from that file is delivered.
                foreach (var item in resultList)
                {
                    OnResultReceived(item);
                }
            }
            catch (Exception e)
            {
                // Parse errors go straight to OnException rather than through LastException, so
                // they are raised every time, even when the message repeats.
                OnException(e);
                return false;
            }
            return true;
        }


    }
}
