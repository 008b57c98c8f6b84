/*
 * Geometry helpers for measuring the lowest ground under a circular footprint. IncludeVertex
 * lowers a running minimum with finite grid heights inside the circle, and SampleBoundary does the
 * same for points around its rim.
 */
using System;

namespace ClanWars.Client
{
    public static class ShieldGround
    {
        public const float SourceRadius = 6f;
        public const float BoundarySampleSpacing = 1f;

        public static float UniformScale(float configuredRadius) => configuredRadius / SourceRadius;

        public static float RootHeight(float footprintMinimum) => footprintMinimum;

        public static bool IncludeVertex(float radius, float x, float z, float height, ref float minimum)
        {
            // The small tolerance keeps vertices lying right on the rim inside despite float
            // error.
            if (x * x + z * z > radius * radius + 0.001f) return false;
            if (float.IsNaN(height) || float.IsInfinity(height)) return false;
            if (height < minimum) minimum = height;
            return true;
        }

        public static bool SampleBoundary(float radius, Func<float, float, float?> heightAtOffset,
            ref float minimum, bool skipUnloaded = false)
        {
            if (radius <= 0f || heightAtOffset == null) return false;
            // Roughly one sample per metre of circumference, and never fewer than 8. Radius 50
            // gives 315 samples.
            int samples = Math.Max(8, (int)Math.Ceiling(2d * Math.PI * radius / BoundarySampleSpacing));
            for (int i = 0; i < samples; i++)
            {
                double angle = 2d * Math.PI * i / samples;
                float? height = heightAtOffset((float)(Math.Cos(angle) * radius),
                    (float)(Math.Sin(angle) * radius));
                if (height == null || float.IsNaN(height.Value) || float.IsInfinity(height.Value))
                {
                    // By default, one missing height fails the whole rim; with skipUnloaded, it is
                    // skipped.
                    if (!skipUnloaded) return false;
                    continue;
                }
                if (height.Value < minimum) minimum = height.Value;
            }
            return true;
        }
    }
}
