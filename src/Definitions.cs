/*
 * Gathers six key strings behind static getter-only properties, so callers share one spelling of
 * each key; each getter returns a literal, so no caller can reassign a key.
 */
namespace WinKee
{
    class Definitions
    {
        public static string PinSettingKey { get { return "RequiresPin"; } }
        public static string PinContentKey { get { return "PinContent"; } }
        public static string DefaultViewSettingKey { get { return "DefaultView"; } }
        public static string DisplayUsernamesInListSettingKey { get { return "DisplayNamesInList"; } }
        public static string UseEntryColorsSettingKey { get { return "UseEntryColors"; } }
        public static string UseMRUSettingKey { get { return "UseMRU"; } }
    }
}
