namespace SimplexAnalyzersCommon
{
    /// <summary>
    /// An order container (sample tube) as the host knows it
    /// </summary>
    public class OrderContainerInfo
    {
        public int PatientId { get; set; }
        public string PatientSName { get; set; }
        public string PatientName { get; set; }
        public string? PatientMName { get; set; }
        public DateTime PatientBirthdate { get; set; }
        public string PatientSex { get; set; }
        public int OrderContId { get; set; }
        public string OrderConNum { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? OrderContFillDate { get; set; }
        public int BioId { get; set; }
        public int ContId { get; set; }
        public List<OrderContainerProductInfo> ProductContainers { get; set; }
        public List<int> RateIdList { get; set; }
    }

    /// <summary>
    /// A product ordered in a container
    /// </summary>
    public class OrderContainerProductInfo
    {
        public int ProdId { get; set; }
    }

    /// <summary>
    /// Results of one sample handed from a driver to the host
    /// </summary>
    public class ExternalDeviceResults
    {
        public ExternalDeviceResults()
        {
            ExternalDeviceRateValues = new List<ExternalDeviceRateResult>();
        }

        public string Identifier { get; set; }
        public string Text { get; set; }
        public List<ExternalDeviceRateResult> ExternalDeviceRateValues { get; set; }
    }

    /// <summary>
    /// One result value of a rate
    /// </summary>
    public class ExternalDeviceRateResult
    {
        public string ExternalDeviceRateCode { get; set; }
        public string ExternalDeviceRateValue { get; set; }
        public int RateId { get; set; }
    }

    /// <summary>
    /// A device configured in the database
    /// </summary>
    public class ExternalDeviceInfo
    {
        public int ExternalDeviceId { get; set; }
        public string ExternalDeviceName { get; set; }
        public ExternalDeviceType ExternalDeviceType { get; set; }
        public int ResultAssociationTypeId { get; set; }
        public string? Base64Options { get; set; }
    }

    /// <summary>
    /// A running device as the host reports it
    /// </summary>
    public class ExternalDeviceInfo2
    {
        public int ExternalDeviceId { get; set; }
        public string ExternalDeviceName { get; set; }
        public AnalyzerState ExternalDeviceState { get; set; }
        public ExternalDeviceEventInfo? LastEventInfo { get; set; }
        public ExternalDeviceStatistics? Statistics { get; set; }
    }

    /// <summary>
    /// The latest event of a device
    /// </summary>
    public class ExternalDeviceEventInfo
    {
        public DateTime Time { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Counts of what a device has sent since it was created
    /// </summary>
    public class ExternalDeviceStatistics
    {
        public int ResultsCount { get; set; }
        public int OrderContainerRequestsCount { get; set; }
    }

    /// <summary>
    /// Orders from the LIS for the AllowManualReceiveOrdersFromLIS feature
    /// </summary>
    public class AnalyzerDriverFeature_OrdersFromLIS
    {
        public List<AnalyzerDriverFeature_OrdersFromLIS_Container> Containers { get; set; }
    }

    /// <summary>
    /// One container of an order from the LIS
    /// </summary>
    public class AnalyzerDriverFeature_OrdersFromLIS_Container
    {
        public string Barcode { get; set; }
        public List<int> RateIdList { get; set; }
    }
}
