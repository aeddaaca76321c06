using System;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Common
{
    /// <summary>
    /// One row of the external devices rates table, pairing the host's rate id and name with the
    /// code the device uses. Marked serializable so it can be copied across process or storage
    /// boundaries.
    /// </summary>
    [Serializable]
    public class ExternalDeviceRateBaseModel
    {
        /// <summary>
        /// Id in External Devices Rates table
        /// </summary>
        public int rateId { get; set; }

        /// <summary>
        /// Name in External Devices Rates table
        /// </summary>
        public string RateName { get; set; }

        /// <summary>
        /// Code in External Devices Rates table
        /// </summary>
        public string ExternalDeviceRateCode { get; set; }
    }
}
