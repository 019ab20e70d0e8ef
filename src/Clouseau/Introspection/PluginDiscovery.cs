using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Discovers MusicBee plugins by scanning the plugins directory.
    /// </summary>
    public class PluginDiscovery
    {
        private readonly string _pluginsPath;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Create a new PluginDiscovery instance
        /// </summary>
        /// <param name="pluginsPath">Path to MusicBee's Plugins folder</param>
        public PluginDiscovery(string pluginsPath)
        {
            // An empty string is accepted here; only null is rejected.
            _pluginsPath = pluginsPath ?? throw new ArgumentNullException(nameof(pluginsPath));
        }

        /// <summary>
        /// Create a discovery instance from MusicBee application path
        /// </summary>
        public static PluginDiscovery FromMusicBeePath(string musicBeeAppPath)
        {
            if (string.IsNullOrEmpty(musicBeeAppPath))
            {
                // Empty input is also rejected, with ArgumentNullException rather than
                // ArgumentException.
                throw new ArgumentNullException(nameof(musicBeeAppPath));
            }

            // Plugins folder is typically at C:\Program Files (x86)\MusicBee\Plugins
            // or wherever musicbee.exe is located, plus /Plugins
            string pluginsPath = Path.Combine(musicBeeAppPath, "Plugins");
            return new PluginDiscovery(pluginsPath);
        }

        /// <summary>
        /// Get the plugins directory path
        /// </summary>
        public string PluginsPath => _pluginsPath;

        /// <summary>
        /// Discover all plugins in the Plugins folder.
        /// </summary>
        /// <returns>List of discovered plugin information</returns>
        public List<DiscoveredPlugin> DiscoverPlugins()
        {
            var plugins = new List<DiscoveredPlugin>();

            // A missing folder yields an empty list rather than an exception.
            if (!Directory.Exists(_pluginsPath))
            {
                Logger.Warn($"Plugins directory does not exist: {_pluginsPath}");
                return plugins;
            }

            Logger.Info($"Scanning for plugins in: {_pluginsPath}");

            // Subfolders are not scanned, so DLLs in nested folders are never listed.
            var dllFiles = Directory.GetFiles(_pluginsPath, "*.dll", SearchOption.TopDirectoryOnly);

            foreach (var dllPath in dllFiles)
            {
                // Every DLL gets an entry, valid or not, so callers can show why a file was
                // rejected.
                var plugin = InspectAssembly(dllPath);
                plugins.Add(plugin);

                if (plugin.IsValidPlugin)
                {
                    Logger.Debug($"Found valid plugin: {plugin.PluginName ?? plugin.FileName}");
                }
                else
                {
                    Logger.Trace($"Skipped non-plugin: {plugin.FileName} - {plugin.LoadError}");
                }
            }

            Logger.Info($"Discovered {plugins.Count(p => p.IsValidPlugin)} valid plugins out of {plugins.Count} DLLs");

            return plugins;
        }

        /// <summary>
        /// Inspect an assembly to determine if it's a MusicBee plugin.
        /// Uses reflection to look for the Initialise method returning PluginInfo.
        /// </summary>
        public DiscoveredPlugin InspectAssembly(string dllPath)
        {
            // Starts as invalid; IsValidPlugin is only set true once a plugin type is found.
            var result = new DiscoveredPlugin
            {
                FilePath = dllPath,
                FileName = Path.GetFileName(dllPath),
                IsValidPlugin = false
            };

            try
            {
                // Get file info
                var fileInfo = new FileInfo(dllPath);
                result.FileSizeBytes = fileInfo.Length;
                result.LastModified = fileInfo.LastWriteTime;

                // Load the assembly
                Assembly assembly;
                try
                {
                    // LoadFrom loads the assembly into the current domain, and it cannot be
                    // unloaded afterwards; files that are already loaded resolve to the loaded
                    // copy.
                    assembly = Assembly.LoadFrom(dllPath);
                }
                catch (BadImageFormatException)
                {
                    // Native DLLs land here and are reported rather than treated as errors.
                    result.LoadError = "Not a .NET assembly";
                    return result;
                }
                catch (System.IO.FileLoadException ex)
                {
                    result.LoadError = "File load error: " + ex.Message;
                    return result;
                }

                // Get assembly name
                var assemblyName = assembly.GetName();
                result.AssemblyName = assemblyName.Name;
                result.Version = assemblyName.Version?.ToString() ?? "Unknown";

                // Try to get file version info
                try
                {
                    var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath);
                    // Falls back to the assembly version when the file carries no version resource
                    // or it cannot be read.
                    result.FileVersion = versionInfo.FileVersion ?? result.Version;
                }
                catch
                {
                    result.FileVersion = result.Version;
                }

                // Find types that might be plugins
                var pluginType = FindPluginType(assembly);

                if (pluginType == null)
                {
                    result.LoadError = "No MusicBee plugin class found";
                    return result;
                }

                result.PluginTypeName = pluginType.FullName;
                // Set before metadata extraction, so a plugin stays valid even if reading its
                // attributes fails.
                result.IsValidPlugin = true;

                // Extract plugin info from attributes and fields
                ExtractPluginInfo(pluginType, result);
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Only the first three loader messages are kept so one broken assembly cannot
                // flood the error text.
                result.LoadError = $"Type load error: {string.Join("; ", ex.LoaderExceptions.Take(3).Select(e => e?.Message ?? "Unknown"))}";
            }
            catch (Exception ex)
            {
                result.LoadError = $"Inspection error: {ex.Message}";
                Logger.Error(ex, $"Error inspecting assembly: {dllPath}");
            }

            return result;
        }

        /// <summary>
        /// Find a type that matches MusicBee plugin characteristics
        /// </summary>
        private Type FindPluginType(Assembly assembly)
        {
            try
            {
                // Only public types are searched; a plugin class that is not public is never
                // found.
                foreach (var type in assembly.GetExportedTypes())
                {
                    // MusicBee plugins must have an Initialise method that returns PluginInfo
                    var initMethod = type.GetMethod("Initialise",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new[] { typeof(IntPtr) },
                        null);

                    if (initMethod != null)
                    {
                        var returnType = initMethod.ReturnType;

                        // Check if it returns PluginInfo (could be nested type or from MusicBeePlugin namespace)
                        if (returnType.Name == "PluginInfo" ||
                            returnType.Name == "MusicBeePlugin+PluginInfo")
                        {
                            return type;
                        }

                        // Also accept if return type has the expected fields
                        if (returnType.IsClass && returnType.GetField("Name") != null)
                        {
                            return type;
                        }
                    }

                    // Alternative: check for nested PluginInfo type
                    var nestedPluginInfo = type.GetNestedType("PluginInfo");
                    // Requires initMethod as well, so this branch only adds cases where Initialise
                    // exists but its return type matched neither test above.
                    if (nestedPluginInfo != null && initMethod != null)
                    {
                        return type;
                    }
                }
            }
            catch (ReflectionTypeLoadException)
            {
                // A plugin type found before the failure was already returned; the loader errors
                // go on to the caller, which reports them.
                throw;
            }

            return null;
        }

        /// <summary>
        /// Extract plugin information from the plugin type
        /// </summary>
        private void ExtractPluginInfo(Type pluginType, DiscoveredPlugin plugin)
        {
            try
            {
                // Look for fields with plugin info (static fields are accessed without executing Initialise)
                var staticFields = pluginType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                // Check for PluginInfo struct/class fields
                var infoFields = staticFields.Where(f => f.FieldType.Name.Contains("PluginInfo")).ToList();

                // Alternative: look at nested PluginInfo type
                var nestedTypes = pluginType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
                var pluginInfoType = nestedTypes.FirstOrDefault(t => t.Name == "PluginInfo");

                if (pluginInfoType != null)
                {
                    ExtractFromPluginInfoType(pluginInfoType, plugin);
                }

                // Try to get type's assembly attributes for metadata
                ExtractFromAssemblyAttributes(pluginType.Assembly, plugin);

                // Nothing here assigns PluginType before this check, so every valid plugin ends up
                // as "General".
                if (string.IsNullOrEmpty(plugin.PluginType))
                {
                    plugin.PluginType = "General";
                }
            }
            catch (Exception ex)
            {
                Logger.Trace($"Could not extract plugin info from {pluginType.FullName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Extract info from a PluginInfo-like type
        /// </summary>
        private void ExtractFromPluginInfoType(Type pluginInfoType, DiscoveredPlugin plugin)
        {
            try
            {
                // Common PluginInfo fields
                var nameField = pluginInfoType.GetField("Name");
                var descField = pluginInfoType.GetField("Description");
                var authorField = pluginInfoType.GetField("Author");
                var typeField = pluginInfoType.GetField("Type");
                var versionMajorField = pluginInfoType.GetField("VersionMajor");
                var versionMinorField = pluginInfoType.GetField("VersionMinor");
                var revisionField = pluginInfoType.GetField("Revision");

                // These are instance fields - we can't easily get their values without an instance
                // But we can note they exist
            }
            catch
            {
                // Ignore extraction errors
            }
        }

        /// <summary>
        /// Extract info from assembly-level attributes
        /// </summary>
        private void ExtractFromAssemblyAttributes(Assembly assembly, DiscoveredPlugin plugin)
        {
            try
            {
                // AssemblyTitle
                var titleAttr = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
                if (titleAttr != null && !string.IsNullOrEmpty(titleAttr.Title))
                {
                    plugin.PluginName = titleAttr.Title;
                }
                else
                {
                    // Without a title the assembly name is used, so PluginName is always set once
                    // this runs without error.
                    plugin.PluginName = plugin.AssemblyName;
                }

                // AssemblyDescription
                var descAttr = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
                if (descAttr != null && !string.IsNullOrEmpty(descAttr.Description))
                {
                    plugin.PluginDescription = descAttr.Description;
                }

                // AssemblyCompany
                var companyAttr = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
                if (companyAttr != null && !string.IsNullOrEmpty(companyAttr.Company))
                {
                    plugin.PluginAuthor = companyAttr.Company;
                }

                // AssemblyFileVersion parsing
                var fileVersionAttr = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (fileVersionAttr != null && !string.IsNullOrEmpty(fileVersionAttr.Version))
                {
                    var parts = fileVersionAttr.Version.Split('.');
                    if (parts.Length >= 1 && short.TryParse(parts[0], out short major))
                        plugin.VersionMajor = major;
                    if (parts.Length >= 2 && short.TryParse(parts[1], out short minor))
                        plugin.VersionMinor = minor;
                    if (parts.Length >= 3 && short.TryParse(parts[2], out short rev))
                        plugin.Revision = rev;
                }
            }
            catch (Exception ex)
            {
                Logger.Trace($"Could not extract assembly attributes: {ex.Message}");
            }
        }

        /// <summary>
        /// Discover plugins and return only valid ones
        /// </summary>
        public List<DiscoveredPlugin> DiscoverValidPlugins()
        {
            // Runs a full scan each call; results are not cached.
            return DiscoverPlugins().Where(p => p.IsValidPlugin).ToList();
        }

        /// <summary>
        /// Get a summary string of discovered plugins
        /// </summary>
        public string GetDiscoverySummary()
        {
            // Rescans the folder, so each summary reflects the folder's current contents.
            var plugins = DiscoverPlugins();
            var valid = plugins.Where(p => p.IsValidPlugin).ToList();
            var invalid = plugins.Where(p => !p.IsValidPlugin).ToList();

            var summary = new System.Text.StringBuilder();
            summary.AppendLine("=== MusicBee Plugin Discovery ===");
            summary.AppendLine($"Plugins Path: {_pluginsPath}");
            summary.AppendLine($"Total DLLs: {plugins.Count}");
            summary.AppendLine($"Valid Plugins: {valid.Count}");
            summary.AppendLine($"Non-Plugins: {invalid.Count}");
            summary.AppendLine();

            if (valid.Any())
            {
                summary.AppendLine("--- Valid Plugins ---");
                // Ordered by display name with the file name as fallback, matching what
                // ToDisplayString shows.
                foreach (var plugin in valid.OrderBy(p => p.PluginName ?? p.FileName))
                {
                    summary.AppendLine(plugin.ToDisplayString());
                    summary.AppendLine();
                }
            }

            if (invalid.Any())
            {
                summary.AppendLine("--- Non-Plugin DLLs ---");
                foreach (var plugin in invalid.OrderBy(p => p.FileName))
                {
                    summary.AppendLine($"  {plugin.FileName}: {plugin.LoadError}");
                }
            }

            return summary.ToString();
        }
    }

    /// <summary>
    /// Information about a discovered plugin DLL
    /// </summary>
    public class DiscoveredPlugin
    {
        /// <summary>
        /// Full path to the DLL file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Just the filename
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Assembly name (could differ from DLL filename)
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Version string from assembly
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Version from file properties
        /// </summary>
        public string FileVersion { get; set; }

        /// <summary>
        /// When the file was last modified
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// File size in bytes
        /// </summary>
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// True if this is a valid MusicBee plugin
        /// </summary>
        public bool IsValidPlugin { get; set; }

        /// <summary>
        /// Fully qualified name of the plugin type
        /// </summary>
        public string PluginTypeName { get; set; }

        /// <summary>
        /// Error message if loading failed
        /// </summary>
        public string LoadError { get; set; }

        /// <summary>
        /// Name of the plugin (from attributes or type name)
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// Plugin description
        /// </summary>
        public string PluginDescription { get; set; }

        /// <summary>
        /// Plugin author
        /// </summary>
        public string PluginAuthor { get; set; }

        /// <summary>
        /// Plugin type
        /// </summary>
        public string PluginType { get; set; }

        /// <summary>
        /// Major version number
        /// </summary>
        public short VersionMajor { get; set; }

        /// <summary>
        /// Minor version number
        /// </summary>
        public short VersionMinor { get; set; }

        /// <summary>
        /// Revision number
        /// </summary>
        public short Revision { get; set; }

        public override string ToString()
        {
            if (IsValidPlugin)
            {
                // Version prints as 0.0.0 when no file version attribute was parsed.
                return $"{PluginName ?? FileName} v{VersionMajor}.{VersionMinor}.{Revision} ({PluginType})";
            }
            return $"{FileName} [Invalid: {LoadError ?? "Unknown error"}]";
        }

        public string ToDisplayString()
        {
            if (!IsValidPlugin)
            {
                return $"[INVALID] {FileName}\n  Error: {LoadError ?? "Not a valid MusicBee plugin"}";
            }

            var display = $"{PluginName ?? FileName}";
            if (!string.IsNullOrEmpty(PluginAuthor))
            {
                display += $" by {PluginAuthor}";
            }
            display += $"\n  Version: {VersionMajor}.{VersionMinor}.{Revision}";
            display += $"\n  Type: {PluginType}";
            display += $"\n  File: {FileName} ({FormatFileSize(FileSizeBytes)})";
            // Fixed format so listings sort and compare the same regardless of culture.
            display += $"\n  Modified: {LastModified:yyyy-MM-dd HH:mm:ss}";

            if (!string.IsNullOrEmpty(PluginDescription))
            {
                display += $"\n  Description: {PluginDescription}";
            }

            return display;
        }

        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int order = 0;
            // Divides by 1024 until below 1024 or the largest unit is reached. For 1536 bytes: 1.5
            // KB; sizes past GB stay in GB, such as 2048 GB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }
    }
}
