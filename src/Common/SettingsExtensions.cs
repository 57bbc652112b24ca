using Windows.Storage;

namespace WinKee.Common
{
    public static class SettingsExtensions
    {
        /// <summary>
        /// The value stored under key, or defaultValue when there is none of that type.
        /// </summary>
        public static T ReadSetting<T>(this ApplicationDataContainer container, string key, T defaultValue)
        {
            object value;
            return container.Values.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
        }
    }
}
