using System;
using System.IO;
using System.Linq;
using WheresMyLoot.Example;
using WheresMyLoot.Unity;
using Xunit;

// The tests share static state: the stand-ins' singletons, Paths and the keyboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WheresMyLoot.Tests
{
    /// <summary>Starts Plugin as the example does, in a folder of its own, and captures the log.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("wml").FullName;
        protected readonly StringWriter Log = new StringWriter();
        private readonly TextWriter stdout = Console.Out;
        protected Host Host;

        protected static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        protected string ConfigDir => Path.Combine(Folder, "BepInEx", "config");
        protected string CfgPath => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
        protected string SlotPath(int slot) => Path.Combine(ConfigDir, Plugin.SaveFolder, $"slot_{slot}.json");
        internal GoalsModel Model => Host.Plugin.Model;

        protected void Start(params string[] alsoLoaded)
        {
            Console.SetOut(Log);
            Host = new Host(Folder, Path.Combine(PluginDir, "game.json"), alsoLoaded);
        }

        /// <summary>Runs the actions in order and returns what they showed.</summary>
        protected string Do(params string[] actions) => string.Concat(actions.Select(Host.Do));

        /// <summary>Starts, opens the inventory and the window, and adds each "query" goal with Enter.</summary>
        protected void OpenWith(params string[] queries)
        {
            if (Host == null) Start();
            Do("inventory open", "key F9");
            foreach (string q in queries) Do("type " + q, "key Enter");
        }

        protected static string Shown => Host.Show();

        protected void EditCfg(string key, string value) =>
            File.WriteAllLines(CfgPath, File.ReadAllLines(CfgPath).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));

        public void Dispose()
        {
            Host?.Dispose();
            Console.SetOut(stdout);
        }
    }
}
