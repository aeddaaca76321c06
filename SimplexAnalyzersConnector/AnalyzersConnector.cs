/*
 * Keeps an in-memory list of analyzer devices in step with the devices the database assigns to
 * this machine, and exposes start, stop, order-sending and status operations on that list. A
 * database connector is chosen by SetOptions and must be set before Init, the list update,
 * StartAnalyzer or any device event can reach the database. Init and UpdateExternalDeviceList read
 * the device rows for the current machine name and add, rebuild or reconfigure the matching
 * devices. Every device added to the list has its data, single-order and all-orders events wired
 * to handlers that pass the work on to the database. Every public operation on the list first
 * takes one shared mutex, and gives up after 20 seconds where a timeout is set.
 */
using SimplexAnalyzersCommon;
using SimplexDatabaseConnector_Common;
using SimplexDatabaseConnector_PostgreSQL;
using SimplexDatabaseConnector_SqlServer;
using SimplexAnalyzerDriver_Biochemical_Miura200;
using SimplexAnalyzerDriver_Hemotological_BC3600;
using SimplexAnalyzerDriver_Hemotological_BC5380;
using SimplexAnalyzerDriver_Hemotological_BC760;
using SimplexAnalyzerDriver_Hemotological_Mythic18;
using SimplexAnalyzerDriver_Mitra;
using SimplexAnalyzerDriver_Urina_CL500;
using SimplexAnalyzerDriver_Urina_UriLit500;

namespace SimplexAnalyzersConnector
{
    /// <summary>
    /// Owns the device list and the database connector, and is the only place where the list is
    /// changed.
    /// </summary>
    public class AnalyzersConnector
    {
        /// <summary>
        /// Stays null until SetOptions receives a supported database type; each handler and lookup
        /// checks for null and reports an error instead of throwing a null reference.
        /// </summary>
        private DatabaseConnector_Base database;
        /// <summary>
        /// Only SqlServer and PostgreSQL build a connector; any other type leaves the current
        /// connector as it was, which is null on a first call.
        /// </summary>
        public void SetOptions(
            DatabaseType _DatabaseType,
            string _ConnectionString,
            string _LabTestAuthorLogin)
        {
            if (_DatabaseType == DatabaseType.SqlServer)
                database = new DatabaseConnector_SqlServer(_ConnectionString, _LabTestAuthorLogin);
            else if (_DatabaseType == DatabaseType.PostgreSQL)
                database = new DatabaseConnector_PostgreSQL(_ConnectionString, _LabTestAuthorLogin);
        }

        /// <summary>
        /// Loads the device rows from the database and builds or updates the device list, reporting
        /// failure only through the log and a false result.
        /// </summary>
        public bool Init()
        {
            bool needReleaseMutexExternalDevices = true;
            // Waits at most 20000 ms (20 seconds) for the list mutex; on timeout nothing is loaded
            // and false is returned.
            if (!mutexExternalDevices.WaitOne(20000))
            {
                Logger.SaveMessage(
                    LogMessageType.Error,
                    "Ошибка инициализации: не удалось дождаться Mutex\r\nЗапуск анализаторов невозможен");
                return false;
            }
            try
            {
                List<ExternalDeviceInfo> externalDevicesFromDatabase = GetExternalDevicesFromDatabase();
                UpdateExternalDeviceList(externalDevicesFromDatabase);
            }
            catch (Exception ex)
            {
                Logger.SaveMessage(
                    LogMessageType.Error,
                    "Ошибка инициализации: " + ex.Message + "\r\nЗапуск анализаторов невозможен");
                return false;
            }
            finally
            {
                // Runs on both the success and the exception path, so the mutex taken above is
                // released once in each case.
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Does the same work as Init, but also hands the caller the error as an exception, wrapped
        /// with a prefix, besides logging it.
        /// </summary>
        public bool UpdateExternalDeviceList(out Exception _Exception)
        {
            _Exception = null;
            bool needReleaseMutexExternalDevices = true;
            if (!mutexExternalDevices.WaitOne(20000))
            {
                _Exception =  new Exception("Ошибка обновления информации об устройствах: не удалось дождаться Mutex");
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            try
            {
                List<ExternalDeviceInfo> externalDevicesFromDatabase = GetExternalDevicesFromDatabase();
                UpdateExternalDeviceList(externalDevicesFromDatabase);
            }
            catch (Exception ex)
            {
                _Exception = new Exception("Ошибка обновления информации об устройствах: " + ex.Message);
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            finally
            {
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;
        }
        /// <summary>
        /// Throws instead of returning false, so both callers can put a missing connector and a
        /// failed query in a single catch.
        /// </summary>
        private List<ExternalDeviceInfo> GetExternalDevicesFromDatabase()
        {
            if (database == null)
                throw new Exception("Не инициализирован модуль работы с базой данных");
            List<ExternalDeviceInfo> externalDevicesFromDatabase;
            // Only rows for Environment.MachineName are requested, so each computer runs just the
            // analyzers configured for it.
            if (!database.GetAvailableExternalDevices(Environment.MachineName, out externalDevicesFromDatabase))
                throw new Exception("Ошибка получения списка настроенных анализаторов из базы данных: " + database.GetLastException().Message);
            return externalDevicesFromDatabase;
        }
        /// <summary>
        /// Must be called while the list mutex is held. Devices in the list that are absent from
        /// the database rows are left untouched.
        /// </summary>
        private void UpdateExternalDeviceList(List<ExternalDeviceInfo> _ExternalDevicesFromDatabase)
        {
            foreach (ExternalDeviceInfo externalDeviceFromDatabase in _ExternalDevicesFromDatabase)
            {
                // Matches by ExternalDeviceId. For example, if id 5 was one device type and its
                // row now gives another, the old object is stopped, removed and replaced by a
                // newly built one below.
                ExternalDevice externalDevice = externalDevices.Find(x => x.ExternalDeviceId == externalDeviceFromDatabase.ExternalDeviceId);
                if (externalDevice != null && externalDevice.ExternalDeviceType != externalDeviceFromDatabase.ExternalDeviceType)
                {
                    // A started device is stopped and then given 2 seconds before it is dropped,
                    // so its reader can wind down before the object leaves the list.
                    if (externalDevice.GetState() == AnalyzerState.Started)
                    {
                        externalDevice.StopRead();
                        Thread.Sleep(2000);
                    }
                    externalDevices.Remove(externalDevice);
                    externalDevice = null;
                }

                // A device whose id and type both still match is reconfigured in place with the
                // new name and options; a null options string is passed as empty.
                if (externalDevice != null)
                {
                    if (externalDevice.SetOptions(
                        externalDeviceFromDatabase.ExternalDeviceName,
                        externalDeviceFromDatabase.Base64Options??""))
                        continue;
                }
                else
                {
                    // Only the four fields shown are copied from the row; the driver and its
                    // options are set up by DriverCreate.
                    ExternalDevice externalDeviceNew = new ExternalDevice()
                    {
                        ExternalDeviceId = externalDeviceFromDatabase.ExternalDeviceId,
                        ExternalDeviceName = externalDeviceFromDatabase.ExternalDeviceName,
                        ExternalDeviceType = externalDeviceFromDatabase.ExternalDeviceType,
                        ResultAssociationTypeId = externalDeviceFromDatabase.ResultAssociationTypeId
                    };
                    // If the driver cannot be created, the device is not added at all, so a later
                    // list update will try to create it again.
                    if (externalDeviceNew.DriverCreate(externalDeviceFromDatabase.Base64Options??""))
                    {
                        // The handlers are attached before the device is added or started, so no
                        // event it raises is lost.
                        externalDeviceNew.DataReceivedEvent += ExternalDeviceNew_DataReceivedEvent;
                        externalDeviceNew.OrderContainerRequestEvent += ExternalDeviceNew_OrderContainerRequestEvent;
                        externalDeviceNew.AllOrderContainersRequestEvent += ExternalDeviceNew_AllOrderContainersRequestEvent;
                        externalDevices.Add(externalDeviceNew);
                        // Reading starts at once only when Init succeeds and the device asks for
                        // an immediate start; otherwise it waits for StartAnalyzer.
                        if (externalDeviceNew.Init()
                            && externalDeviceNew.IsNeedStartImmediatelly())
                            externalDeviceNew.StartRead();
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every public method; each read or change of this list happens while
        /// mutexExternalDevices is held.
        /// </summary>
        private List<ExternalDevice> externalDevices = new List<ExternalDevice>();
        /// <summary>
        /// A .NET Mutex can be taken again by the thread that already owns it, so nested waits on
        /// the same thread do not block.
        /// </summary>
        private Mutex mutexExternalDevices = new Mutex();

        /// <summary>
        /// Looks up one order container by its number for a device. When the result is true the
        /// error message is null; when it is false the message holds the reason.
        /// </summary>
        private bool ExternalDeviceNew_OrderContainerRequestEvent(
            int _ExternalDeviceId,
            string _OrderContainerNumber,
            out OrderContainerInfo _OrderContainerInfo,
            out string _ErrorMessage)
        {
            if (database == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "Внутренняя ошибка. Не инициализирован модуль работы с БД";
                return false;
            }
            // On failure the out value comes from the connector, and the message is taken from its
            // last exception.
            if (!database.GetOrderContainerInfoByNumber(_OrderContainerNumber, out _OrderContainerInfo))
            {
                _ErrorMessage = database.GetLastException().Message;
                return false;
            }
            else
            {
                _ErrorMessage = null;
                return true;
            }
        }

        /// <summary>
        /// Fetches every order container for one device type so a driver can load its work list,
        /// with the same error rules as the single-container lookup.
        /// </summary>
        private bool ExternalDeviceNew_AllOrderContainersRequestEvent(
            int _ExternalDeviceTypeId,
            out List<OrderContainerInfo> _OrderContainersInfo,
            out string _ErrorMessage)
        {
            if (database == null)
            {
                _OrderContainersInfo = new List<OrderContainerInfo>();
                _ErrorMessage = "Внутренняя ошибка. Не инициализирован модуль работы с БД";
                return false;
            }
            if (!database.GetAllOrderContainers(_ExternalDeviceTypeId, out _OrderContainersInfo))
            {
                _ErrorMessage = database.GetLastException().Message;
                return false;
            }
            else
            {
                _ErrorMessage = null;
                return true;
            }
        }
        /// <summary>
        /// Receives both the raw serialized result and the parsed results, which may be null, and
        /// passes both to the database unchanged.
        /// </summary>
        private void ExternalDeviceNew_DataReceivedEvent(
            int _ExternalDeviceId,
            string _SerializedResult,
            ExternalDeviceResults? _ParsedResults)
        {
            if (database == null)
            {
                Logger.SaveMessage(
                    LogMessageType.Error, 
                    "Результаты лабораторных исследований не были сохранены, так как не инициализиваран модуль работы с БД");
                return;
            }
            // No result of the save is checked here, so the device is not told whether the results
            // were stored.
            database.SaveResults(_ExternalDeviceId, _SerializedResult, _ParsedResults);
        }


        /// <summary>
        /// Starts reading from one device. On failure the reason comes back in _Exception rather
        /// than being thrown to the caller.
        /// </summary>
        public bool StartAnalyzer(
            int _ExternalDeviceId,
            out Exception _Exception)
        {
            bool needReleaseMutexExternalDevices = true;
            if (!mutexExternalDevices.WaitOne(20000))
            {
                _Exception = new Exception("Ошибка запуска устройства: не удалось дождаться Mutex");
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            try
            {
                _Exception = null;
                // Only the devices already in the list can be started; an id that has not been
                // loaded by Init or an update gives "not found".
                ExternalDevice ? externalDevice = externalDevices.Find(x=>x.ExternalDeviceId== _ExternalDeviceId);
                if (externalDevice == null)
                    throw new Exception("Анализатор не найден");
                if (externalDevice.GetState() == AnalyzerState.Started)
                    throw new Exception("Анализатор уже запущен"); 
                if (database == null)
                    throw new Exception("Не инициализирован модуль работы с базой данных");
                string externalDeviceName;
                string base64Options;
                // The name and options are read again from the database just before the start, so
                // edits made since the last list update take effect now.
                if (!database.GetOptionsByExternalDeviceId(_ExternalDeviceId, out externalDeviceName, out base64Options))
                    throw database.GetLastException();
                externalDevice.SetOptions(externalDeviceName, base64Options);
                // When StartRead fails, the device's own LastException is passed back as the
                // reason.
                if (!externalDevice.StartRead())
                    throw externalDevice.LastException;
            }
            catch (Exception ex)
            {
                _Exception = ex;
                return false;
            }
            finally
            {
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Stops reading on one device; calling it on a device that is already stopped is reported
        /// as an error.
        /// </summary>
        public bool StopAnalyzer(
            int _ExternalDeviceId,
            out Exception _Exception)
        {
            bool needReleaseMutexExternalDevices = true;
            if (!mutexExternalDevices.WaitOne(20000))
            {
                _Exception = new Exception("Ошибка остановки устройства: не удалось дождаться Mutex");
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            try
            {
                _Exception = null;
                ExternalDevice? externalDevice = externalDevices.Find(x => x.ExternalDeviceId == _ExternalDeviceId);
                if (externalDevice == null)
                    throw new Exception("Анализатор не найден");
                // Only the Stopped state is refused, so a device in any other state is still sent
                // StopRead.
                if (externalDevice.GetState() == AnalyzerState.Stopped)
                    throw new Exception("Анализатор до команды уже не работал");
                externalDevice.StopRead();
            }
            catch (Exception ex)
            {
                _Exception = ex;
                return false;
            }
            finally
            {
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Sends order containers to a device that is not stopped and whose driver allows orders to
        /// be received manually from the LIS.
        /// </summary>
        public bool SendContainerToAnalyzer(
            int _ExternalDeviceId,
            AnalyzerDriverFeature_OrdersFromLIS _Containers,
            out Exception _Exception)
        {
            bool needReleaseMutexExternalDevices = true;
            if (!mutexExternalDevices.WaitOne(20000))
            {
                _Exception = new Exception("Отправка задания анализатору: не удалось дождаться Mutex");
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            try
            {
                _Exception = null;
                ExternalDevice? externalDevice = externalDevices.Find(x => x.ExternalDeviceId == _ExternalDeviceId);
                if (externalDevice == null)
                    throw new Exception("Анализатор не найден");
                if (externalDevice.GetState() == AnalyzerState.Stopped)
                    throw new Exception("Анализатор в состоянии 'Остановлен'");
                if (!externalDevice.IsAllowFeature(AnalyzerDriverFeature.AllowManualReceiveOrdersFromLIS))
                    throw new Exception("Анализатор не обладает возможностью принимать задания от ЛИС");
                // A false result with no LastException on the device still counts as success; only
                // a recorded exception turns it into a failure.
                if (!externalDevice.RunFeature(AnalyzerDriverFeature.AllowManualReceiveOrdersFromLIS, _Containers, out _)
                    && externalDevice.LastException != null)
                    throw externalDevice.LastException;
            }
            catch (Exception ex)
            {
                _Exception = ex;
                return false;
            }
            finally
            {
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;
        }
        /// <summary>
        /// Builds a status snapshot of every listed device, and optionally its statistics, while
        /// the mutex is held.
        /// </summary>
        public bool GetAnalyzersInfo (
          out List<ExternalDeviceInfo2> _ExternalDevices,
            bool _NeedGetStatistic,
          out Exception _Exception)
        {
            _Exception = null;
            // Set before the mutex wait, so the caller gets an empty list rather than null even
            // when the method fails.
            _ExternalDevices = new List<ExternalDeviceInfo2>();
            bool needReleaseMutexExternalDevices = true;
            if (!mutexExternalDevices.WaitOne(20000))
            {
                _Exception = new Exception("Отправка задания анализатору: не удалось дождаться Mutex");
                Logger.SaveMessage(
                    LogMessageType.Error,
                    _Exception.Message);
                return false;
            }
            try
            {
                foreach (ExternalDevice externalDevice in externalDevices)
                {
                    ExternalDeviceInfo2 externalDeviceInfo = new ExternalDeviceInfo2()
                    {
                        ExternalDeviceId = externalDevice.ExternalDeviceId,
                        ExternalDeviceName = externalDevice.ExternalDeviceName,
                        ExternalDeviceState = externalDevice.GetState(),
                        LastEventInfo = externalDevice.LastEvent
                    };
                    // Statistics are gathered only on request, which lets a caller skip that
                    // per-device call when it only needs states.
                    if (_NeedGetStatistic)
                        externalDeviceInfo.Statistics = externalDevice.GetStatistic();
                    _ExternalDevices.Add(externalDeviceInfo);
                }
            }
            catch (Exception ex)
            {
                _Exception = ex;
                return false;
            }
            finally
            {
                if (needReleaseMutexExternalDevices)
                    mutexExternalDevices.ReleaseMutex();
            }
            return true;            
        }
        public List<ExternalDevice> GetActiveMitraAnalyzers()
        {
            // Only started Mitra devices are returned.
            return FindExternalDevices(
                x => x.ExternalDeviceType == ExternalDeviceType.Mitra && x.GetState() == AnalyzerState.Started);
        }

        /// <summary>
        /// Searches the list under mutexExternalDevices, so a concurrent Init or update cannot change
        /// it during the search
        /// </summary>
        private List<ExternalDevice> FindExternalDevices(Predicate<ExternalDevice> _Match)
        {
            // Unlike the public methods, this waits with no timeout and blocks until the mutex is
            // free.
            mutexExternalDevices.WaitOne();
            try
            {
                return externalDevices.FindAll(_Match);
            }
            finally
            {
                mutexExternalDevices.ReleaseMutex();
            }
        }

        public ExternalDevice? GetAnalyzerByName(string _ExternalDeviceName)
        {
            
            // Only started devices are searched, taken from the list under the mutex. A stopped
            // device is never returned, even when its name matches.
            List<ExternalDevice> startedExternalDevices = FindExternalDevices(x => x.GetState() == AnalyzerState.Started);
            foreach( ExternalDevice x in startedExternalDevices)
            {
                // For Mitra the argument is not compared with the device name. It is passed to
                // the CheckEqualDeviceNameFromOptions feature, and the device matches only when that feature
                // succeeds and returns a boxed bool true. Any other return type, or null, counts
                // as no match.
                if (x.ExternalDeviceType == ExternalDeviceType.Mitra)
                {
                    object? isEqualDeviceName;
                    if (x.RunFeature(
                        AnalyzerDriverFeature.CheckEqualDeviceNameFromOptions,
                        _ExternalDeviceName,
                        out isEqualDeviceName)
                        && isEqualDeviceName != null
                        && isEqualDeviceName.GetType() == typeof(bool)
                        && (bool)isEqualDeviceName)
                        return x;                       
                }
                else
                if (x.ExternalDeviceName == _ExternalDeviceName)
                    return x;
            }
            // Reached when no started device matches, including when the list is empty or every
            // device is stopped.
            return null;
        }
    }
}
