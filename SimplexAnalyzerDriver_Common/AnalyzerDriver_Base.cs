using System;
using System.Collections.Generic;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Common
{
    /// <summary>
    /// Contract every analyzer driver implements so the host can load it. The usual order is
    /// SetOptions, then Init, then StartRead, with StopRead to end reading. Results flow out
    /// through DataReceivedEvent, and container details flow in through the request events the host
    /// subscribes to.
    /// </summary>
    public interface AnalyzerDriver_Base
    {
        #region interface routines

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>0.  Отдает последнуюю ошибку на этот момент</para>
        /// </summary>
        /// <returns>an exception object</returns>
        Exception GetLastException();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>1.  Provides logger name for logging driver activity</para>
        /// </summary>
        /// <returns>a logger name value</returns>
        string GetExternalDeviceLogName();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>2.  Provides calling assembly off the driver options in Base64 encoding</para>
        /// </summary>
        /// <param name="_OptionsBase64">output - off the driver options in Base64 encoding</param>
        /// <returns>true - if options are actual, false - if options can not be loaded or are obsolete</returns>
        bool GetOptions(out string _OptionsBase64);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>3.  Sets values to the driver options</para>
        /// </summary>
        /// <param name="_ExternalDeviceId">input - id of the analyzer</param>
        /// <param name="_ExternalDeviceName">input - a name of the analyzer in SmartLab</param>
        /// <param name="_OptionsBase64">input - calling assembly off the driver options in Base64 encoding</param>
        /// <returns>true - if all went well, false - if errors</returns>
        bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64);


        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>4.  Waits for DLL initialization operation compleed.</para>
        /// </summary>
        /// <returns></returns>
        bool Init();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>5.  Tells us either this module is or not allowed a feature based on rights given to it</para>
        /// </summary>
        /// <param name="_Feature">the feature to check</param>
        /// <returns>true - if there is such a feature flag, false - if not</returns>
        bool IsAllowFeature(AnalyzerDriverFeature _Feature);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>6.  If need to start driver immediately</para>
        /// </summary>
        /// <returns>true - custom start, false - start immediately - right now.</returns>
        bool IsNeedStartImmediatelly();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>7.  The routine starts the desired operation from the operation list (AnalyzerDriverFeature).</para>
        /// </summary>
        /// <param name="_Feature">the feature being checked for availability</param>
        /// <param name="_ObjectIn">input object</param>
        /// <param name="_ObjectOut">output object</param>
        /// <returns>result feature execution</returns>
        bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>8.  Gets the driver current status</para>
        /// </summary>
        /// <returns>the driver current status</returns>
        AnalyzerState GetState();

        /// <summary>
        /// Tells the host which kind of external device this driver serves, so it can pick the
        /// matching handling without inspecting the driver type.
        /// </summary>
        ExternalDeviceType GetExternalDeviceType();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>9.  Starts the driver reading thread</para>
        /// </summary>
        /// <returns>true - driver reading thread was started, false - driver reading thread can't be started</returns>
        bool StartRead();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>10.  Stops the driver reading thread</para>
        /// </summary>
        /// <returns>true - driver reading thread was stopped, false - driver reading thread can't be stopped</returns>
        bool StopRead();

        #endregion interface routines

        #region events to consume

        /// <summary>
        ///11. How to handle DataReceivedEvent operation on incoming data
        /// </summary>
        /// <param name="_SerializedResult">serialized (serializing default) results</param>
        /// <param name="_ParsedResults">object - packaged results of the study</param>
        public delegate void DataReceivedDelegate(string _SerializedResult, ExternalDeviceResults _ParsedResults);

        /// <summary>
        /// 11a. Creating an event is related to EventDriver
        /// </summary>
        event DataReceivedDelegate DataReceivedEvent;

        /// <summary>
        /// 11b. Event handling operation, raises an event by a parametered method
        /// </summary>
        /// <param name="_SerializedResult">serialized (serializing default) results</param>
        /// <param name="_ParsedResults">object - packaged results of the study</param>
        void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults);

        #endregion events to consume

        #region events to provide

        /// <summary>
        /// 12.  What to do on request an order container
        /// </summary>
        /// <param name="_OrderContainerNumber">an order container information (number)</param>
        /// <param name="_OrderContainerInfo">order container information</param>
        /// <param name="_ErrorMessage">error message</param>
        /// <returns>true - if all went well, false if we have errors</returns>
        public delegate bool OrderContainerRequestDelegate(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage);

        /// <summary>
        /// 12а.  Creating an event is related to EventDriver
        /// </summary>
        event OrderContainerRequestDelegate OrderContainerRequestEvent;

        /// <summary>
        /// 12b. Event handling operation on request an order container's information
        /// </summary>
        /// <param name="_OrderContainerNumber">an order container information (number)</param>
        /// <param name="_OrderContainerInfo">order container information</param>
        /// <param name="_ErrorMessage">error message</param>
        /// <returns>true - if all went well, false if we have errors</returns>
        bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage);

        /// <summary>
        /// 13. What to do on request all order containers information
        /// </summary>
        /// <param name="_OrderContainersInfo">list rack barcodes order container information</param>
        /// <param name="_ErrorMessage">error message</param>
        /// <returns>true - if all went well, false if we have errors</returns>
        public delegate bool AllOrderContainersRequestDelegate(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage);

        /// <summary>
        /// 13а. Creating an event is related to EventDriver
        /// </summary>
        event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// 13b. Event handling operation on request all order containers information
        /// </summary>
        /// <param name="_OrderContainersInfo">list rack barcodes order container information</param>
        /// <param name="_ErrorMessage">error message</param>
        /// <returns>true - if all went well, false if we have errors</returns>
        bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage);

        #endregion events to provide

    }

    /// <summary>
    /// Options contract for a driver. Pack and Unpack must round-trip, so that a string made by
    /// Pack and later passed to SetOptions restores the same settings. The rate-code methods
    /// describe the test codes the device can report, and GetRateDescription and GetRateMeasure
    /// expect a code returned by GetRateCodes.
    /// </summary>
    public interface AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>0.  Packs driver options to XML</para>
        /// </summary>
        /// <returns>Packed options of the driver to serialize data</returns>
        string Pack();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>1.  Unpacks driver options from XML</para>
        /// </summary>
        /// <param name="_SerializedOptions">serialized options</param>
        /// <returns>Unpacked options object</returns>
        AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>2.  Returns all rate codes list</para>
        /// </summary>
        /// <returns>Codes list</returns>
        string[] GetRateCodes();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>3.  Returns rate description by code</para>
        /// </summary>
        /// <param name="_RateCode">rate code</param>
        /// <returns>Description</returns>
        string GetRateDescription(string _RateCode);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>4.  Returns rate measure unit by code</para>
        /// </summary>
        /// <param name="_RateCode">rate code</param>
        /// <returns>Measure unit</returns>
        string GetRateMeasure(string _RateCode);
    }

    /// <summary>
    /// Results contract for one batch of measurements from a device. Values are looked up by the
    /// same rate codes the options object exposes. GetExternalDeviceResults needs those options to
    /// map device codes onto the host's external device results.
    /// </summary>
    public interface AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>0.  Packs result data</para>
        /// </summary>
        /// <returns>Packed result data</returns>
        string Pack();

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>1.  Unpacks result data from serialized query</para>
        /// </summary>
        /// <param name="_SerializedResults">serialized results</param>
        /// <returns>Object with results</returns>
        AnalyzerDriver_BaseResults Unpack(string _SerializedResults);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>2.  Returns a rate result by rate code</para>
        /// </summary>
        /// <param name="_RateCode">rate code</param>
        /// <returns>Result in string</returns>
        string GetRateValue(string _RateCode);

        /// <summary>
        /// <para>Action purpose:</para>
        /// <para>3.  make External Devices Results</para>
        /// </summary>
        /// <param name="_Options"> all ExternalDevices Parameters</param>
        /// <returns>External Devices Results</returns>
        ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options);
    }
}
