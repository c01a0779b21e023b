using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

// The plug-in keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoNia.Tests
{
    /// <summary>
    /// One game, as a user plays it: the host from example/ in a temporary folder. The host and the
    /// plug-in are loaded afresh each time, as when the game starts anew; the stand-ins and Harmony
    /// are shared, and the host clears them when it is disposed.
    /// </summary>
    sealed class Play : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("quanonia").FullName;
        dynamic _host;

        /// <summary>Files to write first, such as a cfg, as (path under BepInEx/config, text).</summary>
        public Play(params (string Path, string Text)[] files)
        {
            foreach (var (path, text) in files) Write(path, text);
            var type = new Fresh().LoadFromAssemblyName(new AssemblyName("example")).GetType("Example.Host");
            Started = Capture(() => _host = Activator.CreateInstance(type, Folder));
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

        sealed class Fresh : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) => name.Name is "example" or "QuanoNia"
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                : null;
        }
    }
}
