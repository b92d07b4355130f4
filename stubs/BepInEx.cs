// Stand-in for the BepInEx loader: a small working replacement for the parts the plugin uses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plugin's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public readonly ConfigFile Config;
        public readonly PluginLogger Logger;

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(),
                typeof(BepInPlugin));
            // The current folder stands for the game's folder.
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config",
                info.GUID + ".cfg")));
            Logger = new PluginLogger(info.Name);
        }
    }

    public sealed class PluginLogger
    {
        readonly string name;

        public PluginLogger(string name)
        {
            this.name = name;
        }

        public void LogInfo(object message)
        {
            Console.WriteLine("[Info: " + name + "] " + message);
        }

        public void LogWarning(object message)
        {
            Console.WriteLine("[Warning: " + name + "] " + message);
        }

        public void LogError(object message)
        {
            Console.WriteLine("[Error: " + name + "] " + message);
        }
    }

    public sealed class ThreadingHelper : ISynchronizeInvoke
    {
        static readonly ThreadingHelper queue = new ThreadingHelper();
        readonly ConcurrentQueue<Task<object>> calls = new ConcurrentQueue<Task<object>>();

        public static ISynchronizeInvoke SynchronizingObject
        {
            get { return queue; }
        }

        // Only the frame loop runs the queued calls, on the main thread.
        public static void RunQueued()
        {
            Task<object> call;
            while (queue.calls.TryDequeue(out call))
            {
                call.RunSynchronously();
            }
        }

        /// <summary>
        /// This is always true in this stub, unlike BepInEx, where it is false on the main thread.
        /// </summary>
        public bool InvokeRequired
        {
            get { return true; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var call = new Task<object>(() => method.DynamicInvoke(args));
            calls.Enqueue(call);
            return call;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return ((Task<object>)result).Result;
        }

        public object Invoke(Delegate method, object[] args)
        {
            return EndInvoke(BeginInvoke(method, args));
        }
    }
}

namespace BepInEx.Configuration
{
    // A plain text file: [Section], the description as ## lines, then Key = value.
    public sealed class ConfigFile
    {
        public readonly string ConfigFilePath;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
        }

        /// <summary>
        /// Bind never saves the file here, and a repeated section and key add a second entry.
        /// BepInEx saves after binding by default and returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription description)
        {
            var entry = new ConfigEntry<T> {
                Section = section, Key = key, Value = defaultValue, Description = description
            };
            entries.Add(entry);
            if (File.Exists(ConfigFilePath))
            {
                entry.Load(Read());
            }
            return entry;
        }

        // A missing or locked file throws here, as file access does.
        public void Reload()
        {
            var values = Read();
            foreach (var entry in entries)
            {
                entry.Load(values);
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var entry in entries)
            {
                lines.Add("[" + entry.Section + "]");
                lines.Add("## " + entry.Description.Description);
                lines.Add(entry.Key + " = " + entry.Text());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath))
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith("#") && equals > 0)
                {
                    values[section + "." + text.Substring(0, equals).Trim()] =
                        text.Substring(equals + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public ConfigDescription Description;

        internal abstract string Text();

        internal abstract void Load(Dictionary<string, string> values);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value;

        internal override string Text()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        // A value that does not parse leaves the entry as it was.
        internal override void Load(Dictionary<string, string> values)
        {
            string text;
            try
            {
                if (values.TryGetValue(Section + "." + Key, out text))
                {
                    Value = (T)Convert.ChangeType(text, typeof(T),
                        CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;

        /// <summary>
        /// The acceptable values are ignored in this stub, while BepInEx keeps them as the
        /// description's AcceptableValues.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues)
        {
            Description = description;
        }
    }

    // Values are not clamped: the plugin checks its own range.
    public sealed class AcceptableValueRange<T>
    {
        public AcceptableValueRange(T minimum, T maximum)
        {
        }
    }
}
