/*
 * A plain key-value pair that result sets store and look up by key.
 */
namespace SimplexAnalyzerDriver_Mitra
{
    public class ExternalDeviceComboBoxModel
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
