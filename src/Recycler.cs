using System;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.Recycler
{
    /// <summary>When a confirmation window is shown.</summary>
    public enum ConfirmMode
    {
        Never,
        Gear,
        Everything,
    }

    /// <summary>How the resources come back.</summary>
    public enum ReturnMode
    {
        Flat,

        /// <summary>Random luck each item - a Poor cut through Jackpot, with a Recycling skill to shift the odds.</summary>
        Luck,
    }

    /// <summary>
    /// Which action a station is set to perform.
    /// </summary>
    internal enum Mode
    {
        None,
        Recycle,
        Research,
    }

    /// <summary>
    /// Values double as indexes into LuckWeights; the order must match.
    /// </summary>
    internal enum Outcome
    {
        Crumbled,
        Poor,
        Normal,
        Good,
        Jackpot,
    }
}
