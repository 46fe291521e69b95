/*
 * Keeps settings as strings in an in-memory dictionary and persists them as an XML
 * configuration/appSettings/add file under the user's local application data folder. The
 * constructor builds the path, creates the folder and starts an unawaited asynchronous load, so
 * values may arrive after construction. Each setter stores its value and calls Save synchronously
 * whenever the stored text changed; list settings are kept as indented JSON text and parsed back
 * on read. Reads, sets, the load fill and the save write all lock the instance. Loading and saving
 * retry opening the file 250 ms apart and log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Threading.Tasks;
using System.Threading;
using Proxy.Mono.Utility.PrxLog;
using System.Diagnostics;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// Each instance owns one file path; the dictionary is the working copy and the file is
    /// rewritten whole on every save.
    /// </summary>
    public class PrxConfigMacOnDisk : IPrxConfigHandler
    {
        private string ExeConfigFilename
        {

            set
            {
                exeConfigFilename_ = value;
            }

        }
        private string LocalUserConfigFilePath { get; set; }
        /// <summary>
        /// Created on first use, wrapping the module logger together with this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
        private string exeConfigFilename_;
        private InstanceLogger instanceLogger;


        /// <summary>
        /// Extra open attempts after a first failure; with 5, a file is tried up to six times over
        /// about 1.25 seconds.
        /// </summary>
        int retries_ = 5;

        /// <summary>
        /// Keys allowed into the saved file; when empty, every key is saved. Keys outside the set
        /// stay readable in memory but never reach disk, so they are gone after the next load.
        /// </summary>
        private HashSet<string> saveFilters_ = new HashSet<string>();

        public PrxConfigMacOnDisk(string filename, string folder, string saveFilters = null, int retries = 5)
        {
            retries_ = retries;
            // Entries are split on commas without trimming, so "a, b" keeps a key named " b", and
            // "a,,b" adds an empty key.
            if (saveFilters != null && saveFilters.Length > 0)
            {
                foreach (var item in saveFilters.Split(','))
                {
                    saveFilters_.Add(item);
                }
            }

            ExeConfigFilename = Process.GetCurrentProcess().MainModule.FileName;
            // CreateDirectory makes any missing folder levels and does nothing when they already
            // exist.
            string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Directory.CreateDirectory(configPath);
            LocalUserConfigFilePath = Path.Combine(configPath, filename);
            // Load is async void and not awaited: if the first open succeeds it never awaits and
            // finishes before the constructor returns; otherwise its retries continue in the
            // background and the values arrive later.
            Load(retries_);
        }

        /// <summary>
        /// All settings by key; list settings live here as their JSON text, so both GetValue
        /// overloads and both SetValue overloads share the same entries.
        /// </summary>
        private Dictionary<string, string> stringValues = new Dictionary<string, string>();

        /// <summary>
        /// Leaves value null when the key is absent.
        /// </summary>
        public void GetValue(string key, out string value)
        {
            lock (this)
            {
                value = null;
                if (stringValues.ContainsKey(key))
                {
                    value = stringValues[key];
                }
            }
        }

        /// <summary>
        /// Parses the stored text as a JSON array of objects and turns each property value into a
        /// string through ToString, with JSON null giving a null string. Example:
        /// [{"a":"1"},{"b":"2"}] gives two dictionaries. Stored text that is not valid JSON, not an
        /// array, or holds a non-object element makes this throw while the lock is held.
        /// </summary>
        public void GetValue(string key, out List<Dictionary<string, string>> value)
        {
            lock (this)
            {
                value = null;
                if (stringValues.Keys.Contains(key))
                {
                    value = new List<Dictionary<string, string>>();
                    var arr = JsonNode.Parse(stringValues[key]) as JsonArray;
                    for (int i = 0; i < arr!.Count; i++)
                    {
                        var item = new Dictionary<string, string>();
                        foreach (var each in (arr[i] as JsonObject)!)
                        {
                            item.Add(each.Key, each.Value?.ToString());
                        }
                        value.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Saves only when the key is new or its text differs, so repeating a value costs no file
        /// write. Save runs inside this lock, so the caller waits for the write and any open
        /// retries.
        /// </summary>
        public void SetValue(string key, string value)
        {
            lock (this)
            {
                bool save_file = false;
                if (stringValues.ContainsKey(key))
                {
                    save_file = stringValues[key] != value;
                    stringValues[key] = value;
                }
                else
                {
                    stringValues.Add(key, value);
                    save_file = true;
                }
                if (save_file)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Each dictionary becomes a JSON object and the list becomes an indented JSON array. The
        /// change check compares this text, so the same entries in the same enumeration order skip
        /// the save, while the same entries in another order count as a change.
        /// </summary>
        public void SetValue(string key, List<Dictionary<string, string>> value)
        {
            lock (this)
            {
                bool save_file = false;
                var arr = new JsonArray();
                foreach (var item in value)
                {
                    var obj = new JsonObject();
                    foreach (var each in item.Keys)
                    {
                        obj[each] = item[each];
                    }
                    arr.Add(obj);
                }
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                var json_str = System.Text.Json.JsonSerializer.Serialize(arr, options);
                if (stringValues.Keys.Contains(key))
                {
                    var old_str = stringValues[key];

                    save_file = old_str != json_str;
                    stringValues[key] = json_str;
                }
                else
                {
                    stringValues.Add(key, json_str);
                    save_file = true;
                }
                if (save_file)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Opens the file with retries, then replaces every value with the key and value attributes
        /// of each add element anywhere in the document.
        /// </summary>
        async void Load(int retries)
        {
            FileStream fs = null;
            int retry_count = 0;
            try
            {
                fs = File.OpenRead(LocalUserConfigFilePath);
            }
            catch (Exception ex)
            {
                Log.WriteError("Load OpenRead config file: {0} Error: {1}.", LocalUserConfigFilePath, ex.Message);
            }
            // With retries 5 this waits and retries at most five times after the first attempt;
            // zero or a negative count means a single attempt.
            while (fs == null && retry_count++ < retries)
            {
                await Task.Delay(250);
                try
                {
                    fs = File.OpenRead(LocalUserConfigFilePath);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Load OpenRead retry({0}) config file: {1} Error: {2}.", retry_count, LocalUserConfigFilePath, ex.Message);
                }
            }
            if (fs == null)
            {
                Log.WriteError("Load failed to OpenRead config file: {0}", LocalUserConfigFilePath);
                return;
            }
            // Existing values are cleared only after the file opened, so a missing file keeps
            // anything set so far.
            // Filled under the lock, because this can run on a pool thread while others read,
            // set or save.
            lock (this)
            {
                stringValues.Clear();
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(fs);
                    XmlNodeList list = doc.GetElementsByTagName("add");
                    for (int i = 0; i < list.Count; i++)
                    {
                        // A missing key or value attribute or a duplicate key ends the load here;
                        // the dictionary has already been cleared, so only the entries added
                        // before the failure remain.
                        stringValues.Add(list[i].Attributes!["key"]!.InnerText, list[i].Attributes!["value"]!.InnerText);
                    }
                }
                catch (Exception ex)
                {
                    fs.Dispose();
                    Log.WriteError("Load Loading config file: {0} Error: {1}.", LocalUserConfigFilePath, ex.Message);
                    return;
                }
            }
            fs.Dispose();
        }

        /// <summary>
        /// Uses the retry count given to the constructor.
        /// </summary>
        public void Save()
        {
            Save(retries_);
        }
        /// <summary>
        /// FileMode.Create truncates any existing file as soon as it opens, and FileShare.None
        /// keeps other opens out while it writes. Retries sleep on the calling thread, so a caller
        /// holding the lock blocks other readers and setters for up to retries times 250 ms. If
        /// writing then fails, the file keeps only what was written before the error.
        /// </summary>
        public void Save(int retries)
        {
            Log.WriteInfo("Save starting OpenWrite config file: {0}", LocalUserConfigFilePath);
            FileStream fs = null;
            int retry_count = 0;
            try
            {
                fs = File.Open(LocalUserConfigFilePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None);
            }
            catch (Exception ex)
            {
                Log.WriteError("Save OpenWrite config file: {0} Error: {1}.", LocalUserConfigFilePath, ex.Message);
            }
            while (fs == null && retry_count++ < retries)
            {
                Thread.Sleep(250);
                try
                {
                    fs = File.Open(LocalUserConfigFilePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None);
                }

                catch (Exception ex)
                {
                    Log.WriteError("Save OpenWrite retry({0}) config file: {1} Error: {2}.", retry_count, LocalUserConfigFilePath, ex.Message);
                }
            }
            if (fs == null)
            {
                Log.WriteError("Save failed to OpenWrite config file: {0}", LocalUserConfigFilePath);
                return;
            }
            // The lock is taken after the open so the dictionary cannot change mid-write; calls
            // from SetValue already hold it, and C# locks are re-entrant.
            lock (this)
            {
                try
                {
                    var xw_config = new XmlWriterSettings();
                    xw_config.Encoding = System.Text.Encoding.UTF8;
                    xw_config.Indent = true;

                    // CloseOutput is left at its default of false, so disposing the writer leaves
                    // fs open for the explicit Dispose calls below.
                    using (var writer = XmlWriter.Create(fs, xw_config))
                    {
                        //Write the Xml document here
                        writer.WriteStartDocument();
                        // config
                        writer.WriteStartElement("configuration");
                        // Produces configuration, appSettings and add elements with key and value
                        // attributes, the shape Load reads back.
                        writer.WriteStartElement("appSettings");
                        // AddString
                        foreach (var k in stringValues.Keys)
                        {
                            // An empty filter set saves every key; otherwise only listed keys are
                            // written.
                            if (saveFilters_.Count <= 0 || saveFilters_.Contains(k))
                            {
                                writer.WriteStartElement("add");
                                writer.WriteAttributeString("key", k);
                                writer.WriteAttributeString("value", stringValues[k]);
                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    fs.Dispose();
                    Log.WriteError("Save writing config file: {0} Error: {1}.", LocalUserConfigFilePath, ex.Message);
                    return;
                }
                fs.Dispose();
                Log.WriteInfo("Save completed writing config file: {0}", LocalUserConfigFilePath);
            }
        }

    }
}
