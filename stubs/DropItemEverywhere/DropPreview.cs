// Stand-in for the third-party mod DropItemEverywhere (assembly HawChow.DropItemEverywhere), which
// can't be had here. It keeps only the mod's drop preview: a see-through tinted clone of a held
// item's meshes, given its look by ApplyGhostLook.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace HawChow.DropItemEverywhere
{
    public static class DropPreview
    {
        static readonly Color Tint = new Color(0.45f, 0.85f, 1f, 0.35f);

        // Clones the meshes under a held item into a new top-level object where the item stands,
        // then gives the clone the ghost look.
        public static GameObject Show(Transform item)
        {
            GameObject ghost = new GameObject(item.name + "_DropPreview");
            ghost.transform.position = item.position;
            ghost.transform.rotation = item.rotation;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null) continue;
                GameObject part = new GameObject(filter.name);
                part.transform.SetParent(ghost.transform, false);
                part.transform.localPosition = item.InverseTransformPoint(filter.transform.position);
                part.transform.localRotation = Quaternion.Inverse(item.rotation) * filter.transform.rotation;
                part.transform.localScale = filter.transform.localScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            ApplyGhostLook(ghost);
            return ghost;
        }

        // Each material slot becomes one tinted transparent material; the clone casts no shadow.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyGhostLook(GameObject ghost)
        {
            foreach (MeshRenderer renderer in ghost.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] tinted = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < tinted.Length; i++)
                {
                    tinted[i] = new Material(Shader.Find("Standard")) { name = "DropPreview/Ghost", color = Tint, renderQueue = 3000 };
                    tinted[i].SetFloat("_Mode", 3f);
                }
                renderer.sharedMaterials = tinted;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }
}
