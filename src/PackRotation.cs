using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace WuwaResourcePacks
{
    // one setting per kind in the section Rotation: whether the held first-person art spins.
    internal sealed class PackRotation
    {
        readonly Dictionary<PackKind, ConfigEntry<bool>> spins = new Dictionary<PackKind, ConfigEntry<bool>>();

        internal PackRotation(ConfigFile config)
        {
            foreach (PackKind kind in Enum.GetValues(typeof(PackKind)))
            {
                spins[kind] = config.Bind("Rotation", kind.ToString(), false, $"Spin the held first-person {kind} pack about its up axis");
            }
        }

        internal bool Spins(PackKind kind) => spins[kind].Value;
    }
}
