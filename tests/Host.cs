using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WuwaResourcePacks.Tests
{
    // Starts the plug-in as the loader does and runs the host's frames until its art has loaded.
    internal sealed class Host : IDisposable
    {
        internal readonly Plugin Plugin = new Plugin();
        internal readonly List<string> Log = new List<string>();

        internal Host()
        {
            HostLoop.Clear();
            Plugin.Log.LogEvent += (_, e) => Log.Add(e.Data.ToString());
            Plugin.Load();
            for (int i = 0; i < 100 && Log.Count(l => l.Contains(" art=")) < 4; i++) Frames(1);
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) HostLoop.RunFrame(1f / 60f);
        }

        // Spawns an item as the game builds it and runs one frame over it.
        internal static GameObject Item(string item)
        {
            GameObject root = Game.Items.Spawn(item);
            Frames(1);
            return root;
        }

        internal static MeshRenderer Stock(GameObject root) => root.transform.GetChild(0).GetComponent<MeshRenderer>();

        internal static MeshRenderer Art(GameObject root) => root.transform.GetChild(0).Find("WuwaPack.Item/WuwaPack.Mesh")?.GetComponent<MeshRenderer>();

        // A package read through to its end without the plug-in's driver.
        internal static PackArt Load(PackKind kind)
        {
            PackArt art = null;
            using IEnumerator<string> steps = PackArt.Prepare(kind, loaded => art = loaded);
            while (steps.MoveNext()) { }
            return art;
        }

        // The game's stock box mesh, 0.3 x 0.2 x 0.12 about the origin.
        internal static Mesh StockMesh(string name) => Stock(Game.Items.Spawn("ground:" + name)).GetComponent<MeshFilter>().sharedMesh;

        internal bool Logged(string part) => Log.Any(l => l.Contains(part));

        public void Dispose()
        {
            if (Plugin.Instance == Plugin) Plugin.Unload();
            HostLoop.Clear();
        }
    }
}
