// Stand-in for Jotunn, the modding library: its plug-in id, the skill registration the plug-in calls
// (handed on to the game stand-in's skill list) and its network attributes (no server here).
using System;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Configs;

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        /// <summary>Registers the skill with the game; its type is a stable hash of the identifier,
        /// never None.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            if (string.IsNullOrEmpty(config.Identifier)) throw new ArgumentException("A skill needs an identifier.");
            uint hash = 2166136261;
            foreach (char c in config.Identifier) hash = (hash ^ c) * 16777619;
            var type = (Skills.SkillType)(int)(hash & 0x7fffffff);
            if (type == Skills.SkillType.None) type = (Skills.SkillType)1000;
            Skills.Register(new Skills.SkillDef
            {
                m_skill = type,
                m_name = config.Name,
                m_description = config.Description,
                m_icon = config.Icon,
                m_increseStep = config.IncreaseStep,
            });
            return type;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    public enum AdminOnlyStrictness { IfOnServer, Always }

    /// <summary>Client and server version check; an attribute only, as there is no server here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    /// <summary>Server sync of admin-only settings; an attribute only, as there is no server here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) => Strictness = strictness;

        public AdminOnlyStrictness Strictness { get; }
    }
}
