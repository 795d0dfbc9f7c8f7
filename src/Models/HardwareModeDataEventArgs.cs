using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenbeTro.Models
{
    /// <summary>
    /// Event args for hardware mode data updates from charger
    /// </summary>
    public class HardwareModeDataEventArgs : EventArgs
    {
        /// <summary>
        /// Dictionary containing all hardware mode data for this update
        /// </summary>
        private readonly Dictionary<string, object> _data;

        /// <summary>
        /// Default constructor
        /// </summary>
        public HardwareModeDataEventArgs()
        {
            _data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Constructor with dictionary data
        /// </summary>
        /// <param name="data">Dictionary containing parameter data</param>
        public HardwareModeDataEventArgs(Dictionary<string, object> data)
        {
            // A null dictionary becomes an empty one, so lookups never have to check for null. A
            // non-null dictionary is kept by reference, so the caller's later edits show up here.
            _data = data ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Add a parameter to the event args
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <param name="value">Parameter value</param>
        public void Add(string key, object value)
        {
            // Uses the indexer, so adding a duplicate key replaces the earlier value instead of
            // throwing.
            _data[key] = value;
        }

        /// <summary>
        /// Check if the event args contains a specific key
        /// </summary>
        /// <param name="key">Key to check</param>
        /// <returns>True if key exists</returns>
        public bool ContainsKey(string key)
        {
            return _data.ContainsKey(key);
        }

        /// <summary>
        /// Get a double value from the dictionary
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <param name="defaultValue">Default value if key not found</param>
        /// <returns>Double value</returns>
        public double GetDouble(string key, double defaultValue = 0.0)
        {
            if (_data.TryGetValue(key, out object? value))
            {
                // A stored double is returned directly; other types go through their string form,
                // so an int 5 or the string "5.5" also resolve.
                if (value is double doubleValue)
                    return doubleValue;
                // Invariant culture means "5.5" parses the same on every locale, while "5,5" does
                // not give 5.5. A null value or unparsable text falls through to the default.
                if (double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get a boolean value from the dictionary
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <param name="defaultValue">Default value if key not found</param>
        /// <returns>Boolean value</returns>
        public bool GetBool(string key, bool defaultValue = false)
        {
            if (_data.TryGetValue(key, out object? value))
            {
                if (value is bool boolValue)
                    return boolValue;
                // Text matching "true" or "false" in any case is accepted before the numeric check
                // below.
                if (bool.TryParse(value?.ToString(), out bool parsed))
                    return parsed;
                // Also handle numeric values: 1 = true, 0 = false
                if (int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
                    return intValue != 0;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get an integer value from the dictionary
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <param name="defaultValue">Default value if key not found</param>
        /// <returns>Integer value</returns>
        public int GetInt(string key, int defaultValue = 0)
        {
            if (_data.TryGetValue(key, out object? value))
            {
                // Only an exact int matches here; a boxed long or double is parsed from its string
                // form, so 3.0 gives the default because "3" with a decimal part is not an
                // integer.
                if (value is int intValue)
                    return intValue;
                if (int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                    return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get a string value from the dictionary
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <param name="defaultValue">Default value if key not found</param>
        /// <returns>String value</returns>
        public string GetString(string key, string defaultValue = "")
        {
            if (_data.TryGetValue(key, out object? value))
            {
                // A key stored with a null value returns the default, the same as a missing key.
                return value?.ToString() ?? defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get any object value from the dictionary
        /// </summary>
        /// <param name="key">Parameter key</param>
        /// <returns>Object value or null if not found</returns>
        public object? GetValue(string key)
        {
            // Returns null both for a missing key and for a key stored as null; use ContainsKey to
            // tell them apart.
            _data.TryGetValue(key, out object? value);
            return value;
        }

        /// <summary>
        /// Get all keys in the data dictionary
        /// </summary>
        public IEnumerable<string> Keys => _data.Keys;

        /// <summary>
        /// Get count of parameters in this update
        /// </summary>
        public int Count => _data.Count;

        /// <summary>
        /// Create a simple update event args with just LPWR value
        /// </summary>
        /// <param name="lpwrValue">Power value</param>
        /// <returns>Event args with LPWR</returns>
        public static HardwareModeDataEventArgs CreateLpwrUpdate(double lpwrValue)
        {
            var args = new HardwareModeDataEventArgs();
            // The key names used by these factory methods are the ones readers must use in the
            // lookups above.
            args.Add("lpwr", lpwrValue);
            return args;
        }

        /// <summary>
        /// Create auto-status update event args
        /// </summary>
        /// <param name="isActive">Auto-status active state</param>
        /// <returns>Event args with auto-status</returns>
        public static HardwareModeDataEventArgs CreateAutoStatusUpdate(bool isActive)
        {
            var args = new HardwareModeDataEventArgs();
            args.Add("isActive", isActive);
            return args;
        }

        /// <summary>
        /// Create smart mode update event args
        /// </summary>
        /// <param name="percentage">Smart mode percentage</param>
        /// <returns>Event args with smart mode percentage</returns>
        public static HardwareModeDataEventArgs CreateSmartModeUpdate(int percentage)
        {
            var args = new HardwareModeDataEventArgs();
            args.Add("smartModePercentage", percentage);
            return args;
        }

        /// <summary>
        /// Create power injection update event args
        /// </summary>
        /// <param name="injectionAmount">Power injection amount</param>
        /// <returns>Event args with power injection data</returns>
        public static HardwareModeDataEventArgs CreatePowerInjectionUpdate(double injectionAmount)
        {
            var args = new HardwareModeDataEventArgs();
            args.Add("powerInjection", injectionAmount);
            return args;
        }

        /// <summary>
        /// Create multi-parameter update event args
        /// </summary>
        /// <param name="parameters">Dictionary of multiple parameters</param>
        /// <returns>Event args with multiple parameters</returns>
        public static HardwareModeDataEventArgs CreateMultiUpdate(Dictionary<string, object> parameters)
        {
            // The dictionary is kept by reference, not copied.
            return new HardwareModeDataEventArgs(parameters);
        }
    }
}
