/*
 * Holds the engine settings in memory, with the code that reads and rewrites the settings file.
 * Load makes one pass over the lines: keys before the first [module] line become global Settings,
 * keys after one fill the newest module, and the values the engine needs are then taken from
 * Settings. InsertOrReplaceParams edits the file text for one module, leaving every other line as
 * it was, and updates that module's loaded params to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace prineTia.Framework
{
    /// <summary>One module of the settings: a translator and the connector to its device.</summary>
    public class xModule
    {
        public Guid module_uid;
        public string module_name;
        public string description;
        public string translator_type;
        public xParamDictionary translator_params = new xParamDictionary();
        public string connector_type;
        public xParamDictionary connector_params = new xParamDictionary();
    }

    /// <summary>
    /// The self-referencing type parameter gives each derived class its own static Instance of its
    /// own type.
    /// </summary>
    public abstract class ConfigDbBase<T> where T : ConfigDbBase<T>
    {
        /// <summary>The settings the engine was started with.</summary>
        public static T Instance { get; set; }
    }

    /// <summary>
    /// The engine's settings, loaded from one text file: "key = value" lines, '#' comments, and a
    /// "[module]" line before each module's keys (uid, name, description, translator, connector,
    /// "param.X" for the translator's params and "connector.X" for the connector's).
    /// </summary>
    public class ConfigDb : ConfigDbBase<ConfigDb>
    {
        public string SettingsFile;
        public Guid EngineUid;
        public Guid QuaritoDataServerUid;
        public string DatabaseDir;
        public string DataServerHost;
        public int DataServerPort;
        public xParamDictionary Settings = new xParamDictionary();
        public List<xModule> Modules = new List<xModule>();

        /// <summary>
        /// Writes a module's translator params into the settings file: each "param.X" line is
        /// replaced, or added at the end of the module's section.
        /// </summary>
        public void InsertOrReplaceParams(xParamDictionary params_, string moduleName_)
        {
            // Locking the instance keeps two writes of the file from interleaving.
            lock (this)
            {
                // First throws if no loaded module has this name.
                var module = Modules.First(m => m.module_name == moduleName_);
                var lines = File.ReadAllLines(SettingsFile).ToList();
                // start becomes the module's name line and end the next [module] line, or the
                // file's end.
                int start = -1, end = lines.Count;
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Equals("[module]", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first [module] line after the name was found closes the section.
                        if (start >= 0) { end = i; break; }
                        continue;
                    }
                    // Example: "name = Lab1" matches moduleName_ Lab1, while "names = Lab1" fails
                    // the key check on the next line. If no line matches, start stays -1 and
                    // FindIndex below throws.
                    if (line.StartsWith("name") && line.Contains("=") && line.Substring(line.IndexOf('=') + 1).Trim() == moduleName_
                        && line.Substring(0, line.IndexOf('=')).Trim().Equals("name", StringComparison.OrdinalIgnoreCase))
                        start = i;
                }
                foreach (var kv in params_.ToList())
                {
                    module.translator_params[kv.Key] = kv.Value;
                    // The search stays within the module's section and compares keys without
                    // regard to case.
                    int at = lines.FindIndex(start, end - start, l => l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim().Equals("param." + kv.Key, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0)
                        lines[at] = $"param.{kv.Key} = {kv.Value}";
                    else
                        lines.Insert(end++, $"param.{kv.Key} = {kv.Value}");
                }
                // The whole file is written back; lines not replaced keep their text, comments
                // included.
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        public static ConfigDb Load(string path_)
        {
            var db = new ConfigDb { SettingsFile = Path.GetFullPath(path_) };
            xModule module = null;
            foreach (var raw in File.ReadAllLines(path_))
            {
                var line = raw.Trim();
                // Only a '#' at the start of a line marks a comment, so a '#' after a value is
                // part of the value.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.Equals("[module]", StringComparison.OrdinalIgnoreCase))
                {
                    module = new xModule();
                    db.Modules.Add(module);
                    continue;
                }
                // Split at the first '=', so a value may itself contain '='.
                int eq = line.IndexOf('=');
                if (eq < 0)
                    throw new FormatException("Settings line without '=': " + line);
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (module == null)
                    db.Settings[key] = value;
                else if (key.StartsWith("param.", StringComparison.OrdinalIgnoreCase))
                    module.translator_params[key.Substring(6)] = value;
                else if (key.StartsWith("connector.", StringComparison.OrdinalIgnoreCase))
                    module.connector_params[key.Substring(10)] = value;
                else
                    switch (key.ToLowerInvariant())
                    {
                        case "uid": module.module_uid = Guid.Parse(value); break;
                        case "name": module.module_name = value; break;
                        case "description": module.description = value; break;
                        case "translator": module.translator_type = value; break;
                        case "connector": module.connector_type = value; break;
                        // One unknown module key makes the whole load fail.
                        default: throw new FormatException("Unknown module key: " + key);
                    }
            }
            db.EngineUid = db.Settings.ParamGuid("EngineUid");
            db.QuaritoDataServerUid = db.Settings.ParamGuid("QuaritoDataServerUid");
            // Resolved against the settings file's directory, defaulting to "db" beside it.
            db.DatabaseDir = Path.Combine(Path.GetDirectoryName(db.SettingsFile), db.Settings.ParamString("DatabaseDir", "db"));
            db.DataServerHost = db.Settings.ParamString("DataServerHost", "127.0.0.1");
            db.DataServerPort = db.Settings.ParamInt("DataServerPort", "7100");
            // The directory is created at load, so it exists before any module writes to it.
            Directory.CreateDirectory(db.DatabaseDir);
            return db;
        }
    }
}
