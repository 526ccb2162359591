using System;
using System.IO;
using System.Linq;
using BepInEx;
using CysaLia.Recycler;
using HarmonyLib;
using RecyclerHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaLia.Recycler.Tests
{
    /// <summary>The host program with the plug-in loaded from a settings file of the test's own.</summary>
    internal sealed class Session : IDisposable
    {
        private readonly TextWriter console = Console.Out;

        public Session(string cfg = null)
        {
            // One process loads the plug-in once per test: the last load's patches go first.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "recycler-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), cfg);
            Console.SetOut(Log);
            Host = new GameHost();
            // A new settings file in the same process: the sets parsed from the last one are stale.
            Settings.Version++;
            ItemDrop.s_instances.Clear();
        }

        public GameHost Host { get; }
        public StringWriter Log { get; } = new StringWriter();
        public Player Player => Host.Player;

        public string Run(params string[] lines) => string.Concat(lines.Select(Host.Run));

        public string Show() => Host.Run("show");

        /// <summary>Picks the first row whose label starts with the name.</summary>
        public string Pick(string name)
        {
            Transform[] rows = Host.Rows();
            return Run("pick " + (1 + Array.FindIndex(rows, r => r.Find("name").GetComponent<TMPro.TMP_Text>().text.StartsWith(name))));
        }

        public int Count(string prefab) =>
            Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public ItemDrop.ItemData Item(string prefab) =>
            Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);

        public void Dispose()
        {
            Run("shift off", "close", "popup off");
            Console.SetOut(console);
        }
    }
}
