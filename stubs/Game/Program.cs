// The host stand-in: does the part of the game and its BepInEx loader, which can't be had here.
// It loads the plug-in as the loader does, spawns the items named on the command line, runs
// frames, prints what each item shows, unloads the plug-in and prints the items again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace Game
{
    public static class Program
    {
        const float Frame = 1f / 60f;

        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Any(a => !Items.Parse(a, out _, out _, out _)))
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/Game -- ITEM...");
                Console.Error.WriteLine(Items.Usage);
                return 2;
            }
            // The mod loads first, as the plug-in's soft dependency asks; then the plug-in class.
            Assembly.Load("HawChow.DropItemEverywhere");
            Type type = Assembly.Load("WuwaResourcePacks").GetTypes()
                .First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            BasePlugin plugin = (BasePlugin)Activator.CreateInstance(type);
            int art = 0;
            plugin.Log.LogEvent += (_, e) => art += e.Data.ToString().Contains(" art=") ? 1 : 0;
            plugin.Load();
            for (int frame = 0; frame < 600 && art < 4; frame++) HostLoop.RunFrame(Frame);

            List<GameObject> items = args.Select(Items.Spawn).ToList();
            for (int frame = 1; frame <= 60; frame++)
            {
                if (frame == 30)
                {
                    // The game turns its first-person rendering off on the held gear.
                    foreach (GameObject item in items.Where(i => i.name.StartsWith("hand_")))
                    {
                        Material stock = item.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial;
                        stock.SetFloat("_EnableFPSRendering", 0f);
                        stock.DisableKeyword("ENABLE_FPS_RENDERING");
                    }
                }
                HostLoop.RunFrame(Frame);
            }
            Print(items, true);
            plugin.Unload();
            Console.WriteLine("after Unload:");
            Print(items, false);
            return 0;
        }

        static void Print(List<GameObject> items, bool pose)
        {
            foreach (GameObject item in items)
            {
                Console.WriteLine(item.name);
                foreach (MeshRenderer renderer in item.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                    string materials = string.Join(", ", renderer.sharedMaterials.Select(m => m == null ? "none" : m.name + "(" + (m.mainTexture == null ? "no texture" : m.mainTexture.name) + ")"));
                    bool drawn = renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy;
                    Console.WriteLine($"  {Path(renderer.transform, item.transform)}: mesh={mesh?.name} size={mesh?.bounds.size} materials=[{materials}] drawn={drawn}");
                    Transform pivot = renderer.transform.parent;
                    if (pose && item.name.StartsWith("hand_") && pivot != item.transform)
                    {
                        Console.WriteLine($"    art at={pivot.localPosition} rotation={pivot.localRotation} scale={pivot.localScale}");
                    }
                }
            }
        }

        static string Path(Transform node, Transform root) => node == root || node.parent == null ? node.name : Path(node.parent, root) + "/" + node.name;
    }
}
