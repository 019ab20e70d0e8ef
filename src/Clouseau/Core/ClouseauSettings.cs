using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;

namespace MusicBeePlugin.Clouseau.Core
{
    /// <summary>
    /// The plug-in's settings, kept as settings.json in the data folder.
    /// </summary>
    public class ClouseauSettings
    {
        private const string FileName = "settings.json";

        /// <summary>
        /// Report and export options.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ExportSettings Export { get; set; } = new ExportSettings();

        /// <summary>
        /// Reads settings.json from the data folder; defaults when the file is absent.
        /// </summary>
        public static ClouseauSettings Load(string dataFolder)
        {
            var path = Path.Combine(dataFolder, FileName);
            if (!File.Exists(path))
                return new ClouseauSettings();
            return JsonConvert.DeserializeObject<ClouseauSettings>(File.ReadAllText(path)) ?? new ClouseauSettings();
        }

        /// <summary>
        /// Writes settings.json into the data folder, creating the folder if needed.
        /// </summary>
        public void Save(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(Path.Combine(dataFolder, FileName), JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    /// <summary>
    /// Options for reports and exports.
    /// </summary>
    public class ExportSettings
    {
        /// <summary>
        /// Gzip reports when the caller does not say.
        /// </summary>
        public bool CompressionEnabled { get; set; }
    }
}
