using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace WuwaResourcePacks
{
    // Runs every frame: one step of art loading, the kinds one after another, then a scan that
    // hands each stock item whose art is loaded to PackVisual.
    public sealed class PackDriver : MonoBehaviour
    {
        internal Plugin Owner;
        private int loading;
        private IEnumerator<string> loader;

        public PackDriver(IntPtr pointer) : base(pointer) { }

        private void Update()
        {
            if (Owner == null) return;
            Step();
            Scan();
        }

        [HideFromIl2Cpp]
        private void Step()
        {
            if (loading >= 4) return;
            PackKind kind = (PackKind)loading;
            try
            {
                loader ??= PackArt.Prepare(kind, art =>
                {
                    Owner.Publish(kind, art);
                    Owner.Once("art/" + kind, "PACK_SKIN kind=" + kind + " art=loaded vertices=" + art.Mesh.vertexCount
                        + " submeshes=" + art.Mesh.subMeshCount + " size=" + art.Mesh.bounds.size);
                });
                if (loader.MoveNext()) return;
            }
            catch (Exception e)
            {
                // The kind stays stock; Prepare's finally has already freed what it built.
                Owner.Once("art/" + kind, "PACK_SKIN kind=" + kind + " art=failed, kept stock: " + e.Message, true);
            }
            Stop();
            loading++;
        }

        // Disposing an unfinished load runs Prepare's finally, which destroys what it built.
        [HideFromIl2Cpp]
        internal void Stop()
        {
            loader?.Dispose();
            loader = null;
        }

        [HideFromIl2Cpp]
        private void Scan()
        {
            foreach (MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                for (PackKind kind = PackKind.Ammo; kind <= PackKind.Disinfection; kind++)
                {
                    if (Owner.Art(kind) == null || !PackVisual.Matches(kind, mesh.name)) continue;
                    Transform parent = filter.transform.parent;
                    Transform root = parent != null ? parent : filter.transform;
                    // A stock name that is not a pickup name is the first-person one.
                    ItemMode mode = !GhostCompat.PickupKind(mesh.name, out _) ? ItemMode.FirstPerson
                                  : root.parent == null ? ItemMode.World : ItemMode.ThirdPerson;
                    try
                    {
                        PackVisual.Apply(Owner, root, kind, mode);
                    }
                    catch (Exception e)
                    {
                        Owner.Once("apply/" + kind + "/" + mode + "/" + mesh.name, "PACK_SKIN kind=" + kind + " mode=" + mode
                            + " node=" + filter.name + " failed, kept stock: " + e.Message, true);
                    }
                }
            }
        }
    }
}
