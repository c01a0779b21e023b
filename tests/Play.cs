using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Example;
using Xunit;

// The plug-in keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoNia.Tests
{
    /// <summary>
    /// One game, as a user plays it: the host from example/ in a temporary folder. Each game
    /// starts as a newly started one: the plug-in's statics are put back as its type initializers
    /// left them, and the host clears the world and the patches when it is disposed.
    /// </summary>
    sealed class Play : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("quanonia").FullName;
        readonly Host _host;

        /// <summary>Files to write first, such as a cfg, as (path under BepInEx/config, text).</summary>
        public Play(params (string Path, string Text)[] files)
        {
            foreach (var (path, text) in files) Write(path, text);
            Fresh.Start();
            Host host = null;
            Started = Capture(() => host = new Host(Folder));
            _host = host;
        }

        public string Started { get; }

        public string Config(string path) => Path.Combine(Folder, "BepInEx", "config", path);

        public void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Config(path)));
            File.WriteAllText(Config(path), text);
        }

        /// <summary>Runs the commands, and returns what the host and the plug-ins printed.</summary>
        public string Run(params string[] commands) => Capture(() => { foreach (var c in commands) _host.Run(c); });

        static string Capture(Action act)
        {
            var old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { act(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }

        public void Dispose()
        {
            _host.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>The plug-in's statics as they stand after its type initializers: plain fields by
        /// value, arrays by their contents, and the collections that start empty.</summary>
        static class Fresh
        {
            static readonly List<Action> Resets = new List<Action>();

            static Fresh()
            {
                foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
                    {
                        object value = f.GetValue(null);
                        if (value is Array array)
                        {
                            var first = (Array)array.Clone();
                            Resets.Add(() => Array.Copy(first, array, first.Length));
                        }
                        else if (!f.IsInitOnly) Resets.Add(() => f.SetValue(null, value));
                        else if (value != null && (int?)value.GetType().GetProperty("Count")?.GetValue(value) == 0)
                            Resets.Add(() => value.GetType().GetMethod("Clear").Invoke(value, null));
                    }
                }
            }

            public static void Start() { foreach (var reset in Resets) reset(); }
        }
    }
}
