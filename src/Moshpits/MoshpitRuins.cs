/*
 * Builds a seeded ruin layout for the arena middle. Plots draws from one Dice stream: Ring lays
 * two rings of rooms, each the largest rectangle in an angular slice, one room may be dropped,
 * per-room shares are rescaled toward a target area, and PlotIn shrinks, slides and tilts a plot
 * in each room and picks its Kind. Stones then gives each plot its own Dice, lets a Ruin lay
 * stones in plot coordinates, and turns and shifts them into middle coordinates. Each draw
 * advances a counter, so adding, removing or reordering any draw changes every later value for
 * that seed.
 */
using System.Collections.Generic;
using UnityEngine;
using ClanWars.Util;

namespace ClanWars.Moshpits
{
    /// <summary>
    /// The middle of the arena as a ruined temple, built on the spot from a seed.
    ///
    /// Plots are laid in two rings round a cleared centre, and each plot is filled with a
    /// broken wall, a corner, a colonnade, a sunken foundation or a heap of blocks. Every
    /// detail is a pure function of the seed, so every peer sees exactly the same middle.
    ///
    /// The plots are rectangles, "length" along their yaw and "width" across it.
    /// </summary>
    public static class MoshpitRuins
    {
        /// <summary>
        /// A box given by its centre, its full sizes w, h and d along its own x, y and z axes, and
        /// a yaw in degrees about the vertical.
        /// </summary>
        public struct Stone
        {
            /// <summary>
            /// In plot coordinates while a Ruin lays it; Stones turns and shifts x and z into
            /// middle coordinates.
            /// </summary>
            public float x;
            // The centre of the stone; its bottom is sunk FloorSink into the floor.
            public float y;
            public float z;
            public float yaw;
            public float w;
            public float h;
            public float d;
            /// <summary>
            /// 0, 1 or 2, drawn by Ruin.Add.
            /// </summary>
            public int shade;
            /// <summary>
            /// With y as Add sets it, this is the bottom Add was given minus FloorSink.
            /// </summary>
            public float Bottom { get { return y - h * 0.5f; } }
            public float Top { get { return y + h * 0.5f; } }
        }

        /// <summary>What a plot reads as: see the type comment.</summary>
        public enum Kind
        {
            Wall,
            Corner,
            Colonnade,
            Foundation,
            Heap
        }

        /// <summary>A plot with the footprint it asks for, before anything is built on it.</summary>
        public struct Plot
        {
            public float x;
            public float z;
            /// <summary>
            /// Degrees in [0, 360); the plot's local x runs along its length.
            /// </summary>
            public float yaw;
            /// <summary>
            /// Never less than width, because PlotIn puts the larger of the plot's two sizes here
            /// and turns yaw by 90 degrees when it swaps them.
            /// </summary>
            public float length;
            public float width;
            public Kind kind;
            public float Area
            {
                get { return this.length * this.width; }
            }
        }

        /// <summary>
        /// Area is the disc of this radius, about 1963.5 square metres.
        /// </summary>
        public const float AreaRadius = 25f;
        public static float Area { get { return AreaRadius * AreaRadius * Mathf.PI; } }
        // The furthest edge of any plot.
        public const float OuterReach = 24f;
        // Where the inner ring of plots starts.
        public const float CentreClear = 4f;
        public const float Gap = 2.5f;
        public const float LeastCover = 0.3f;
        public const float MostCover = 0.4f;
        // How far every stone is sunk into the floor.
        public const float FloorSink = 0.1f;
        // How far inside its plot a structure stands.
        private const float Margin = 0.3f;
        // The least gap kept between two stones of one plot.
        private const float LooseGap = 0.15f;

        /// <summary>
        /// Caps on a room's half sizes, so a room is at most 10 by 9.5 metres; Ring skips any room
        /// whose half sizes fall below HalfLeast, and PlotIn never shrinks a plot's half size below
        /// it.
        /// </summary>
        private const float HalfLengthMost = 5f;
        private const float HalfWidthMost = 4.75f;
        private const float HalfLeast = 1.3f;

        /// <summary>Where a middle's ruins grow from: the rounded position of the view.</summary>
        public static int SeedFor(Vector3 position)
        {
            // Positions that round to the same whole x and z give the same seed, so every view
            // placed at one middle grows the same ruins.
            return Mathf.RoundToInt(position.x) * 73856093
                ^ Mathf.RoundToInt(position.z) * 19349663;
        }

        /// <summary>
        /// The plots a middle is laid in, without building anything in them.
        /// </summary>
        public static List<Plot> Plots(int seed)
        {
            // A different seed mix from the per-plot streams in Stones, so plot layout and stone
            // laying draw unrelated sequences.
            Dice dice = new Dice(seed * 31 + 7);
            // The inner ring runs from CentreClear to splitRadius - 1.25 and the outer from
            // splitRadius + 1.25 to OuterReach, leaving a 2.5 m lane between them; with
            // splitRadius 13 the rings span 4 to 11.75 and 14.25 to 24.
            float splitRadius = dice.Range(12f, 14.5f);

            List<Room> rooms = new List<Room>();
            // Three or four slices inside, seven to nine outside.
            Ring(rooms, dice, CentreClear, splitRadius - 1.25f, 3 + dice.Int(2));
            Ring(rooms, dice, splitRadius + 1.25f, OuterReach, 7 + dice.Int(3));

            // The share of the middle the ruins cover; one room may be dropped when the rest
            // still cover well over it.
            float target = Mathf.Lerp(0.32f, 0.38f, dice.Next()) * Area;
            float structuresArea = 0f;
            foreach (Room room in rooms) structuresArea += room.Area;
            // Half the time one random room is tried for removal, and it goes only if what remains
            // still covers at least 1.15 times the target.
            if (rooms.Count > 0 && dice.Next() < 0.5f)
            {
                int index = dice.Int(rooms.Count);
                if (structuresArea - rooms[index].Area >= target * 1.15f)
                {
                    structuresArea -= rooms[index].Area;
                    rooms.RemoveAt(index);
                }
            }

            // Each room's share is the fraction of its area its plot keeps, first drawn in 0.55 to
            // 1 and then rescaled so the summed plot area meets the target where it can.
            float[] shares = new float[rooms.Count];
            float keeping = 0f;
            float winnable = 0f;
            for (int i = 0; i < rooms.Count; i++)
            {
                shares[i] = dice.Range(0.55f, 1f);
                keeping += rooms[i].Area * shares[i];
                winnable += rooms[i].Area * (1f - shares[i]);
            }
            // Too much: every share scales down by the same factor, so the kept area equals the
            // target exactly.
            if (keeping > target)
            {
                for (int i = 0; i < shares.Length; i++) shares[i] *= target / keeping;
            }
            else if (winnable > 0f)
            {
                // Too little: each share moves the same fraction of the way to 1, capped at all
                // shares reaching 1. With target 700, keeping 600 and winnable 300, rise is 1/3
                // and a share of 0.7 becomes 0.8.
                float rise = Mathf.Min(1f, (target - keeping) / winnable);
                for (int i = 0; i < shares.Length; i++) shares[i] += (1f - shares[i]) * rise;
            }

            List<Plot> plots = new List<Plot>();
            // PlotIn draws from the same dice in room order, so the order rooms were added fixes
            // every plot.
            for (int i = 0; i < rooms.Count; i++) plots.Add(PlotIn(rooms[i], shares[i], dice));
            return plots;
        }

        /// <summary>
        /// A ring of rooms between 'from' and 'to', one per slice, each the largest rectangle
        /// that fits its slice.
        /// </summary>
        private static void Ring(List<Room> rooms, Dice dice, float from, float to, int slices)
        {
            // Each slice line gets a random start offset and a jitter of a fifth of a slice either
            // way; the extra line is the first one a full turn on, so the last slice closes the
            // ring.
            float slice = Mathf.PI * 2f / slices;
            float begin = dice.Next() * slice;
            float[] lines = new float[slices + 1];
            for (int i = 0; i < slices; i++) lines[i] = begin + slice * (i + dice.Range(-0.2f, 0.2f));
            lines[slices] = lines[0] + Mathf.PI * 2f;

            for (int i = 0; i < slices; i++)
            {
                // The room sits on its slice's bisector; 'along' runs across the bisector and
                // 'out' along it, away from the centre.
                float half = (lines[i + 1] - lines[i]) * 0.5f;
                float sin = Mathf.Sin(half);
                float cos = Mathf.Cos(half);
                Room best = new Room();
                // Tries every inner edge in 0.25 m steps and keeps the largest room found.
                for (float inner = from; inner < to; inner += 0.25f)
                {
                    // How far along its centre line a room can reach and still stay inside both
                    // lines of its slice.
                    float along = Mathf.Min(HalfLengthMost, (inner * sin - 1.25f) / cos);
                    if (along < HalfLeast) continue;
                    // The outer corners must lie within radius 'to', so (inner + 2 * halfOut)^2 +
                    // along^2 <= to^2, which gives halfOut below. Along never shrinks as inner
                    // grows, so once no room fits, no later step will.
                    float slack = to * to - along * along;
                    if (slack <= 0f) break;
                    float halfOut = Mathf.Min(HalfWidthMost, (Mathf.Sqrt(slack) - inner) * 0.5f);
                    // Continuing the example with to = 11.75: halfOut is about 3.77, for an area
                    // near 33.6.
                    if (halfOut < HalfLeast || 4f * along * halfOut <= best.Area) continue;
                    best = new Room { angle = lines[i] + half, inner = inner, halfAlong = along, halfOut = halfOut };
                }
                // A slice where nothing fits adds no room, so a ring can hold fewer rooms than
                // slices.
                if (best.Area > 0f) rooms.Add(best);
            }
        }

        /// <summary>
        /// A plot that fills about 'share' of its room, slid inside it and turned a little
        /// where the turned plot still fits.
        /// </summary>
        private static Plot PlotIn(Room room, float share, Dice dice)
        {
            // Leaning splits the share between the two axes: halfAlong scales by share^leaning and
            // halfOut by share^(1 - leaning), so the area scales by share unless a floor applies.
            // With share 0.64 and leaning 0.5 both halves shrink by 0.8.
            float leaning = dice.Range(0.3f, 0.7f);
            // Floored at HalfLeast, or at the room's own half size if that were smaller, so the
            // plot still fits its room.
            float halfAlong = Mathf.Max(Mathf.Min(room.halfAlong, HalfLeast), room.halfAlong * Mathf.Pow(share, leaning));
            float halfOut = Mathf.Max(Mathf.Min(room.halfOut, HalfLeast), room.halfOut * Mathf.Pow(share, 1f - leaning));
            // A slide of at most the spare room on each side keeps the untilted plot inside the
            // room.
            float slideAlong = dice.Range(-1f, 1f) * (room.halfAlong - halfAlong);
            float slideOut = dice.Range(-1f, 1f) * (room.halfOut - halfOut);
            float tilt = 0f;
            // Up to four random turns of up to 15 degrees; the first that fits is kept, otherwise
            // the plot stays square to its room. The number of draws used here varies.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float turn = dice.Range(-15f, 15f);
                if (InRoom(room, halfAlong, halfOut, slideAlong, slideOut, turn)) { tilt = turn; break; }
            }
            float aligned = room.angle * Mathf.Rad2Deg;
            // Room frame to middle frame: the plot centre sits slideAlong across the bisector and
            // inner + halfOut + slideOut along it.
            Vector2 centre = Turn(slideAlong, room.inner + room.halfOut + slideOut, aligned);
            // When the radial size is longer, length and width swap and yaw gains 90 degrees,
            // keeping length along the plot's local x.
            bool longAcross = halfAlong >= halfOut;
            float length = 2f * (longAcross ? halfAlong : halfOut);
            float width = 2f * (longAcross ? halfOut : halfAlong);
            return new Plot
            {
                x = centre.x,
                z = centre.y,
                yaw = Mathf.Repeat(aligned + tilt + (longAcross ? 0f : 90f), 360f),
                length = length,
                width = width,
                kind = Choose(dice, length, width)
            };
        }

        /// <summary>Whether a turned plot with these corners stays inside its room.</summary>
        private static bool InRoom(Room room, float along, float outward, float slideAlong, float slideOut, float tilt)
        {
            for (int corner = 0; corner < 4; corner++)
            {
                // Corner bit 1 picks the sign along, bit 2 the sign outward; each corner is
                // tilted, slid, and checked against the room's half sizes.
                Vector2 point = Turn((corner & 1) == 0 ? -along : along, (corner & 2) == 0 ? -outward : outward, tilt);
                if (Mathf.Abs(point.x + slideAlong) > room.halfAlong || Mathf.Abs(point.y + slideOut) > room.halfOut) return false;
            }
            return true;
        }

        /// <summary>
        /// What stands on a footprint: small ones are heaps or walls, long ones walls,
        /// colonnades or corners, and squarer ones anything.
        /// </summary>
        private static Kind Choose(Dice dice, float length, float width)
        {
            // One roll decides every branch. Small plots under 16 square metres are heaps 55% of
            // the time, else walls.
            float roll = dice.Next();
            if (length * width < 16f)
            {
                return roll < 0.55f || width > 4.2f ? Kind.Heap : Kind.Wall;
            }
            // Long plots, at least 1.7 times as long as wide: at width 4.2 or less, a colonnade
            // needs roll >= 0.55 and width >= 3.4; so 8 by 3.5 is a colonnade 45% of the time and
            // a wall otherwise. Wider long plots split evenly between colonnade and corner.
            if (length >= width * 1.7f)
            {
                if (width <= 4.2f) return roll >= 0.55f && width >= 3.4f ? Kind.Colonnade : Kind.Wall;
                return roll < 0.5f ? Kind.Colonnade : Kind.Corner;
            }
            // Squarer plots: 30% foundation, 35% corner, 20% heap, 15% colonnade or, under 3.4 m
            // wide, wall.
            if (roll < 0.3f) return Kind.Foundation;
            if (roll < 0.65f) return Kind.Corner;
            if (roll < 0.85f) return Kind.Heap;
            return width >= 3.4f ? Kind.Colonnade : Kind.Wall;
        }

        /// <summary>
        /// Every stone in the middle's ruins, in world orientation relative to the middle.
        /// </summary>
        public static List<Stone> Stones(int seed, out List<Plot> plots)
        {
            // Plots draws from its own stream before any stone is laid.
            plots = Plots(seed);
            List<Stone> laid = new List<Stone>();
            for (int index = 0; index < plots.Count; index++)
            {
                Plot plot = plots[index];
                // Each plot gets its own stream from seed and index, so the stones of one plot
                // don't depend on how many draws another plot used.
                Ruin ruin = new Ruin(plot, new Dice(seed * 977 + index * 131 + 3));
                ruin.Lay();
                foreach (Stone stone in ruin.Stones)
                {
                    // Stones are turned about the plot centre by the plot's yaw, then shifted to
                    // it; their own yaw adds the plot's and wraps into [0, 360).
                    Vector2 turned = Turn(stone.x, stone.z, plot.yaw);
                    Stone placed = stone;
                    placed.x = plot.x + turned.x;
                    placed.z = plot.z + turned.y;
                    placed.yaw = Mathf.Repeat(stone.yaw + plot.yaw, 360f);
                    laid.Add(placed);
                }
            }
            return laid;
        }

        /// <summary>Turns (x, z) by 'yaw' degrees about the vertical axis.</summary>
        public static Vector2 Turn(float x, float z, float yaw)
        {
            float radians = yaw * Mathf.Deg2Rad;
            float c = Mathf.Cos(radians);
            float s = Mathf.Sin(radians);
            // The same turn as a Unity rotation of 'yaw' degrees about the y axis, with the
            // result's y holding z: Turn(1, 0, 90) gives (0, -1).
            return new Vector2(x * c + z * s, -x * s + z * c);
        }

        /// <summary>
        /// A separating-axes test of two turned boxes, each grown by half of 'gap'.
        /// </summary>
        public static bool Overlap(float ax, float az, float ayaw, float ahx, float ahz, float bx, float bz, float byaw, float bhx, float bhz, float gap)
        {
            // Growing both boxes by half the gap each means they only count as apart when at least
            // 'gap' separates them along some axis.
            float half = gap * 0.5f;
            ahx += half;
            ahz += half;
            bhx += half;
            bhz += half;
            Vector2 between = new Vector2(bx - ax, bz - az);
            // The four candidate axes are the unit x and z axes of each box after turning.
            Vector2 b0 = Turn(1f, 0f, ayaw);
            Vector2 b1 = Turn(0f, 1f, ayaw);
            Vector2 c0 = Turn(1f, 0f, byaw);
            Vector2 c1 = Turn(0f, 1f, byaw);
            foreach (Vector2 axis in new[] { b0, b1, c0, c1 })
            {
                // Projected half size of each box on the axis: each half extent times how far its
                // own axis leans into this one.
                float first = ahx * Mathf.Abs(Vector2.Dot(b0, axis)) + ahz * Mathf.Abs(Vector2.Dot(b1, axis));
                float second = bhx * Mathf.Abs(Vector2.Dot(c0, axis)) + bhz * Mathf.Abs(Vector2.Dot(c1, axis));
                // Separated on any one axis means no overlap; a distance exactly equal to the
                // summed sizes counts as apart.
                if (Mathf.Abs(Vector2.Dot(between, axis)) >= first + second) return false;
            }
            return true;
        }

        /// <summary>The space one plot may take within its slice of a ring.</summary>
        private struct Room
        {
            /// <summary>
            /// Radians of the slice bisector; inner is the distance from the middle's centre to the
            /// room's inner edge, halfAlong its half size across the bisector and halfOut its half
            /// size along it.
            /// </summary>
            public float angle;
            public float inner;
            public float halfAlong;
            public float halfOut;
            /// <summary>
            /// The default Room has zero area, which Ring uses as "nothing found yet".
            /// </summary>
            public float Area
            {
                get { return 4f * halfAlong * halfOut; }
            }
        }

        /// <summary>Lays the stones of one plot in the plot's own coordinates.</summary>
        private sealed class Ruin
        {
            /// <summary>
            /// Stones are laid in plot coordinates, x along length within +-_hl and z across within
            /// +-_hw; each Lay method lays its structure first and loose blocks last, so Touches
            /// sees the structure.
            /// </summary>
            private readonly Plot _plot;
            private readonly Dice _dice;
            private readonly float _hl;
            private readonly float _hw;
            public readonly List<Stone> Stones = new List<Stone>();

            public Ruin(Plot plot, Dice dice)
            {
                _plot = plot;
                _dice = dice;
                _hl = plot.length * 0.5f;
                _hw = plot.width * 0.5f;
            }

            public void Lay()
            {
                switch (_plot.kind)
                {
                    case Kind.Wall:
                        BrokenWall();
                        return;
                    case Kind.Corner:
                        Corner();
                        return;
                    case Kind.Colonnade:
                        Colonnade();
                        return;
                    case Kind.Foundation:
                        Foundation();
                        return;
                    default:
                        Heap();
                        return;
                }
            }

            /// <summary>
            /// How many items a plot of this size gets, never fewer than one: a 28 square metre
            /// plot with 10 per item gets round(2.8) = 3.
            /// </summary>
            private int Scaled(float squareMetresEach)
            {
                return Mathf.Max(1, Mathf.RoundToInt(_plot.Area / squareMetresEach));
            }

            private void BrokenWall()
            {
                float thickness = _dice.Range(0.8f, 1f);
                float course = _dice.Range(0.55f, 0.7f);
                // How far the wall's centre line may move across the plot while keeping at least 1
                // m clear beside it inside the margin; zero on narrow plots.
                float slack = Mathf.Max(0f, _hw - Margin - thickness * 0.5f - 1f);
                Wall(-_hl + Margin, _dice.Range(-0.5f, 0.5f) * slack, true, _plot.length - 2f * Margin, thickness, course, 3 + _dice.Int(4), _dice.Range(0.2f, 0.8f));
                // Two loose blocks in a strip along each long edge, then more anywhere on the
                // plot; Loose rejects any that touch the wall.
                Loose(2, course, thickness, -_hw, -_hw + Margin + thickness + 0.4f);
                Loose(2, course, thickness, _hw - Margin - thickness - 0.4f, _hw);
                Loose(Scaled(10f), course, thickness);
            }

            private void Corner()
            {
                float thickness = _dice.Range(0.8f, 1f);
                float course = _dice.Range(0.55f, 0.7f);
                int courses = 3 + _dice.Int(4);
                float x0 = -_hl + Margin;
                float z0 = -_hw + Margin;
                float run = _plot.width - 2f * Margin - thickness;
                // First wall runs the length on the near side; the cross wall starts a thickness
                // in so it butts against the first instead of overlapping it.
                Wall(x0, z0 + thickness * 0.5f, true, _plot.length - 2f * Margin, thickness, course, courses, 0f);
                Wall(x0 + thickness * 0.5f, z0 + thickness, false, run, thickness, course, courses, 0f);
                // On plots at least 5 m each way, 60% of the time a lower third wall, at least two
                // courses, closes the far end, making a U.
                if (_plot.length >= 5f && _plot.width >= 5f && _dice.Next() < 0.6f)
                {
                    // With peak 0 every wall here is tallest at the corner it starts from.
                    Wall(_hl - Margin - thickness * 0.5f, z0 + thickness, false, run, thickness, course, Mathf.Max(2, courses - 2), 0f);
                }
                Loose(Scaled(7f), course, thickness);
            }

            private void Colonnade()
            {
                // Pillars are square drums of side 'side' and height 'drum'.
                float side = _dice.Range(0.9f, 1.1f);
                float drum = _dice.Range(0.7f, 0.95f);
                // Plots at least 5 m wide get a second row on the far long edge; narrower ones
                // keep only the near row.
                bool twoRows = _plot.width >= 5f;
                Pillars(-_hw + Margin + side * 0.5f, side, drum);
                if (twoRows)
                {
                    Pillars(_hw - Margin - side * 0.5f, side, drum);
                }
                // Fallen drums lie in a line along the plot.
                float row = twoRows ? _dice.Range(-0.5f, 0.5f) * (_plot.width - 2f * Margin - 3f * side) : _hw - Margin - side * 0.5f;
                int fallen = 3 + _dice.Int(3);
                float at = -_hl + Margin + _dice.Range(0f, 0.3f) * _plot.length;
                for (int i = 0; i < fallen; i++)
                {
                    // Stops before a drum would pass the far margin; drums that touch an earlier
                    // stone are skipped but still take up their space in the line.
                    if (at + drum > _hl - Margin) break;
                    if (!Touches(at + drum * 0.5f, row, drum * 0.5f, side * 0.5f, 0f))
                    {
                        Add(at + drum * 0.5f, 0f, row, drum, side, side, 0f);
                    }
                    at += drum + _dice.Range(0.08f, 0.3f);
                }
                Loose(Scaled(12f), drum, side);
            }

            private void Pillars(float row, float side, float drum)
            {
                float run = _plot.length - 2f * Margin - side;
                // Pillars are spaced evenly end to end, about 2.6 m apart and at least two: a 7.8
                // m run gives 4 pillars at 2.6 m.
                int count = Mathf.Max(2, Mathf.FloorToInt(run / 2.6f) + 1);
                float spacing = run / (count - 1);
                int tallest = _dice.Int(count);
                for (int i = 0; i < count; i++)
                {
                    float x = -_hl + Margin + side * 0.5f + i * spacing;
                    // One randomly chosen pillar stands 3 to 5 drums, the rest 1 to 4.
                    int drums = i == tallest ? 3 + _dice.Int(3) : 1 + _dice.Int(4);
                    for (int j = 0; j < drums; j++)
                    {
                        Add(x, j * drum, row, side, drum, side, 0f);
                    }
                }
            }

            private void Foundation()
            {
                float course = _dice.Range(0.4f, 0.5f);
                float lengthIn = _plot.length - 2f * Margin;
                float widthIn = _plot.width - 2f * Margin;
                // A grid of cells about 1.4 m, at least 3 by 2; cells cover the plot inside the
                // margin exactly.
                int cols = Mathf.Max(3, Mathf.RoundToInt(lengthIn / 1.4f));
                int rows = Mathf.Max(2, Mathf.RoundToInt(widthIn / 1.4f));
                float cellLength = lengthIn / cols;
                float cellWidth = widthIn / rows;
                bool[,] laid = new bool[cols, rows];
                for (int i = 0; i < cols; i++)
                {
                    for (int k = 0; k < rows; k++)
                    {
                        // Edge cells are missing 25% of the time, inner cells 8%.
                        laid[i, k] = _dice.Next() > (i == 0 || k == 0 || i == cols - 1 || k == rows - 1 ? 0.25f : 0.08f);
                    }
                }
                for (int level = 0; level < 3; level++)
                {
                    if (level > 0)
                    {
                        // Each level up keeps a smaller block of what lies below it.
                        int keepCols = Mathf.Max(1, Mathf.RoundToInt(cols * (level == 1 ? 0.7f : 0.4f)));
                        int keepRows = Mathf.Max(1, Mathf.RoundToInt(rows * (level == 1 ? 0.7f : 0.45f)));
                        int fromCol = _dice.Int(cols - keepCols + 1);
                        int fromRow = _dice.Int(rows - keepRows + 1);
                        bool[,] upper = new bool[cols, rows];
                        for (int i = 0; i < cols; i++)
                        {
                            for (int k = 0; k < rows; k++)
                            {
                                // A cell stays on only if it was laid on the level below, falls in
                                // this level's window, and survives a 15% drop.
                                upper[i, k] = laid[i, k] && i >= fromCol && i < fromCol + keepCols && k >= fromRow && k < fromRow + keepRows && _dice.Next() > 0.15f;
                            }
                        }
                        laid = upper;
                    }
                    for (int i = 0; i < cols; i++)
                    {
                        for (int k = 0; k < rows; k++)
                        {
                            if (laid[i, k])
                            {
                                Add(-_hl + Margin + (i + 0.5f) * cellLength, level * course, -_hw + Margin + (k + 0.5f) * cellWidth, cellLength, course, cellWidth, 0f);
                            }
                        }
                    }
                }
                // One or two loose blocks, 0.9 m thick.
                Loose(1 + _dice.Int(2), course, 0.9f);
            }

            private void Heap()
            {
                float course = _dice.Range(0.5f, 0.65f);
                float lengthIn = _plot.length - 2f * Margin;
                float widthIn = _plot.width - 2f * Margin;
                // A grid of cells about 1.3 m, at least 2 by 2, each filled 60% of the time.
                int cols = Mathf.Max(2, Mathf.RoundToInt(lengthIn / 1.3f));
                int rows = Mathf.Max(2, Mathf.RoundToInt(widthIn / 1.3f));
                float cellLength = lengthIn / cols;
                float cellWidth = widthIn / rows;
                bool[,] filled = new bool[cols, rows];
                for (int i = 0; i < cols; i++)
                {
                    for (int k = 0; k < rows; k++)
                    {
                        filled[i, k] = _dice.Next() < 0.6f;
                    }
                }
                // Every edge of the heap holds at least one block.
                filled[_dice.Int(cols), 0] = true;
                filled[_dice.Int(cols), rows - 1] = true;
                filled[0, _dice.Int(rows)] = true;
                filled[cols - 1, _dice.Int(rows)] = true;
                for (int i = 0; i < cols; i++)
                {
                    for (int k = 0; k < rows; k++)
                    {
                        if (!filled[i, k]) continue;
                        // Each block is 70 to 100% of its cell and jittered by at most its spare
                        // room, so it never leaves its cell.
                        float w = cellLength * _dice.Range(0.7f, 1f);
                        float d = cellWidth * _dice.Range(0.7f, 1f);
                        float x = -_hl + Margin + (i + 0.5f) * cellLength + _dice.Range(-0.5f, 0.5f) * (cellLength - w);
                        float z = -_hw + Margin + (k + 0.5f) * cellWidth + _dice.Range(-0.5f, 0.5f) * (cellWidth - d);
                        Add(x, 0f, z, w, course, d, 0f);
                        // 40% of blocks carry a smaller block, and 35% of those a third, each
                        // shrunk and jittered within the one below.
                        if (_dice.Next() < 0.4f)
                        {
                            float w2 = w * _dice.Range(0.55f, 0.85f);
                            float d2 = d * _dice.Range(0.55f, 0.85f);
                            float x2 = x + _dice.Range(-0.5f, 0.5f) * (w - w2);
                            float z2 = z + _dice.Range(-0.5f, 0.5f) * (d - d2);
                            Add(x2, course, z2, w2, course, d2, 0f);
                            if (_dice.Next() < 0.35f)
                            {
                                float w3 = w2 * _dice.Range(0.6f, 0.85f);
                                float d3 = d2 * _dice.Range(0.6f, 0.85f);
                                Add(x2 + _dice.Range(-0.5f, 0.5f) * (w2 - w3), course * 2f, z2 + _dice.Range(-0.5f, 0.5f) * (d2 - d3), w3, course, d3, 0f);
                            }
                        }
                    }
                }
                Loose(Scaled(12f), course, Mathf.Min(cellLength, cellWidth) * 0.8f);
            }

            /// <summary>
            /// A wall of courses of blocks, highest round 'peak' (a fraction of its length); a
            /// block is only laid where the course below holds it.
            /// </summary>
            private void Wall(float x0, float z0, bool alongX, float length, float thickness, float course, int courses, float peak)
            {
                // 'below' holds the spans laid on the course beneath; the first course stands on
                // one span covering the whole length.
                List<Vector2> below = new List<Vector2> { new Vector2(0f, length) };
                // Stops early once a course lays nothing, since nothing above could be held.
                for (int level = 0; level < courses && below.Count > 0; level++)
                {
                    List<Vector2> laid = new List<Vector2>();
                    float start = 0f;
                    bool first = true;
                    while (start < length - 0.01f)
                    {
                        // Blocks are 1.1 to 1.9 m, but odd courses begin with a 0.5 to 0.8 m block
                        // so joints stagger; a leftover under 0.5 m joins the block before it.
                        float end = Mathf.Min(length, start + (first && level % 2 == 1 ? _dice.Range(0.5f, 0.8f) : _dice.Range(1.1f, 1.9f)));
                        if (length - end < 0.5f) end = length;
                        first = false;
                        float along = (start + end) * 0.5f / length;
                        // Height falls linearly from 'courses' at the peak to 1 at 0.75 of the
                        // length away, plus up to 0.8 of noise, and a block is laid only where
                        // level < height. With 5 courses and peak 0.5, a block at 0.5 reaches 4.2
                        // to 5.8; one at 0.05 reaches 1.8 to 3.4.
                        float height = 1f + (courses - 1) * Mathf.Clamp01(1f - Mathf.Abs(along - peak) / 0.75f) + _dice.Range(-0.8f, 0.8f);
                        // About one in ten inner blocks of the first course is left out, and Held
                        // then leaves the space above it empty.
                        bool gap = level == 0 && start > 0f && end < length && _dice.Next() < 0.1f;
                        if (level < height && !gap && Held(below, start, end))
                        {
                            laid.Add(new Vector2(start, end));
                            float middle = (start + end) * 0.5f;
                            if (alongX)
                            {
                                Add(x0 + middle, level * course, z0, end - start, course, thickness, 0f);
                            }
                            else
                            {
                                Add(x0, level * course, z0 + middle, thickness, course, end - start, 0f);
                            }
                        }
                        start = end;
                    }
                    below = Joined(laid);
                }
            }

            private static bool Held(List<Vector2> below, float start, float end)
            {
                foreach (Vector2 span in below)
                {
                    // A block is held only if one span below covers it whole; the small tolerance
                    // absorbs float error where spans meet.
                    if (span.x <= start + 0.0001f && span.y >= end - 0.0001f) return true;
                }
                return false;
            }

            private static List<Vector2> Joined(List<Vector2> laid)
            {
                List<Vector2> joined = new List<Vector2>();
                foreach (Vector2 span in laid)
                {
                    // 'laid' is in order of start, so touching neighbours merge into one span; a
                    // gap keeps them apart.
                    if (joined.Count > 0 && span.x <= joined[joined.Count - 1].y + 0.0001f)
                    {
                        joined[joined.Count - 1] = new Vector2(joined[joined.Count - 1].x, span.y);
                    }
                    else
                    {
                        joined.Add(span);
                    }
                }
                return joined;
            }

            private void Loose(int count, float course, float thickness)
            {
                Loose(count, course, thickness, -_hw, _hw);
            }

            /// <summary>Loose blocks lying about the plot, turned freely and touching nothing.</summary>
            private void Loose(int count, float course, float thickness, float acrossFrom, float acrossTo)
            {
                // Gives up after 30 tries per wanted block, so a crowded plot can end up with
                // fewer.
                for (int laid = 0, tries = 0; laid < count && tries < count * 30; tries++)
                {
                    float length = _dice.Range(0.8f, 1.4f);
                    float width = thickness * _dice.Range(0.85f, 1f);
                    float yaw = _dice.Range(-50f, 50f);
                    float x = _dice.Range(-_hl, _hl);
                    float z = _dice.Range(acrossFrom, acrossTo);
                    if (InPlot(x, z, length * 0.5f, width * 0.5f, yaw) && !Touches(x, z, length * 0.5f, width * 0.5f, yaw))
                    {
                        Add(x, 0f, z, length, course, width, yaw);
                        laid++;
                    }
                }
            }

            private bool InPlot(float x, float z, float hx, float hz, float yaw)
            {
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector2 point = Turn((corner & 1) == 0 ? -hx : hx, (corner & 2) == 0 ? -hz : hz, yaw);
                    // Every turned corner must stay 0.05 m inside the plot's edges.
                    if (Mathf.Abs(x + point.x) > _hl - 0.05f || Mathf.Abs(z + point.y) > _hw - 0.05f) return false;
                }
                return true;
            }

            private bool Touches(float x, float z, float hx, float hz, float yaw)
            {
                foreach (Stone stone in Stones)
                {
                    // Tested against every stone laid so far, with LooseGap between them.
                    if (Overlap(x, z, yaw, hx, hz, stone.x, stone.z, stone.yaw, stone.w * 0.5f, stone.d * 0.5f, LooseGap)) return true;
                }
                return false;
            }

            private void Add(float x, float bottom, float z, float w, float h, float d, float yaw)
            {
                // 'bottom' is the base height before sinking: bottom 0 and h 0.6 give y = 0.2. The
                // shade draw also advances the dice, so every Add shifts all later draws.
                Stones.Add(new Stone
                {
                    x = x,
                    y = bottom - FloorSink + h * 0.5f,
                    z = z,
                    yaw = yaw,
                    w = w,
                    h = h,
                    d = d,
                    shade = _dice.Int(3)
                });
            }
        }

        /// <summary>A seeded stream of numbers between 0 and 1.</summary>
        private sealed class Dice
        {
            private readonly int _seed;
            private int _salt;

            public Dice(int seed)
            {
                _seed = seed;
            }

            public float Next()
            {
                // Each value depends only on the seed and how many draws came before it.
                _salt++;
                return StoneWear.Random01(_seed, _salt);
            }

            public float Range(float from, float to)
            {
                return from + (to - from) * Next();
            }

            public int Int(int count)
            {
                // Returns 0 to count - 1; the Min keeps a draw of exactly 1 in range, and counts
                // of 1 or less give 0.
                if (count > 1) return Mathf.Min(count - 1, (int)(Next() * count));
                return 0;
            }
        }
    }
}
