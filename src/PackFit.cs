/*
 * Computes where, how turned and how large a replacement model sits in place of a stock item.
 * Measure handles the case without palms: it chooses an orientation from the stock bounds, tries
 * small turns about the long axis to get the largest uniform scale, adds capped growth, then
 * nudges the center toward a grip point or along up. MeasureFirstPerson scales the art to a target
 * size and seats it on each palm through Seat and Probe. It ranks those placements with Meets and
 * Score, tries short correction moves when the winner misses the contact or camera budget, and
 * finally limits drift from the stock center.
 */
using System;
using UnityEngine;

namespace WuwaResourcePacks
{
    internal readonly struct PackFit
    {
        /// <summary>
        /// One fit result. Report sets every measurement to -1, Hand to -1 and Adjust to 0, so a
        /// negative value means the measurement was not taken.
        /// </summary>
        internal readonly Vector3 Center; internal readonly Quaternion Rotation;
        internal readonly float Scale; internal readonly float Overflow;
        /// <summary>
        /// Distances here are host-scaled: node-space offsets multiplied per axis by the host
        /// scale. MeasureFirstPerson stores the chosen palm distance in GripSurface, Support and
        /// Near alike, and the stock mesh's palm distance in StockNear.
        /// </summary>
        internal readonly float GripSurface; internal readonly float Support; internal readonly float Other; internal readonly float Near; internal readonly float StockNear;
        internal readonly float Rest; internal readonly float Authored;
        /// <summary>
        /// Hand is 0 for the left palm and 1 for the right. Adjust is a bit set: 1 when there is no
        /// palm or the winner sits on the higher palm, 2 when it was placed under its palm rather
        /// than toward the palm midpoint, 4 when a correction step moved it. Shift is the offset
        /// added by the Reach clamp, and zero otherwise.
        /// </summary>
        internal readonly float Camera; internal readonly int Hand; internal readonly int Adjust; internal readonly Vector3 Shift;
        const float Reach = 0.45f; // 45 cm
        /// <summary>
        /// Measure caps growth so that no axis fills more than PickupGrowth times the stock extent.
        /// </summary>
        internal const float PickupGrowth = 1.225f, WorldGrowth = 1.08f, AxisCeiling = PickupGrowth;
		internal const float MaxAuthored = 0.05f; // 5 cm
        /// <summary>
        /// The contact budget is at least ContactFloor, or the stock's own palm distance plus
        /// ContactMargin when that is known. A palm more than NoPenetration inside the art fails
        /// Meets.
        /// </summary>
        internal const float ContactFloor = 0.03f, ContactMargin = 0.01f, NoPenetration = 0.01f;
        /// <summary>
        /// Caps a correction move. Orient also uses it as the squared-length threshold for a usable
        /// forward direction.
        /// </summary>
        internal const float CorrectionReach = 0.10f;
        /// <summary>
        /// Largest host-scaled distance from the grip point that a feasible fit may have. The limit
        /// is ignored when no grip point is given.
        /// </summary>
        internal const float CameraBudget = 0.295f;
        /// <summary>
        /// Tried shortest first; the first step with any feasible candidate ends the search.
        /// </summary>
        static readonly float[] CorrectionSteps = { 0.03f, 0.06f, 0.09f };

        internal PackFit(Vector3 center, Quaternion rotation, float scale, float overflow,
                float gripSurface, float support, float other, float near, float stockNear,
                float rest, float authored, float camera, int hand, int adjust,
                Vector3 shift) {
            Center = center; Rotation = rotation; Scale = scale; Overflow = overflow;
            GripSurface = gripSurface; Support = support; Other = other; Near = near; StockNear = stockNear;
            Rest = rest; Authored = authored;
            Camera = camera; Hand = hand; Adjust = adjust; Shift = shift;
        }

        /// <summary>
        /// Builds a result that carries only placement, scale, overflow and grip surface. The other
        /// measurements are -1, Hand is -1, Adjust is 0 and Shift is zero.
        /// </summary>
        static PackFit Report(Vector3 center, Quaternion rotation,
                float scale, float overflow, float gripSurface) {
            return new PackFit(center, rotation, scale, overflow,
                gripSurface, -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1, 0, Vector3.zero);
        }

        /// <summary>
        /// Scales the art so its largest host-scaled side equals target, then seats it against the
        /// palms. A default host means unscaled (see HostScale). Throws InvalidOperationException
        /// when the art has no size, target is not positive, or the scale is not finite.
        /// </summary>
        internal static PackFit MeasureFirstPerson(Bounds stock, Bounds art, Vector3 up,
                Vector3 facing, Vector3? left, Vector3? right,
                Mesh artMesh, Mesh stockMesh, Matrix4x4 stockToNode,
                float target, Vector3 host = default, Vector3? gripPoint = null) {
            var rotation = Orient(stock, up, facing);
            var raw = Sweep(art.extents, rotation);
            host = HostScale(host);
            var scaled = new Vector3(raw.x * host.x, raw.y * host.y, raw.z * host.z);
            var footprint = 2f * Mathf.Max(scaled.x, Mathf.Max(scaled.y, scaled.z));
            // The negated tests also reject NaN.
            if (!(footprint > 1e-4f) || !(target > 0f)) throw new InvalidOperationException("Invalid art bounds");
            // Example: target 0.405 with a largest host-scaled half extent of 0.5 gives footprint
            // 1.0 and scale 0.405.
            var scale = target / footprint;
            if (!float.IsFinite(scale)) throw new InvalidOperationException("Invalid art scale");
            // extents stay in node space; the host scale is applied only when measuring.
            var extents = raw * scale;

            var u = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            // su converts a node-space distance along u into host-scaled units. Example: u = up
            // and host (1, 2, 1) give su = 2.
            var su = ScaleAlong(u, host);
            string geometryReason;
            var artG = artMesh != null ? PackSurface.Oriented(artMesh, rotation, scale, art.center,
                out geometryReason) : null;
            var stockG = stockMesh != null ? PackSurface.From(stockMesh, stockToNode, out geometryReason) : null;
            // artLow is the art's lowest offset along u from its center. It comes from the mesh
            // surface when there is one, otherwise from the scaled box's support in direction -u,
            // which is negative.
            var artLow = artG != null ? PackSurface.Low(artG, u) :
                -(extents.x * Mathf.Abs(u.x) + extents.y * Mathf.Abs(u.y) +
                    extents.z * Mathf.Abs(u.z));
            bool hasHost = left.HasValue || right.HasValue;
            // refCenter is the palm midpoint, the single palm, or the stock center when no palm is
            // given.
            var refCenter = left.HasValue && right.HasValue ? (left.Value + right.Value) * 0.5f :
                left.HasValue ? left.Value : right.HasValue ? right.Value : stock.center;
            float gripSurface = -1f;
            // gripSurface is the smaller stock-to-palm distance. It stays -1 without a stock mesh
            // or palms. A failed lookup also gives a negative value, so in that case too the
            // budget stays at ContactFloor.
            if (stockG != null && hasHost) {
                gripSurface = float.PositiveInfinity;
                if (left.HasValue) gripSurface = Mathf.Min(gripSurface, Dist(stockG, left.Value) * su);
                if (right.HasValue) gripSurface = Mathf.Min(gripSurface, Dist(stockG, right.Value) * su);
                if (!float.IsFinite(gripSurface)) gripSurface = -1f;
            }
            float budget = ContactFloor;
            // Example: gripSurface 0.026 gives budget max(0.03, 0.036) = 0.036.
            if (gripSurface >= 0f) budget = Mathf.Max(ContactFloor, gripSurface + ContactMargin);

            // perp is the stock center with its component along u removed; Seat adds the height
            // along u back. Sideways moves are capped at the length of the scaled extents.
            var perp = Perp(stock.center, u);
            var half = PerpHalf(extents, u);
            Vector3? first = null, second = null;
            // Palms are ordered by height along u, so the lower palm is tried first as support.
            // With one palm, that palm is the only support.
            if (left.HasValue && right.HasValue) {
                if (Vector3.Dot(left.Value, u) <= Vector3.Dot(right.Value, u)) { first = left; second = right; }
                else { first = right; second = left; }
            } else first = left.HasValue ? left : right;

            Cand best = default(Cand);
            // Each support palm gets two placements: mode 0 aims the sideways position at
            // refCenter, mode 1 at the support palm itself.
            for (int pass = 0; pass < 2; pass++) {
                var support = pass == 0 ? first : second;
                if (!support.HasValue) continue;
                for (int mode = 0; mode < 2; mode++) {
                    var desired = mode == 1 ? Perp(support.Value, u) : Perp(refCenter, u);
                    var shift = desired - perp;
                    if (shift.magnitude > half) shift = shift.normalized * half;
                    var c = Seat(perp + shift, u, artLow, support.Value, stockG, su, artG,
                        left, right);
                    c.Mode = mode;
                    // A candidate that meets the budget beats one that does not. Between two that
                    // meet it, the one nearer the stock center wins; otherwise the lower Score
                    // wins. On a tie the earlier candidate stays.
                    bool fit = Meets(c, budget), bestFit = best.Valid && Meets(best, budget);
                    bool win = (fit && bestFit) ? (c.Center - stock.center).sqrMagnitude <
                        (best.Center - stock.center).sqrMagnitude : (fit != bestFit ? fit : Score(c) < Score(best));
                    if (!best.Valid || win) best = c;
                }
            }
            // With no palm nothing was seated, so the stock center serves as the support point.
            if (!best.Valid) best = Seat(perp, u, artLow, stock.center, stockG, su, artG,
                left, right);
            // The inner test gives the lower palm's hand index, so bit 1 is set when the winner
            // sits on the other palm.
            int adjust = (best.Mode == 1 ? 2 : 0) | ((!first.HasValue || best.Hand != (
                left.HasValue && first.Value == left.Value ? 0 : 1)) ? 1 : 0);

            var camera = CameraDistance(best.Center, gripPoint, host);
            // When the winner misses the contact or camera budget, short moves around it are
            // tried. This needs the art surface and two palms that are not aligned along u,
            // because the directions are built from the axis between them.
            if (!Feasible(best, budget, camera) && artG != null) {
                var axis = second.HasValue && first.HasValue ? Perp(second.Value - first.Value, u) :
                    Vector3.zero;
                if (axis.sqrMagnitude > 1e-8f) {
                    axis.Normalize();
                    var across = Vector3.Cross(u, axis);
                    var directions = new[] { u, -u, axis, -axis, across, -across };
                    float bestCamera = camera;
                    for (int step = 0; step < CorrectionSteps.Length; step++) {
                        Cand better = default(Cand); float bestNear = float.PositiveInfinity;
                        float bestClear = float.NegativeInfinity;
                        float distance = CorrectionSteps[step];
                        for (int d = 0; d < directions.Length; d++) {
                            if (distance > CorrectionReach) break;
                            var stretched = Vector3.Scale(directions[d], host);
                            float mag = stretched.magnitude; if (mag <= 1e-6f) continue;
                            // Dividing by the host-scaled length makes each move exactly distance
                            // long in host-scaled units. Example: host (1, 2, 1), direction up and
                            // distance 0.06 move 0.03 in node space.
                            var center = best.Center + directions[d] * (distance / mag);
                            var c = Probe(center, su, artG, left, right);
                            float cam = CameraDistance(center, gripPoint, host);
                            // Moves that take the art further from the grip point than the current
                            // fit are skipped.
                            if (bestCamera >= 0f && cam > bestCamera + 1e-4f) continue;
                            if (!Feasible(c, budget, cam)) continue;
                            float clear = Clearance(c);
                            // Among feasible moves the smallest palm distance wins; within 1e-5,
                            // the one with more clearance wins.
                            if (!better.Valid || c.Near < bestNear - 1e-5f ||
                                Mathf.Abs(c.Near - bestNear) <= 1e-5f && clear > bestClear) {
                                better = c; bestNear = c.Near; bestClear = clear;
                            }
                        }
                        if (better.Valid) {
                            // Probe does not set these, so they are carried over from the seated
                            // fit and Rest is recomputed from the new height.
                            better.Mode = best.Mode; better.Hand = best.Hand;
                            better.Authored = best.Authored;
                            var hand = better.Hand == 0 ? left : right;
                            if (hand.HasValue)
                                better.Rest = (Vector3.Dot(better.Center, u) + artLow -
                                    Vector3.Dot(hand.Value, u)) * su;
                            best = better;
                            camera = CameraDistance(best.Center, gripPoint, host); adjust |= 4; break;
                        }
                    }
                }
            }
            // These values hold the result before the Reach clamp. unclamped keeps that center so
            // that Shift records the clamp's offset.
            var placed = best.Center; var near0 = best.Near; var other0 = best.Other; var rest0 = best.Rest;
            var authored0 = best.Authored;
            var unclamped = placed;
            var drift = placed - stock.center;
            var scaleDrift = Vector3.Scale(drift, host).magnitude;
            // Drift from the stock center is limited to Reach in host-scaled units; e.g. a drift
            // of 0.6 is scaled by 0.75 to land at 0.45. Palm distances, Rest and camera distance
            // are then measured again at the new center, while Authored keeps its seated value.
            if (scaleDrift > Reach) {
                placed = stock.center + drift * (Reach / scaleDrift);
                var c = Probe(placed, su, artG, left, right);
                near0 = c.Near; other0 = c.Other;
                var hand = best.Hand == 0 ? left : right;
                if (hand.HasValue) rest0 = (Vector3.Dot(placed, u) + artLow -
                    Vector3.Dot(hand.Value, u)) * su;
                camera = CameraDistance(placed, gripPoint, host);
            }
            return new PackFit(placed, rotation, scale, Overshoot(stock, extents), near0,
                near0, other0, near0, gripSurface, rest0, authored0, camera,
                best.Hand, adjust, placed - unclamped);
        }
        /// <summary>
        /// A scored placement. Near is the smallest absolute palm distance, and SignedL and SignedR
        /// are signed palm distances (negative means inside the art). Other is the signed distance
        /// of the farther palm, or of the only palm. A value of -1 marks something not measured.
        /// </summary>
        struct Cand {
            internal Vector3 Center;
            internal float Near, Other, Rest, Authored, SignedL, SignedR;
            internal int Hand, Mode;
            internal bool Valid;
        }
        /// <summary>
        /// Lifts placed along u so the art's lowest point sits at the support palm's height plus
        /// the authored gap. Because placed has no component along u, Rest comes out equal to that
        /// gap. Example: support height 0.10, artLow -0.04, gap 0.01 and su 1 put the center at
        /// 0.15 and the lowest point at 0.11.
        /// </summary>
        static Cand Seat(Vector3 placed, Vector3 u, float artLow, Vector3 support,
                PackSurface.Entry body, float su, PackSurface.Entry shape,
                Vector3? left, Vector3? right) {
            // Authored is reported as -1 unless both meshes are present.
            float authored = body != null ? StockGap(body, support, u, su) : 0f;
            var actual = placed + u * (Vector3.Dot(support, u) + authored / su - artLow);
            var c = Probe(actual, su, shape, left, right);
            c.Authored = body != null && shape != null ? authored : -1f;
            c.Rest = (Vector3.Dot(actual, u) + artLow - Vector3.Dot(support, u)) * su;
            // Unity compares Vector3 values approximately, so a support point equal to the left
            // palm counts as hand 0.
            c.Hand = left.HasValue && support == left.Value ? 0 : 1;
            return c;
        }
        /// <summary>
        /// Measures both palms against the art surface placed at center. Without an art surface
        /// every measurement stays -1. Rest is left at -1 for the caller to set.
        /// </summary>
        static Cand Probe(Vector3 center, float su, PackSurface.Entry shape,
                Vector3? left, Vector3? right) {
            var c = new Cand { Center = center, Valid = true, Near = -1f, Other = -1f, SignedL = -1f, SignedR = -1f };
            if (shape == null) return c;
            float near = float.PositiveInfinity;
            if (left.HasValue) {
                c.SignedL = Signed(shape, center, left.Value) * su;
                near = Mathf.Min(near, Mathf.Abs(c.SignedL));
            }
            if (right.HasValue) {
                c.SignedR = Signed(shape, center, right.Value) * su;
                near = Mathf.Min(near, Mathf.Abs(c.SignedR));
            }
            if (float.IsFinite(near)) c.Near = near; else { c.SignedL = c.SignedR = -1f; }
            c.Other = left.HasValue && right.HasValue ?
                (Mathf.Abs(c.SignedL) >= Mathf.Abs(c.SignedR) ? c.SignedL : c.SignedR) :
                (left.HasValue ? c.SignedL : c.SignedR);
            c.Rest = -1f;
            return c;
        }
        /// <summary>
        /// Passes when the nearest palm was measured and lies within budget, and no measured palm
        /// is more than NoPenetration inside the art. As in Clearance, values at or below -0.5 are
        /// the -1 placeholders of a palm that was not measured.
        /// </summary>
        static bool Meets(Cand c, float budget) {
            if (!(c.Near >= 0f) || c.Near > budget) return false;
            if (c.SignedL > -0.5f && c.SignedL < -NoPenetration ||
                c.SignedR > -0.5f && c.SignedR < -NoPenetration) return false;
            return true;
        }
        /// <summary>
        /// Adds the camera limit, which is skipped when the camera distance is -1 (no grip point).
        /// </summary>
        static bool Feasible(Cand c, float budget, float camera) {
            return Meets(c, budget) && (camera < 0f || camera <= CameraBudget);
        }
        /// <summary>
        /// Smallest signed palm distance, skipping values at or below -0.5 so the -1 placeholders
        /// are ignored. Returns NegativeInfinity when none remain.
        /// </summary>
        static float Clearance(Cand c) {
            float r = float.PositiveInfinity;
            if (c.SignedL > -0.5f) r = Mathf.Min(r, c.SignedL);
            if (c.SignedR > -0.5f) r = Mathf.Min(r, c.SignedR);
            return float.IsFinite(r) ? r : float.NegativeInfinity;
        }

        static float CameraDistance(Vector3 center, Vector3? gripPoint, Vector3 host) {
            return !gripPoint.HasValue ? -1f : Vector3.Scale(center - gripPoint.Value, host).magnitude;
        }
        /// <summary>
        /// How far the stock's lowest point sits above the palm, clamped to 0..MaxAuthored.
        /// Example: 0.08 with su 1 clamps to 0.05.
        /// </summary>
        static float StockGap(PackSurface.Entry body, Vector3 palm, Vector3 u, float su) {
            return Mathf.Clamp((PackSurface.Low(body, u) - Vector3.Dot(palm, u)) * su,
                0f, MaxAuthored);
        }
        /// <summary>
        /// Penetration counts ten times its depth on top of Near, and an unmeasured Near adds 999.
        /// Example: SignedL -0.02, SignedR 0.03 and Near 0.02 score 0.2 + 0.02 = 0.22.
        /// </summary>
        static float Score(Cand c) {
            return (c.SignedL < 0f ? -c.SignedL * 10f : 0f) + (c.SignedR < 0f ? -c.SignedR * 10f : 0f) +
                (c.Near < 0f ? 999f : c.Near);
        }

        /// <summary>
        /// Unsigned distance from the palm to the surface placed at center, found through
        /// PackSurface.Nearest on the palm's offset. Returns -1 when the shape or palm is missing
        /// or no nearest point is found.
        /// </summary>
        static float Dist(PackSurface.Entry shape, Vector3 center, Vector3? palm) {
            float d;
            return shape != null && palm.HasValue && PackSurface.Nearest(shape, palm.Value - center,
                out _, out _, out d) ? d : -1f;
        }
        static float Dist(PackSurface.Entry shape, Vector3 palm) {
            return Dist(shape, Vector3.zero, palm);
        }
        /// <summary>
        /// Same distance, negated when the palm lies behind the surface normal at the nearest
        /// point.
        /// </summary>
        static float Signed(PackSurface.Entry shape, Vector3 center, Vector3 palm) {
            Vector3 p, n;
            float d;
            if (shape == null || !PackSurface.Nearest(shape, palm - center, out p, out n, out d))
                return -1f;
            return Vector3.Dot(palm - center - p, n) >= 0f ? d : -d;
        }

        /// <summary>
        /// Fits the art inside the stock bounds by uniform scale, grows it by growth within the
        /// PickupGrowth cap, and shifts it within the room left. Throws InvalidOperationException
        /// when the stock bounds give no positive, finite scale.
        /// </summary>
        internal static PackFit Measure(Bounds stock, Bounds art, Vector3 up, Vector3 facing,
                Vector3? grip, float growth) {
            var rotation = Orient(stock, up, facing); var axis = LongAxis(stock, up);
            var extents = art.extents; var swept = Sweep(extents, rotation);
            // safe is the largest uniform scale that keeps the swept art within 97% of the stock
            // extents on its tightest axis.
            float safe = 0.97f * Mathf.Min(stock.extents.x / swept.x,
                Mathf.Min(stock.extents.y / swept.y, stock.extents.z / swept.z));
            // Eight turns about the long axis, from ±7.5° to ±30°. Each is applied to the best
            // rotation so far, so an accepted turn also shifts the later candidates.
            for (int step = 1; step <= 4; step++) for (int sign = -1; sign <= 1; sign += 2) {
                var candidate = Quaternion.AngleAxis(7.5f * step * sign, axis) * rotation;
                var cs = Sweep(extents, candidate);
                var candidateSafe = 0.97f * Mathf.Min(stock.extents.x / cs.x,
                    Mathf.Min(stock.extents.y / cs.y, stock.extents.z / cs.z));
                if (candidateSafe > safe + 1e-5f) { safe = candidateSafe; rotation = candidate; swept = cs; }
            }
            if (!(safe > 0f) || !float.IsFinite(safe)) throw new InvalidOperationException("Invalid stock bounds");

            // limit is the fill of the fullest axis, which is 0.97 here, so growth is capped near
            // 1.263. Example: growth 1.08 fills 0.97 × 1.08 ≈ 1.048 of the stock extent; growth
            // 1.5 is cut to 1.263 and fills 1.225.
            var limit = Mathf.Max(safe * swept.x / stock.extents.x,
                Mathf.Max(safe * swept.y / stock.extents.y, safe * swept.z / stock.extents.z));
            float allowed = Mathf.Max(1f, growth);
            if (limit > 1e-4f) allowed = Mathf.Min(allowed, PickupGrowth / limit);
            allowed = Mathf.Max(1f, allowed);
            // slack is the room left on each axis. Grown art can exceed the stock and make it
            // negative.
            safe *= allowed; var finalSweep = swept * safe; var slack = stock.extents - finalSweep;
            var center = stock.center;
            // With a grip point, the center moves toward it on each axis by at most the
            // non-negative slack. Otherwise it moves against up, on the axis up points along most,
            // by that axis's slack.
            if (grip.HasValue) {
                var delta = grip.Value - center;
                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                    center[axisIndex] += Mathf.Clamp(delta[axisIndex], -Mathf.Max(0f, slack[axisIndex]),
                        Mathf.Max(0f, slack[axisIndex]));
            } else {
                var a = Abs(up);
                int index = a.x > a.y && a.x > a.z ? 0 : a.y > a.z ? 1 : 2;
                center[index] -= Mathf.Sign(up[index]) * slack[index];
            }
            return Report(center, rotation, safe, Overshoot(stock, finalSweep), -1f);
        }

        /// <summary>
        /// Ammo, Tool and Disinfection share one target. Medical uses a slightly smaller one, and
        /// every other kind the smallest.
        /// </summary>
        internal static float FirstPersonTarget(PackKind kind) {
            switch (kind) {
                case PackKind.Ammo:
                    return 0.405f;
                case PackKind.Medical:
                    return 0.390f;
                case PackKind.Tool:
                    return 0.405f;
                case PackKind.Disinfection:
                    return 0.405f;
                default:
                    return 0.380f;
            }
        }

        /// <summary>
        /// Builds a rotation whose up is the stock's long axis and whose forward is facing
        /// flattened against it. A flattened direction with squared length below CorrectionReach
        /// counts as unusable, so up is tried next and then a world axis. Because thinAxis uses the
        /// same test as LongAxis, that world axis is always perpendicular to the long axis.
        /// </summary>
        static Quaternion Orient(Bounds stock, Vector3 up, Vector3 facing) {
            var longAxis = LongAxis(stock, up);
            var forward = Vector3.ProjectOnPlane(facing, longAxis);
            if (forward.sqrMagnitude < CorrectionReach)
                forward = Vector3.ProjectOnPlane(up, longAxis);
            int thinAxis = stock.size.x >= stock.size.y && stock.size.x >= stock.size.z ? 0 :
                stock.size.y >= stock.size.z ? 1 : 2;
            if (forward.sqrMagnitude < CorrectionReach)
                forward = thinAxis == 2 ? Vector3.up : Vector3.forward;
            return Quaternion.LookRotation(forward, longAxis);
        }
        /// <summary>
        /// The stock's largest axis (ties favour x, then y), flipped when it points mostly against
        /// up.
        /// </summary>
        static Vector3 LongAxis(Bounds stock, Vector3 up) {
            var size = stock.size;
            var axis = Axis(size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2);
            return Vector3.Dot(axis, up) < -0.5f ? -axis : axis;
        }
        /// <summary>
        /// Half extents of the axis-aligned box that holds the rotated box. Example: extents (1, 2,
        /// 3) turned 90° about z give (2, 1, 3).
        /// </summary>
        static Vector3 Sweep(Vector3 extents, Quaternion rotation) {
            return extents.x * Abs(rotation * Vector3.right) + extents.y * Abs(rotation * Vector3.up) +
                extents.z * Abs(rotation * Vector3.forward);
        }
        static Vector3 Perp(Vector3 point, Vector3 u) { return point - u * Vector3.Dot(point, u); }
        static float PerpHalf(Vector3 extents, Vector3 u) { return extents.magnitude; }
        /// <summary>
        /// A near-zero host means no scaling. Otherwise components are made positive and any tiny
        /// or non-finite one becomes 1; e.g. (0, 2, -3) becomes (1, 2, 3).
        /// </summary>
        static Vector3 HostScale(Vector3 host) {
            if (host.sqrMagnitude < 1e-8f) return Vector3.one;
            host = Abs(host);
            if (!(host.x > 1e-4f) || !float.IsFinite(host.x)) host.x = 1f;
            if (!(host.y > 1e-4f) || !float.IsFinite(host.y)) host.y = 1f;
            if (!(host.z > 1e-4f) || !float.IsFinite(host.z)) host.z = 1f;
            return host;
        }
        /// <summary>
        /// How much the host scale stretches a length along u. Example: u = (0, 1, 0) and host (1,
        /// 2, 1) give 2. A tiny or non-finite ratio falls back to 1.
        /// </summary>
        static float ScaleAlong(Vector3 u, Vector3 host) {
            var v = new Vector3(u.x * host.x, u.y * host.y, u.z * host.z);
            float r = v.magnitude / Mathf.Max(u.magnitude, 1e-6f);
            return r > 1e-4f && float.IsFinite(r) ? r : 1f;
        }
        /// <summary>
        /// Largest fraction by which extents exceed the stock extents on any axis, or 0 when they
        /// fit. Axes with no stock extent are skipped. Example: 0.6 against 0.4 gives 0.5.
        /// </summary>
        static float Overshoot(Bounds stock, Vector3 extents) {
            float value = 0f;
            for (int i = 0; i < 3; i++)
                if (stock.extents[i] > 0f)
                    value = Mathf.Max(value, extents[i] / stock.extents[i] - 1f);
            return Mathf.Max(0f, value);
        }
        static Vector3 Axis(int i) {
            return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        }
        static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
    }
}
