using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;

namespace WuwaResourcePacks.Tests
{
    // One test a job, each through Plugin.Load() and the host's frames.
    public class JobTests
    {
        [Fact]
        public void Load_RegistersBindsHooksAndStartsTheDriver()
        {
            using Host host = new Host();
            Assert.Same(host.Plugin, Plugin.Instance);
            Assert.NotNull(new GameObject("probe").AddComponent<PackVisual>());
            Assert.Single(Object.FindObjectsOfType<PackDriver>());
            Assert.False(host.Plugin.Rotation.Spins(PackKind.Tool));
            Assert.True(host.Logged("PACK_GHOST "));
        }
    }
}
