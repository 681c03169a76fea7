using System.Collections.Generic;
using StandardHelper.Enum;

namespace Common.GlobalProperties
{
    /// <summary>
    /// The cash register settings, one shared instance that the point-of-sale program fills.
    /// </summary>
    public class GlobalPropertyCash
    {
        private static readonly GlobalPropertyCash _instance = new GlobalPropertyCash();
        private readonly Dictionary<CashSetting, object> _settings = new Dictionary<CashSetting, object>();

        public static GlobalPropertyCash Instance()
        {
            return _instance;
        }

        /// <summary>
        /// The stored value, or default(T) when the setting was never set.
        /// </summary>
        public T GetSetting<T>(CashSetting setting)
        {
            object value;
            if (_settings.TryGetValue(setting, out value))
                return (T)value;
            return default(T);
        }

        public void SetSetting(CashSetting setting, object value)
        {
            _settings[setting] = value;
        }
    }
}
