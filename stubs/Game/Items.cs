// Part of the host stand-in (the game, which can't be had here): builds the stock carry items as
// the game holds them, each from PLACE:MESH[:WxHxD]. The tests build their items through it too.
using System;
using System.Globalization;
using HawChow.DropItemEverywhere;
using UnityEngine;

namespace Game
{
    public static class Items
    {
        public const string Usage = "ITEM is PLACE:MESH[:WxHxD], PLACE one of hand, held, ground, preview (e.g. hand:g_ammopack:0.3x0.2x0.12)";

        static Shader shader;

        // The game's own first-person capable shader.
        public static Shader GameShader => shader ??= Shader.Find("Game/Gear") ?? Shader.Create("Game/Gear", "_MainTex", "_Color", "_SupportsFPSRendering", "_EnableFPSRendering");

        // Splits PLACE:MESH[:WxHxD]; false for a malformed ITEM or an unknown PLACE.
        public static bool Parse(string item, out string place, out string mesh, out Vector3 size)
        {
            string[] parts = item.Split(':');
            place = parts[0];
            mesh = parts.Length > 1 ? parts[1] : "";
            size = new Vector3(0.3f, 0.2f, 0.12f);
            if (parts.Length < 2 || parts.Length > 3 || mesh.Length == 0 || Array.IndexOf(new[] { "hand", "held", "ground", "preview" }, place) < 0) return false;
            if (parts.Length == 2) return true;
            string[] d = parts[2].Split('x');
            return d.Length == 3 && float.TryParse(d[0], NumberStyles.Float, CultureInfo.InvariantCulture, out size.x)
                && float.TryParse(d[1], NumberStyles.Float, CultureInfo.InvariantCulture, out size.y)
                && float.TryParse(d[2], NumberStyles.Float, CultureInfo.InvariantCulture, out size.z)
                && size.x > 0f && size.y > 0f && size.z > 0f;
        }

        // Returns the item's root (for a preview, the mod's clone), or null for a malformed ITEM.
        public static GameObject Spawn(string item)
        {
            if (!Parse(item, out string place, out string mesh, out Vector3 size)) return null;
            switch (place)
            {
                case "hand":
                    GameObject root = Item("hand_" + mesh, mesh, size, new GameObject("Camera").transform);
                    Material stock = root.transform.Find(mesh).GetComponent<MeshRenderer>().sharedMaterial;
                    stock.SetFloat("_EnableFPSRendering", 1f);
                    stock.EnableKeyword("ENABLE_FPS_RENDERING");
                    // The palms hold the item's two sides from below.
                    Transform grip = new GameObject(root.name + "_GripAlign").transform;
                    grip.SetParent(root.transform, false);
                    Place("LeftHand", grip, new Vector3(-size.x / 2f, -size.y / 2f, 0f));
                    Place("RightHand", grip, new Vector3(size.x / 2f, -size.y / 2f, 0f));
                    return root;
                case "held":
                    return Item("held_" + mesh, mesh, size, Character());
                case "ground":
                    return Item("ground_" + mesh, mesh, size, null);
                case "preview":
                    return Preview(Item("held_" + mesh, mesh, size, Character()));
                default:
                    return null;
            }
        }

        static GameObject Preview(GameObject held) => DropPreview.Show(held.transform);

        static Transform Character()
        {
            Transform body = new GameObject("Character").transform;
            return Place("Hand_R", body, new Vector3(0.25f, 1.1f, 0.2f));
        }

        static Transform Place(string name, Transform parent, Vector3 at)
        {
            Transform node = new GameObject(name).transform;
            node.SetParent(parent, false);
            node.localPosition = at;
            return node;
        }

        // An item root holding its stock mesh object, a box of the given size named as the mesh.
        static GameObject Item(string name, string mesh, Vector3 size, Transform parent)
        {
            GameObject root = new GameObject(name);
            if (parent != null) root.transform.SetParent(parent, false);
            GameObject stock = new GameObject(mesh);
            stock.transform.SetParent(root.transform, false);
            stock.AddComponent<MeshFilter>().sharedMesh = Box(mesh, size);
            Material material = new Material(GameShader) { name = mesh + "_mat" };
            material.mainTexture = new Texture2D(2, 2) { name = mesh + "_albedo" };
            stock.AddComponent<MeshRenderer>().sharedMaterial = material;
            return root;
        }

        static Mesh Box(string name, Vector3 size)
        {
            Vector3 h = size / 2f;
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            // Two triangles a face, wound so that each face normal points out of the box.
            int[] triangles = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };
            Mesh box = new Mesh { name = name, vertices = corners };
            box.SetTriangles(triangles, 0);
            return box;
        }
    }
}
