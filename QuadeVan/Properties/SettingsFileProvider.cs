/*
 * Loads and saves ApplicationSettingsBase values as one JSON object that maps each property name
 * to its serialized text. GetPropertyValues fills each requested property from the file and leaves
 * unsaved ones at their defaults. SetPropertyValues merges the given values into what is already
 * stored and then rewrites the file. A static lock covers every read and write of the file.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace QuadeVan.Properties
{
    /// <summary>
    /// Keeps the settings as JSON (name to serialized value) in settings.json in the user's app
    /// data folder. The one file serves every version, so an upgrade finds nothing to carry over.
    /// </summary>
    public class SettingsFileProvider : SettingsProvider
    {
        private static object _lockObject = new object();
        private string mApplicationName = "QuadeVan";

        public override string ApplicationName
        {
            get { return mApplicationName; }
            set { mApplicationName = value; }
        }

        private static string FilePath
        {
            get { return Path.Combine(Data.Util.GetUserAppDataPath(), "settings.json"); }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // ProviderBase.Initialize rejects a null or empty name, so the class name is used when
            // none is given.
            base.Initialize(string.IsNullOrEmpty(name) ? nameof(SettingsFileProvider) : name, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            Dictionary<string, string> stored = Read();
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                // Values never saved keep the property's default.
                if (stored.TryGetValue(property.Name, out string serialized))
                {
                    value.SerializedValue = serialized;
                }
                // Marked clean, so a value just loaded starts out unchanged.
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // Read takes the same lock again, which a Monitor allows on the same thread, so the
            // read, merge and write run as one step; properties not in the collection keep their
            // stored text.
            lock (_lockObject)
            {
                Dictionary<string, string> stored = Read();
                foreach (SettingsPropertyValue value in collection)
                {
                    // Only string serializations are kept; a value serialized in any other form is
                    // stored as null.
                    stored[value.Name] = value.SerializedValue as string;
                }
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
            }
        }

        private static Dictionary<string, string> Read()
        {
            lock (_lockObject)
            {
                if (!File.Exists(FilePath))
                    return new Dictionary<string, string>();
                // A missing file, or text that deserializes to null as an empty file does, gives
                // an empty dictionary.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, string>();
            }
        }
    }
}
