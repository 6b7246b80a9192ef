/*
 * Holds the loaded art for each kind, the one-shot log keys, per-key counters and the list of
 * swapped-in visuals, and is the owner that the per-frame driver works through. Load binds the
 * settings, installs the preview hook on a Harmony instance named by the plugin id, then adds the
 * driver. The driver fills the art slots through Publish, and its scan reads them through Art.
 * Unload takes these pieces apart in roughly reverse order.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace WuwaResourcePacks
{
    // the loader's entry: binds the settings, installs the drop preview hook and starts the
    // per-frame driver; Unload puts every stock item back and frees the art.
    [BepInPlugin(Guid, "WuwaResourcePacks", "1.0.0")]
    [BepInDependency(GhostCompat.ModId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BasePlugin
    {
        internal const string Guid = "WuwaResourcePacks";

        internal static Plugin Instance { get; private set; }

        internal PackRotation Rotation { get; private set; }

        /// <summary>
        /// Indexed by the PackKind value, so its length must match the four kinds; a null slot
        /// means that kind keeps its stock look.
        /// </summary>
        readonly PackArt[] art = new PackArt[4];
        readonly HashSet<string> once = new HashSet<string>();
        /// <summary>
        /// Per-key call counter for FitSeen: the first call for a key returns 0, the second returns
        /// 1, and so on.
        /// </summary>
        readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        readonly List<PackVisual> tracked = new List<PackVisual>();
        Harmony hooks;
        PackDriver driver;

        public override void Load()
        {
            Instance = this;
            // The injected component types must be registered with IL2CPP before
            // AddComponent<PackDriver> can create one.
            ClassInjector.RegisterTypeInIl2Cpp<PackVisual>();
            ClassInjector.RegisterTypeInIl2Cpp<PackDriver>();
            Rotation = new PackRotation(Config);
            hooks = new Harmony(Guid);
            GhostCompat.Install(hooks, this);
            // Owner is set after the component exists; the driver's Update does nothing while
            // Owner is still null.
            driver = AddComponent<PackDriver>();
            driver.Owner = this;
        }

        public override bool Unload()
        {
            // Stopping the driver disposes an unfinished load, whose finally frees its work.
            if (driver != null)
            {
                driver.Stop();
                UnityEngine.Object.Destroy(driver);
            }
            // Loops over a copy, so a visual leaving the list during Restore or Destroy doesn't
            // break the enumeration.
            foreach (PackVisual visual in tracked.ToArray())
            {
                visual.Restore();
                UnityEngine.Object.Destroy(visual);
            }
            GhostCompat.Reset();
            hooks?.UnpatchAll(hooks.Id);
            for (int i = 0; i < art.Length; i++)
            {
                // Nulling each slot after Dispose makes Art report the kind as not loaded.
                art[i]?.Dispose();
                art[i] = null;
            }
            FpGear.Reset();
            PackPose.Reset();
            PackSurface.Clear();
            once.Clear();
            seen.Clear();
            // Clears the static only if no newer instance has replaced this one.
            if (Instance == this)
            {
                Instance = null;
            }
            return true;
        }

        internal PackArt Art(PackKind kind) => art[(int)kind];

        internal void Publish(PackKind kind, PackArt loaded) => art[(int)kind] = loaded;

        internal void Once(string key, string message, bool warn = false)
        {
            if (!once.Add(key))
            {
                return;
            }
            if (warn)
            {
                Log.LogWarning(message);
            }
            else
            {
                Log.LogInfo(message);
            }
        }

        internal int FitSeen(string key)
        {
            seen.TryGetValue(key, out int count);
            seen[key] = count + 1;
            return count;
        }

        /// <summary>
        /// A visual that is already in the list is not added a second time, so Restore runs once
        /// for it on Unload.
        /// </summary>
        internal void Track(PackVisual visual)
        {
            if (!tracked.Contains(visual))
            {
                tracked.Add(visual);
            }
        }

        internal void Forget(PackVisual visual) => tracked.Remove(visual);
    }
}
