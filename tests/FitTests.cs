/*
 * Checks the numbers behind each reskin. It covers the fit that scales and places art bounds
 * inside stock bounds, and the first-person seat on the palms. It also covers the pose key with
 * its baked table and bounded memo, and the nearest-point surface search with its mesh cache. The
 * constructor clears the host loop, the surface cache and the pose memo, so cache sizes and hit
 * and solve counters start at zero in each test. The fixed stock and art boxes let the expected
 * values be traced by hand.
 */
using System;
using UnityEngine;
using Xunit;

namespace WuwaResourcePacks.Tests
{
    // The fit, pose cache and surface rules that every reskin rests on.
    public class FitTests : IDisposable
    {
        /// <summary>
        /// Stock half-extents are 0.15, 0.1 and 0.06. Against ArtBox the per-axis ratios are 0.75,
        /// 0.667 and 0.6, so z is the tightest axis.
        /// </summary>
        static readonly Bounds Stock = new Bounds(Vector3.zero, new Vector3(0.3f, 0.2f, 0.12f));
        static readonly Bounds ArtBox = new Bounds(Vector3.zero, new Vector3(0.4f, 0.3f, 0.2f));

        public FitTests()
        {
            HostLoop.Clear();
            PackSurface.Clear();
            PackPose.Reset();
        }

        public void Dispose() => HostLoop.Clear();

        /// <summary>
        /// Only the up direction, the grip and the growth vary here; facing stays forward.
        /// </summary>
        static PackFit Measure(Vector3 up, Vector3? grip, float growth) => PackFit.Measure(Stock, ArtBox, up, Vector3.forward, grip, growth);

        [Fact]
        public void Measure_FitsWithinTheStockCapsGrowthAndMovesTheCentre()
        {
            // Overflow is the fullest axis past the stock: none ungrown, capped at PickupGrowth.
            Assert.Equal(0f, Measure(Vector3.up, null, 1f).Overflow);
            // At growth 1 the fullest axis stays inside the stock, so there is no overflow. At
            // growth 3 the overflow is held at PickupGrowth minus 1.
            Assert.Equal(PackFit.PickupGrowth - 1f, Measure(Vector3.up, null, 3f).Overflow, 4);

            // Without a grip the centre moves against up by the slack; with one, toward it within it.
            float down = Measure(Vector3.up, null, 1f).Center.y;
            Assert.True(down < 0f);
            // Flipping up mirrors the offset exactly, so placement follows the given up direction
            // rather than a fixed axis.
            Assert.Equal(-down, Measure(Vector3.down, null, 1f).Center.y, 5);
            PackFit toward = Measure(Vector3.up, new Vector3(0.001f, 5f, 0f), 1f);
            // The grip's x of 0.001 is inside the x slack and is kept. Its y of 5 is clamped to
            // the same distance the ungripped fit moved down, mirrored upward.
            Assert.Equal(new Vector3(0.001f, -down, 0f), toward.Center);
            // At growth 3 the test expects no room left on y, so even a far grip leaves the centre
            // at 0.
            Assert.Equal(0f, Measure(Vector3.up, new Vector3(0f, 5f, 0f), 3f).Center.y);

            Assert.Throws<InvalidOperationException>(() => PackFit.Measure(new Bounds(Vector3.zero, Vector3.zero), ArtBox, Vector3.up, Vector3.forward, null, 1f));
        }

        /// <summary>
        /// Seats the Ammo art, with the g_ammopack stock mesh or without it when stock is false,
        /// under an identity transform and a 0.405 target.
        /// </summary>
        static PackFit Seat(Vector3? left, Vector3? right, bool stock = true, Vector3? grip = null) => PackFit.MeasureFirstPerson(
            Stock, ArtBox, Vector3.up, Vector3.forward, left, right, Host.Load(PackKind.Ammo).Mesh,
            stock ? Host.StockMesh("g_ammopack") : null, Matrix4x4.identity, 0.405f, Vector3.one, grip);

        [Fact]
        public void MeasureFirstPerson_SeatsOnTheLowerPalmWithinTheStocksContactBudget()
        {
            // Without meshes the art's lowest point sits on the lower palm.
            PackFit onLeft = PackFit.MeasureFirstPerson(Stock, ArtBox, Vector3.up, Vector3.forward, new Vector3(-0.15f, -0.1f, 0f), new Vector3(0.15f, -0.05f, 0f), null, null, default, 0.405f);
            // The left palm at -0.1 is below the right at -0.05, so hand 0 is chosen. The centre
            // sits half the 0.405 target, 0.2025, above that palm.
            Assert.Equal(0, onLeft.Hand);
            Assert.Equal(-0.1f + 0.2025f, onLeft.Center.y, 4);
            Assert.Equal(1, PackFit.MeasureFirstPerson(Stock, ArtBox, Vector3.up, Vector3.forward, new Vector3(-0.15f, -0.05f, 0f), new Vector3(0.15f, -0.1f, 0f), null, null, default, 0.405f).Hand);

            // Palms 15 cm off the stock are within its own palm distance plus the margin.
            PackFit wide = Seat(new Vector3(-0.3f, -0.11f, 0f), new Vector3(0.3f, -0.11f, 0f));
            // The stock's x half-extent is 0.15, so palms at x = ±0.3 are 0.15 from its side.
            Assert.Equal(0.15f, wide.StockNear, 2);
            Assert.Equal(0, wide.Adjust);
            // Without a stock mesh there is no contact distance to compare the palms with, and
            // some adjust bit is set.
            Assert.NotEqual(0, Seat(new Vector3(-0.3f, -0.11f, 0f), new Vector3(0.3f, -0.11f, 0f), false).Adjust);
        }

        [Fact]
        public void MeasureFirstPerson_SetsTheAdjustBitsAndClampsTheReach()
        {
            // No palms, or palms 3 cm apart in height, give bit 1; a 10 cm gap gives bit 2
            // instead.
            Assert.Equal(1, Seat(null, null).Adjust);
            Assert.Equal(1, Seat(new Vector3(-0.1f, -0.11f, 0f), new Vector3(0.1f, -0.08f, 0f)).Adjust);
            Assert.Equal(2, Seat(new Vector3(-0.1f, -0.11f, 0f), new Vector3(0.1f, -0.01f, 0f)).Adjust);
            // The camera budget from the grip point is met by a correction move.
            PackFit moved = Seat(new Vector3(-0.15f, -0.11f, 0f), new Vector3(0.15f, -0.11f, 0f), true, new Vector3(0f, 0f, -0.35f));
            // Bit 4 marks the correction move, after which the camera distance is within
            // CameraBudget.
            Assert.Equal(4, moved.Adjust);
            Assert.True(moved.Camera <= PackFit.CameraBudget);

            PackFit reach = Seat(new Vector3(0f, -1f, 0f), null);
            // A single palm 1 m below is out of reach, so the centre is clamped to 0.45 from the
            // origin. Shift records an upward correction of more than 0.1.
            Assert.Equal(0.45f, reach.Center.magnitude, 4);
            Assert.True(reach.Shift.y > 0.1f);

            // A zero-size art box and a zero target both throw.
            Assert.Throws<InvalidOperationException>(() => PackFit.MeasureFirstPerson(Stock, new Bounds(Vector3.zero, Vector3.zero), Vector3.up, Vector3.forward, null, null, null, null, default, 0.405f));
            Assert.Throws<InvalidOperationException>(() => PackFit.MeasureFirstPerson(Stock, ArtBox, Vector3.up, Vector3.forward, null, null, null, null, default, 0f));
        }

        /// <summary>
        /// One baseline of pose inputs; each change below alters a single field of a fresh copy.
        /// </summary>
        static PackPose.Inputs Inputs() => new PackPose.Inputs
        {
            StockName = "g_ammopack", StockVertices = 8, Stock = Stock, ArtVertices = 24, Art = ArtBox,
            Host = Vector3.one, Up = Vector3.up, Facing = Vector3.back, Left = Vector3.left, Right = Vector3.right,
            Grip = Vector3.zero, Target = 0.405f,
        };

        [Fact]
        public void PoseKey_ChangesWithEveryInput()
        {
            PackPose.Inputs a = Inputs();
            ulong key = PackPose.Key(in a, out _);
            // Twelve changes, one per field, including nulling the name and the optional palms and
            // grip, so a null must key differently from a value.
            Func<PackPose.Inputs, PackPose.Inputs>[] changes =
            {
                i => { i.StockName = null; return i; }, i => { i.StockVertices++; return i; },
                i => { i.Stock.center = Vector3.one; return i; }, i => { i.ArtVertices++; return i; },
                i => { i.Art.size = Vector3.one; return i; }, i => { i.Host = Vector3.up; return i; },
                i => { i.Up = Vector3.right; return i; }, i => { i.Facing = Vector3.forward; return i; },
                i => { i.Left = null; return i; }, i => { i.Right = Vector3.zero; return i; },
                i => { i.Grip = null; return i; }, i => { i.Target = 0.39f; return i; },
            };
            foreach (var change in changes)
            {
                PackPose.Inputs b = change(Inputs());
                Assert.NotEqual(key, PackPose.Key(in b, out _));
            }
        }

        [Fact]
        public void Pose_TakesTheBakedTableThenTheMemoUntilItsLimit()
        {
            // A lookup must match both the key and the second value: the same key with 1 misses.
            // Path stays 0 here.
            Assert.True(PackPose.TryBaked(1387129546749211872UL, 2411665536u, out PackFit baked));
            Assert.Equal(0.4049999f, baked.Scale);
            Assert.False(PackPose.TryBaked(1387129546749211872UL, 1u, out _));
            Assert.Equal(0, PackPose.Path);

            PackPose.Remember(7UL, 9u, baked);
            Assert.True(PackPose.TryMemo(7UL, 9u, out PackFit memo));
            Assert.Equal(baked.Center, memo.Center);
            // The memo also matches on both values: 7 with 9 hits, 7 with 8 misses.
            Assert.False(PackPose.TryMemo(7UL, 8u, out _));
            // Key 7 plus forty more would make 41, but the memo stops at 32. The last key, 139, is
            // not among those stored, so a full memo makes no room for new keys.
            for (ulong k = 100; k < 140; k++) PackPose.Remember(k, 1u, baked);
            Assert.Equal(32, PackPose.Memoised);
            Assert.False(PackPose.TryMemo(139UL, 1u, out _));
            // Only hits are counted: one baked and one memo. Each Remember counts a solve, so key
            // 7 plus forty gives 41.
            Assert.Equal((1, 1, 41), (PackPose.BakedHits, PackPose.MemoHits, PackPose.Solves));

            // Reset empties the memo and zeroes all four counters.
            PackPose.Reset();
            Assert.False(PackPose.TryMemo(7UL, 9u, out _));
            Assert.Equal((0, 0, 0, 0), (PackPose.Memoised, PackPose.BakedHits, PackPose.MemoHits, PackPose.Solves));
        }

        // One triangle in the z = 0 plane, wound toward +z.
        static readonly PackSurface.Entry Triangle = new PackSurface.Entry
        {
            Points = new[] { Vector3.zero, Vector3.right, Vector3.up },
            Triangles = new[] { 0, 1, 2 },
        };

        /// <summary>
        /// Also checks that the reported distance equals the gap between the query and the returned
        /// point.
        /// </summary>
        static Vector3 Nearest(PackSurface.Entry entry, Vector3 point)
        {
            Assert.True(PackSurface.Nearest(entry, point, out Vector3 on, out _, out float distance));
            Assert.Equal((point - on).magnitude, distance, 5);
            return on;
        }

        [Fact]
        public void Nearest_FindsFaceEdgeAndVertexRegionsAndSkipsDegenerateTriangles()
        {
            // The first query lies above the face and drops straight onto it. The next four lie
            // beside an edge and project onto it; (1,1,0), for example, lands on the long edge's
            // midpoint. The last three lie past a corner and snap to that vertex.
            Assert.Equal(new Vector3(0.25f, 0.25f, 0f), Nearest(Triangle, new Vector3(0.25f, 0.25f, 1f)));
            Assert.Equal(new Vector3(0.5f, 0f, 0f), Nearest(Triangle, new Vector3(0.5f, -1f, 0f)));
            Assert.Equal(new Vector3(0f, 0.5f, 0f), Nearest(Triangle, new Vector3(-1f, 0.5f, 0f)));
            Assert.Equal(new Vector3(0.5f, 0.5f, 0f), Nearest(Triangle, new Vector3(1f, 1f, 0f)));
            Assert.Equal(Vector3.zero, Nearest(Triangle, new Vector3(-1f, -1f, 0f)));
            Assert.Equal(Vector3.right, Nearest(Triangle, new Vector3(2f, -1f, 0f)));
            Assert.Equal(Vector3.up, Nearest(Triangle, new Vector3(-1f, 2f, 0f)));

            // The normal follows the winding, not the query's side. Queried from -z, order 0,1,2
            // still gives +z, and order 0,2,1 gives -z.
            PackSurface.Nearest(Triangle, Vector3.back, out _, out Vector3 normal, out _);
            Assert.Equal(Vector3.forward, normal);
            PackSurface.Entry flipped = new PackSurface.Entry { Points = Triangle.Points, Triangles = new[] { 0, 2, 1 } };
            PackSurface.Nearest(flipped, Vector3.back, out _, out normal, out _);
            Assert.Equal(Vector3.back, normal);

            // Triangle 3,4,3 repeats an index, so it has no area.
            PackSurface.Entry degenerate = new PackSurface.Entry
            {
                Points = new[] { Vector3.zero, Vector3.right, Vector3.up, new Vector3(0f, 0f, 5f), new Vector3(1f, 0f, 5f) },
                Triangles = new[] { 3, 4, 3, 0, 1, 2 },
            };
            // The degenerate segment at z = 5 is 1 from the query, yet the answer is on the real
            // triangle, 6 away, so the degenerate one was skipped.
            Assert.Equal(new Vector3(0.5f, 0f, 0f), Nearest(degenerate, new Vector3(0.5f, 0f, 6f)));
            // With only the degenerate triangle there is no candidate, and Nearest returns false.
            Assert.False(PackSurface.Nearest(new PackSurface.Entry { Points = degenerate.Points, Triangles = new[] { 3, 4, 3 } }, Vector3.zero, out _, out _, out _));
        }

        [Fact]
        public void Surface_RefusesUnreadableOrOversizedMeshesAndBoundsItsCache()
        {
            Mesh sealedMesh = Host.StockMesh("sealed");
            // UploadMeshData(true) drops the CPU copy, which makes the mesh unreadable.
            sealedMesh.UploadMeshData(true);
            Assert.Null(PackSurface.Raw(sealedMesh, out string why));
            Assert.Equal("mesh is not readable", why);
            // The huge mesh has 262145 vertices; From refuses it with its own reason.
            Mesh huge = new Mesh { vertices = new Vector3[262145] };
            huge.SetTriangles(new[] { 0, 1, 2 }, 0);
            Assert.Null(PackSurface.From(huge, Matrix4x4.identity, out why));
            Assert.Equal("mesh is not the authored art", why);
            Assert.Null(PackSurface.Raw(new Mesh { vertices = new Vector3[3] }, out why));
            Assert.Equal("mesh has no triangles", why);

            Mesh first = Host.StockMesh("first");
            // The same mesh read twice gives one cached entry.
            Assert.Same(PackSurface.Raw(first, out _), PackSurface.Raw(first, out _));
            // These eight meshes make nine in all; the cache holds eight and counts one overflow.
            for (int i = 0; i < 8; i++) PackSurface.Raw(Host.StockMesh("m" + i), out _);
            Assert.Equal(8, PackSurface.Cached);
            Assert.Equal(1, PackSurface.Overflows);
            PackSurface.Clear();
            // Clear also zeroes the read and build counters.
            Assert.Equal(0, PackSurface.Cached + PackSurface.Reads + PackSurface.Builds);

            // The same art turned about another centre is built again, not taken from the cache.
            Assert.NotEqual(PackSurface.Oriented(first, Quaternion.identity, 1f, Vector3.zero, out _).Points[0],
                PackSurface.Oriented(first, Quaternion.identity, 1f, Vector3.one, out _).Points[0]);
        }
    }
}
