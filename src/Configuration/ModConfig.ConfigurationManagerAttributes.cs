/*
 * Holds optional display settings for one configuration entry as plain public fields, using
 * nullable types so each setting can stay unset.
 */
namespace VikingLib.Configuration
{
    /// <summary>
    /// Simple attributes matching the ConfigurationManager's expected descriptors.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        /// <summary>
        /// No field has an initializer, so each one stays null until a caller assigns it.
        /// </summary>
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }
}
