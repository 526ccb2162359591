/*
 * BepInEx entry point. Awake stores the logger first, because RegisterSkill's error path and later
 * log lines use it. It then binds the settings, registers the Recycling skill through Jotunn, and
 * applies every Harmony patch in this assembly. A failed skill registration is caught and logged,
 * so patching still runs.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaLia.Recycler
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cysalia.recycler";
        public const string PluginName = "GarlaLor";
        public const string PluginVersion = "1.1.1";

        internal static ManualLogSource Log;
        /// <summary>
        /// Stays at its default value if AddSkill throws in RegisterSkill.
        /// </summary>
        internal static Skills.SkillType RecyclingSkill;

        private void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);

            RegisterSkill();

            // Uses the plugin GUID as the Harmony id and patches every Harmony-annotated class in
            // this assembly.
            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo($"{PluginName} {PluginVersion} ready (returns: {Settings.Mode.Value}).");
        }

        private static void RegisterSkill()
        {
            try
            {
                RecyclingSkill = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = "cysalia.recycler.recycling",
                    Name = "Recycling",
                    Description = "Improves your luck when recycling with luck rolls: fewer items crumble and more jackpots.",
                    Icon = LoadSprite("skill-icon.png"),
                    IncreaseStep = 1f
                });
            }
            catch (System.Exception e)
            {
                Log.LogError("Could not register the Recycling skill; luck rolls will ignore it. " + e);
            }
        }

        /// <summary>
        /// Looks up an embedded resource by its exact manifest name and returns null when it is
        /// absent, which leaves the skill without an icon.
        /// </summary>
        private static Sprite LoadSprite(string resource)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                return null;
            }

            var memory = new System.IO.MemoryStream();
            stream.CopyTo(memory);
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, memory.ToArray());
            // Uses the whole texture with a centred pivot.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
