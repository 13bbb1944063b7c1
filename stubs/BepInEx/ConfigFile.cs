// Stand-in for BepInEx.Configuration: an in-memory config file with bound entries.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new();

        /// <summary>
        /// The description is ignored and nothing is written to disk here, unlike BepInEx, whose
        /// Bind records the description and keeps the entry in a .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue((section, key), out object entry))
                {
                    _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
                }

                return (ConfigEntry<T>)entry;
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T defaultValue)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                // Only SettingChanged fires here, with no clamping and no file save; BepInEx
                // clamps the value to its AcceptableValues and, when the file saves on set, writes
                // it to disk.
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
