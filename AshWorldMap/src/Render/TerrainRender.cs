using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Godot;

namespace AshWorldMap.Render
{
    // ═════════════════════ Sector grid (pure) ═════════════════════

    /// <summary>Square world sectors of <c>SectorSize</c>; the active ring holds (2R+1)² sectors around the camera.
    /// Pure index math, unit-testable.</summary>
    public sealed class SectorGrid
    {
        /// <summary>
        /// Stored size is always positive: a zero or negative size becomes 1, so the divisions in
        /// WorldToSector never divide by zero.
        /// </summary>
        private readonly float _sectorSize;
        private readonly int _ringRadius;

        public SectorGrid(float sectorSize, int ringRadius)
        {
            _sectorSize = sectorSize <= 0f ? 1f : sectorSize;
            // A negative radius becomes 0, so the ring is at least the camera's own sector.
            _ringRadius = Mathf.Max(0, ringRadius);
        }

        public float SectorSize
        {
            get { return _sectorSize; }
        }

        public int RingRadius
        {
            get { return _ringRadius; }
        }

        public SectorCoord WorldToSector(Vector3 worldPos)
        {
            // FloorToInt rather than truncation, so negative positions map to the sector below.
            // With size 64, x = -1 gives sector -1, not 0, and sector 0 covers 0 up to but not
            // including 64.
            return new SectorCoord(Mathf.FloorToInt(worldPos.X / _sectorSize), Mathf.FloorToInt(worldPos.Z / _sectorSize));
        }

        public Vector3 SectorOrigin(SectorCoord c)
        {
            return new Vector3(c.X * _sectorSize, 0f, c.Z * _sectorSize);
        }

        public Vector3 SectorCenter(SectorCoord c)
        {
            return new Vector3((c.X + 0.5f) * _sectorSize, 0f, (c.Z + 0.5f) * _sectorSize);
        }

        /// <summary>Fills outSet with the (2R+1)² sector coords around the camera.</summary>
        public void ComputeActiveRing(Vector3 cameraPos, HashSet<SectorCoord> outSet)
        {
            // The set is cleared first, so the result never keeps sectors from a previous call.
            // With R = 2 it then holds 5 × 5 = 25 coords.
            outSet.Clear();
            SectorCoord center = WorldToSector(cameraPos);
            for (int dz = -_ringRadius; dz <= _ringRadius; dz++)
            {
                for (int dx = -_ringRadius; dx <= _ringRadius; dx++)
                {
                    outSet.Add(new SectorCoord(center.X + dx, center.Z + dz));
                }
            }
        }
    }

    // ═════════════════════ TerrainBaker — whole-window drivers + climate + biome ═════════════════════

    /// <summary>Pure terrain science: sample the height field ONCE for the whole window into flat driver arrays (raw and
    /// smoothed height, slope, curvature, water-distance, flow, latitude/elevation temperature, moisture, orographic shadow)
    /// plus a biome-ID array. Indexing is [row][col] with col = x along world +X and row = z along world +Z; every array is
    /// N*N. No Godot draw calls — pure data so it is unit-testable and deterministic.</summary>
    public static class TerrainBaker
    {
        private const float MoistureBudget = 1f;
        private const float DepositionRate = 1f; // rain lost per unit upslope climb of the smoothed surface
        private const uint MacroNoiseSeed = 0xA5_3C_9D_11;

        public static BakedTerrain Bake(HeightField hf, TerrainConfig cfg, float halfExtent, int segments)
        {
            // The lattice has one more point per side than segments, so both edges are sampled.
            // With segments = 128 that is n = 129 and 16641 cells.
            int n = segments + 1; // lattice points per side
            // This is world spacing between lattice points. With halfExtent = 256 and 128
            // segments, step = 4 units, and col 0 sits at x = -256.
            float step = halfExtent * 2f / segments;
            float amp = hf.Amplitude;
            // Sea level is given as a fraction of the height amplitude. With amp = 16 and 0.14 it
            // is 2.24 world units.
            float seaLevelWorld = cfg.SeaLevelFrac * amp;
            int count = n * n;

            // ---- A. raw height field, sampled once for the whole window
            float[] hr = new float[count];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float x = -halfExtent + col * step;
                    float z = -halfExtent + row * step;
                    hr[row * n + col] = hf.Height(x, z);
                }
            }

            // ---- B. Hs: driver-input smoothing. Slope + flow use Hs so surface noise changes neither slope-driven
            //        ground assignment nor flow direction.
            float[] hs = SeparableBlur(hr, n, cfg.DriverSmoothRadius);

            // ---- B2. water mask from the RAW height
            bool[] water = new bool[count];
            for (int i = 0; i < count; i++)
            {
                // The mask reads the raw height so the shoreline follows the unsmoothed surface;
                // the shader's crisp water test also compares raw world height with sea_level.
                water[i] = hr[i] < seaLevelWorld;
            }

            // ---- C. first-derivative slope (deg) + second-derivative curvature from the smoothed surface
            float[] slopeDeg = new float[count];
            float[] slope01 = new float[count];
            float[] curv = new float[count];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    // Idx clamps out-of-range indices to the border. Edge cells therefore use a
                    // one-sided difference over a 2·step span, which halves their gradient
                    // compared with a true one-sided slope.
                    float hE = hs[Idx(col + 1, row, n)], hW = hs[Idx(col - 1, row, n)];
                    float hN = hs[Idx(col, row - 1, n)], hS = hs[Idx(col, row + 1, n)];
                    float gx = (hE - hW) / (2f * step);
                    float gz = (hS - hN) / (2f * step);
                    float grad = Mathf.Sqrt(gx * gx + gz * gz);
                    // Slope angle is atan of the gradient magnitude. A gradient of 1 (45° rise)
                    // gives 45°, and 0.5 gives about 26.6°, just above the default rock threshold
                    // of 26.
                    slopeDeg[i] = Mathf.RadToDeg(Mathf.Atan(grad));
                    slope01[i] = Mathf.Clamp(grad / Mathf.Max(0.001f, cfg.SlopeVizMaxGradient), 0f, 1f);
                    // This is the 5-point discrete Laplacian. A positive value means the
                    // neighbours average higher than the cell, so the cell sits in a concave
                    // hollow. Only positive values add wetness in step G.
                    float lap = (hW + hE + hN + hS - 4f * hs[i]) / (step * step);
                    // The value is scaled by amplitude, then clamped to -1..1 so one steep pit
                    // cannot dominate the moisture sum.
                    curv[i] = Mathf.Clamp(lap * amp * 0.5f, -1f, 1f);
                }
            }

            // ---- D. distance to the nearest water cell (chamfer DT) → beaches + moisture falloff
            float[] dist = ChamferDistanceToWater(water, n, step);
            float[] dist01 = new float[count];
            for (int i = 0; i < count; i++)
            {
                // The falloff is floored at 1 so a zero or negative config value cannot divide by
                // zero. With the default 70, a cell 35 units from water gets 0.5.
                dist01[i] = Mathf.Clamp(dist[i] / Mathf.Max(1f, cfg.WaterMoistureFalloff), 0f, 1f);
            }

            // ---- E. flow accumulation (each cell passes its budget to its lowest lower neighbour on the smoothed height)
            float[] flow01 = FlowAccumulation(hs, n);

            // ---- F. temperature t1 = latitude (hot at the first row → cold at the last row) − lapse·elevation
            float[] temp01 = new float[count];
            for (int row = 0; row < n; row++)
            {
                // Guards n = 1, where row / (n - 1) would divide by zero.
                float zt = n <= 1 ? 0.5f : row / (float)(n - 1);           // 0 = first row (hot), 1 = last row (cold)
                float lat = Mathf.Lerp(1f, 0f, zt);
                // Strength blends latitude toward a flat 0.5. At 1 the range is 1..0 across rows;
                // at 0.5 it is 0.75..0.25.
                float lat01 = lat * cfg.LatitudeGradientStrength + 0.5f * (1f - cfg.LatitudeGradientStrength);
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    // Only height above sea level cools, so underwater cells keep their latitude
                    // value. With lapse 0.045, a cell 10 units above sea loses 0.45.
                    temp01[i] = lat01 - cfg.LapseRatePerUnit * Mathf.Max(0f, hr[i] - seaLevelWorld);
                }
            }
            // Min-max normalisation stretches the result to 0..1 over this window. The climate
            // thresholds are therefore relative to the window, not absolute temperatures.
            float[] t1 = Normalize(temp01);

            // ---- G. moisture m1 = water proximity + orographic sweep + flow wetness + curvature wetness + decorrelating noise
            float[] oro01 = OrographicSweep(hs, n, step, cfg.WindDirDeg);
            float[] moisture = new float[count];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    float wx = -halfExtent + col * step;
                    float wz = -halfExtent + row * step;
                    float waterWet = cfg.WaterMoistureStrength * (1f - dist01[i]);
                    // Noise in 0..1 is remapped to -1..1 so it can both raise and lower moisture.
                    float macro = (MacroNoise(wx, wz, cfg.MacroNoiseScale) - 0.5f) * 2f;
                    moisture[i] = waterWet
                        + cfg.OrographicStrength * oro01[i]
                        + cfg.FlowWetnessWeight * flow01[i]
                        + cfg.CurvatureWetnessWeight * Mathf.Max(0f, curv[i])
                        + cfg.MacroNoiseStrength * macro;
                }
            }
            // Like t1, moisture is rescaled to 0..1 per window, so the climate edges compare
            // against the relative ranking within the window.
            float[] m1 = Normalize(moisture);

            // ---- H. biome IDs from the climate table, then overrides in order water > beach > river > rock > snow
            Biome[] biomes = new Biome[count];
            for (int i = 0; i < count; i++)
            {
                float t1v = t1[i], m1v = m1[i];
                Biome id = BiomeTable.Climate(t1v, m1v, cfg);
                // Colder cells have a lower snowline. With base 0.90, shift 0.22 and amp 16, t1 =
                // 1 puts it at 14.4 and t1 = 0 puts it at 10.88.
                float snowline = (cfg.SnowlineBaseFrac - cfg.SnowlineTempShiftFrac * (1f - t1v)) * amp;

                // The order of these tests is the priority, and only the first match applies.
                // Reordering changes which biome wins, for example a steep shore would become Rock
                // instead of Beach.
                if (water[i]) { id = Biome.Water; }
                else if (dist[i] <= cfg.BeachMaxDist && slopeDeg[i] <= cfg.BeachMaxSlopeDeg) { id = Biome.Beach; }
                else if (flow01[i] >= cfg.RiverFlowThreshold && slopeDeg[i] <= cfg.RiverMaxSlopeDeg) { id = Biome.River; }
                else if (slopeDeg[i] > cfg.SlopeRockThresholdDeg) { id = Biome.Rock; }
                else if (hr[i] > snowline) { id = Biome.Snow; }
                biomes[i] = id;
            }

            return new BakedTerrain(n, halfExtent, step, amp, seaLevelWorld, hr, hs, slopeDeg, slope01, curv, dist, dist01, flow01, t1, m1, oro01, water, biomes);
        }

        private static int Idx(int i, int j, int n)
        {
            // Clamps out-of-range indices to the nearest border cell. The blur and derivatives
            // rely on this to read past the edges without bounds checks.
            if (i < 0) { i = 0; } else if (i >= n) { i = n - 1; }
            if (j < 0) { j = 0; } else if (j >= n) { j = n - 1; }
            return j * n + i;
        }

        private static float[] SeparableBlur(float[] src, int n, int radius)
        {
            // A radius of 0 or less returns a copy, not the input, so callers never share an array
            // with the raw height.
            if (radius <= 0) { return (float[])src.Clone(); }
            float[] tmp = (float[])src.Clone();
            float[] dst = new float[src.Length];
            // Two passes of a box blur, each horizontal then vertical, approximate a smoother,
            // near-Gaussian kernel of width 2·radius+1.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int row = 0; row < n; row++)
                {
                    for (int col = 0; col < n; col++)
                    {
                        float sum = 0f; int cnt = 0;
                        for (int k = -radius; k <= radius; k++) { sum += tmp[Idx(col + k, row, n)]; cnt++; }
                        dst[row * n + col] = sum / cnt;
                    }
                }
                // Swapping buffers makes the next read see this stage's output. After each
                // vertical stage the latest result is in tmp, which is why tmp is returned.
                float[] sw = dst; dst = tmp; tmp = sw;
                for (int row = 0; row < n; row++)
                {
                    for (int col = 0; col < n; col++)
                    {
                        float sum = 0f; int cnt = 0;
                        for (int k = -radius; k <= radius; k++) { sum += tmp[Idx(col, row + k, n)]; cnt++; }
                        dst[row * n + col] = sum / cnt;
                    }
                }
                float[] sw2 = dst; dst = tmp; tmp = sw2;
            }
            return tmp;
        }

        /// <summary>2-pass chamfer distance transform to the nearest water cell, in world units. No water anywhere → everything
        /// is "very far", so beaches/moisture fall through cleanly instead of dividing by zero.</summary>
        private static float[] ChamferDistanceToWater(bool[] water, int n, float step)
        {
            float[] d = new float[water.Length];
            bool anyWater = false;
            // 1e9 stands for "unreached" before the passes spread real distances from the water
            // cells.
            for (int i = 0; i < d.Length; i++) { bool w = water[i]; d[i] = w ? 0f : 1e9f; anyWater |= w; }
            // With no water, the passes are skipped and every cell stays 1e9. Dist01 then clamps
            // to 1 and the beach test never matches.
            if (!anyWater) { for (int i = 0; i < d.Length; i++) { d[i] = 1e9f; } return d; }

            float axial = step;
            // Diagonal cost is step·√2. This 2-pass, 8-neighbour chamfer slightly overestimates
            // true Euclidean distance along off-axis directions.
            float diag = step * 1.4142135f;
            // forward pass
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    float best = d[i];
                    if (col > 0) { best = Mathf.Min(best, d[i - 1] + axial); }
                    if (row > 0) { best = Mathf.Min(best, d[i - n] + axial); }
                    if (col > 0 && row > 0) { best = Mathf.Min(best, d[i - n - 1] + diag); }
                    if (col < n - 1 && row > 0) { best = Mathf.Min(best, d[i - n + 1] + diag); }
                    d[i] = best;
                }
            }
            // backward pass
            for (int row = n - 1; row >= 0; row--)
            {
                for (int col = n - 1; col >= 0; col--)
                {
                    int i = row * n + col;
                    float best = d[i];
                    if (col < n - 1) { best = Mathf.Min(best, d[i + 1] + axial); }
                    if (row < n - 1) { best = Mathf.Min(best, d[i + n] + axial); }
                    if (col < n - 1 && row < n - 1) { best = Mathf.Min(best, d[i + n + 1] + diag); }
                    if (col > 0 && row < n - 1) { best = Mathf.Min(best, d[i + n - 1] + diag); }
                    d[i] = best;
                }
            }
            return d;
        }

        /// <summary>Visit cells highest-first; each pours its accumulated rain into its lowest neighbour that is lower than
        /// itself, so budget only flows downhill. log1p squash then normalize across the window.</summary>
        private static float[] FlowAccumulation(float[] hs, int n)
        {
            int count = n * n;
            float[] acc = new float[count];
            for (int i = 0; i < count; i++) { acc[i] = 1f; } // each cell contributes 1 unit of rain

            int[] order = new int[count];
            for (int i = 0; i < count; i++) { order[i] = i; }
            // Sorting highest-first means every cell has received all inflow from higher
            // neighbours before it pours onward. Any other order would drop part of the
            // accumulated flow.
            Array.Sort(order, (x, y) => hs[y].CompareTo(hs[x])); // highest-first pour order
            for (int k = 0; k < count; k++)
            {
                int i = order[k];
                int col = i % n, row = i / n;
                // lo starts at the cell's own height, so only strictly lower neighbours qualify.
                // Pits and flat cells pass nothing on and keep their total.
                int best = -1; float lo = hs[i];
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dc == 0 && dr == 0) { continue; }
                        int cc = col + dc, rr = row + dr;
                        if (cc < 0 || rr < 0 || cc >= n || rr >= n) { continue; }
                        int j = rr * n + cc;
                        if (hs[j] < lo) { lo = hs[j]; best = j; }
                    }
                }
                // The whole accumulated total goes to a single steepest-descent neighbour (D8
                // routing).
                if (best >= 0) { acc[best] += acc[i]; }
            }
            // log-squash + normalize
            float maxA = 1f;
            for (int i = 0; i < count; i++) { if (acc[i] > maxA) { maxA = acc[i]; } }
            float denom = Mathf.Log(1f + maxA);
            float[] flow = new float[count];
            // log1p compresses the long tail of large catchments. With maxA = 1000, a cell holding
            // 31 maps to ln(32)/ln(1001), about 0.50.
            for (int i = 0; i < count; i++) { flow[i] = denom <= 0f ? 0f : Mathf.Log(1f + acc[i]) / denom; }
            return flow;
        }

        /// <summary>One pass sweeping along the dominant wind axis, carrying a moisture budget. Rain is deposited in proportion
        /// to the local upslope climb and lost from the budget, so windward slopes get wet and leeward ones fall into shadow.
        /// Tweaking <c>WindDirDeg</c> in TerrainConfig rotates the entire windward/leeward pattern.</summary>
        private static float[] OrographicSweep(float[] hs, int n, float step, float windDeg)
        {
            int count = n * n;
            float rad = Mathf.DegToRad(windDeg);
            // The wind vector in grid space points in the direction the sweep travels. 50° gives
            // roughly (0.64, 0.77), so it moves toward +col and +row.
            float wx = Mathf.Cos(rad), wz = Mathf.Sin(rad);
            int stepCol = wx >= 0f ? 1 : -1;
            int stepRow = wz >= 0f ? 1 : -1;
            float axisX = Mathf.Abs(wx), axisZ = Mathf.Abs(wz);
            // Floored so the weighted averages below never divide by zero.
            float denom = Mathf.Max(0.0001f, axisX + axisZ);

            float[] budget = new float[count];
            float[] dep = new float[count];

            int[] idx = new int[count];
            for (int i = 0; i < count; i++) { idx[i] = i; }
            // Cells are processed in order of their projection on the wind vector. Upwind
            // neighbours along each axis then have a smaller projection and are already finished
            // when read.
            Array.Sort(idx, (a, b) =>
            {
                float proj = (a % n) * wx + (a / n) * wz;
                float projB = (b % n) * wx + (b / n) * wz;
                return proj.CompareTo(projB);
            });

            for (int k = 0; k < count; k++)
            {
                int i = idx[k];
                int col = i % n, row = i / n;
                int pc = col - stepCol, pz = row - stepRow;
                bool colValid = pc >= 0 && pc < n;
                bool rowValid = pz >= 0 && pz < n;
                // Neighbours outside the grid count as a full budget of 1, so air enters each
                // upwind edge saturated.
                float upB = colValid ? budget[row * n + pc] : 1f;
                float upB2 = rowValid ? budget[pz * n + col] : 1f;
                // Outside the grid, the neighbour height is taken as the cell's own height, so
                // boundary cells see no climb.
                float upH = colValid ? hs[row * n + pc] : hs[i];
                float upH2 = rowValid ? hs[pz * n + col] : hs[i];

                // Upwind budget and height are blended by how much the wind aligns with each axis.
                // Pure +X wind uses only the column neighbour.
                float avgUp = (axisX * upB + axisZ * upB2) / denom;
                float avgUpH = (axisX * upH + axisZ * upH2) / denom;
                float climb = Mathf.Max(0f, hs[i] - avgUpH);
                float dp = avgUp * climb; // rain lost proportional to the upslope climb along the wind axis
                dep[i] = dp;
                // The budget can only fall and is floored at 0. Downwind of a ridge, deposition
                // stays low until the air crosses water-free terrain again, which is how the rain
                // shadow appears.
                budget[i] = Mathf.Max(0f, avgUp - DepositionRate * dp);
            }
            // Deposition is normalised per window. A perfectly flat window gives 0.5 everywhere.
            return Normalize(dep);
        }

        /// <summary>Low-frequency 2D value noise from a deterministic hash lattice.</summary>
        private static float MacroNoise(float x, float z, float scale)
        {
            float fx = x * scale, fz = z * scale;
            int x0 = Mathf.FloorToInt(fx), z0 = Mathf.FloorToInt(fz);
            // Smoothstep weights remove visible creases at lattice lines, compared with plain
            // linear interpolation.
            float tx = Smooth(fx - x0), tz = Smooth(fz - z0);
            float v00 = Lattice(x0, z0), v10 = Lattice(x0 + 1, z0), v01 = Lattice(x0, z0 + 1), v11 = Lattice(x0 + 1, z0 + 1);
            return Mathf.Lerp(Mathf.Lerp(v00, v10, tx), Mathf.Lerp(v01, v11, tx), tz);
        }

        private static float Smooth(float t) { return t * t * (3f - 2f * t); }

        /// <summary>
        /// The low 24 bits of the hash are divided by 2^24, giving a lattice value in [0, 1).
        /// </summary>
        private static float Lattice(int xi, int zi) { return (Hash((uint)xi, (uint)zi, MacroNoiseSeed) & 0xFFFFFFUL) / 16777216f; }

        /// <summary>
        /// Three inputs are mixed with large odd multipliers, then finalised with
        /// shift-xor-multiply steps, so neighbouring lattice points give uncorrelated values.
        /// </summary>
        private static ulong Hash(ulong a, ulong b, ulong c)
        {
            ulong x = a * 11400714819323198485UL
                ^ b * 14029467366897019727UL
                ^ c * 1609587929392839161UL;
            ulong z = (x ^ (x >> 30)) * 13787848793156543929UL;
            ulong y = (z ^ (z >> 27)) * 10723151780598845931UL;
            return y ^ (y >> 31);
        }

        private static float[] Normalize(float[] src)
        {
            float minV = float.MaxValue, maxV = float.MinValue;
            for (int i = 0; i < src.Length; i++) { if (src[i] < minV) { minV = src[i]; } if (src[i] > maxV) { maxV = src[i]; } }
            float[] dst = new float[src.Length];
            float range = maxV - minV;
            // A nearly constant field maps to 0.5 instead of dividing by a tiny range.
            if (range <= 1e-6f) { for (int i = 0; i < dst.Length; i++) { dst[i] = 0.5f; } return dst; }
            for (int i = 0; i < dst.Length; i++) { dst[i] = (src[i] - minV) / range; }
            return dst;
        }
    }

    /// <summary>Pure terrain science output: every per-cell driver and the biome-ID array. Indexing is row*N+col with col=x along +X and row=z along +Z.</summary>
    public sealed class BakedTerrain
    {
        public readonly int N;
        public readonly float Half;
        public readonly float Step;
        public readonly float Amplitude;
        public readonly float SeaLevel;
        public readonly float[] H;          // raw height
        public readonly float[] Hs;         // driver-input smoothed height
        public readonly float[] SlopeDeg;   // degrees
        public readonly float[] Slope01;    // 0..1 from SlopeVizMaxGradient
        public readonly float[] Curv;       // -1..1, + = convex, - = concave
        public readonly float[] Dist;       // world units to nearest water
        public readonly float[] Dist01;     // Dist / WaterMoistureFalloff, clamped 0..1
        public readonly float[] Flow01;     // 0..1, log1p-squashed and normalized across the window
        public readonly float[] Temp01;     // latitude × altitude temperature 0..1
        public readonly float[] Moist01;    // moisture 0..1
        public readonly float[] Oro01;      // orographic deposition 0..1 (high on the windward slope in the dominant wind direction)
        public readonly bool[] Water;
        public readonly Biome[] Biomes;

        public BakedTerrain(int n, float half, float step, float amp, float sea,
            float[] h, float[] hs, float[] slopeDeg, float[] slope01, float[] curv, float[] dist, float[] dist01,
            float[] flow01, float[] temp01, float[] moist01, float[] oro01, bool[] water, Biome[] biomes)
        {
            N = n; Half = half; Step = step; Amplitude = amp; SeaLevel = sea;
            H = h; Hs = hs; SlopeDeg = slopeDeg; Slope01 = slope01; Curv = curv; Dist = dist; Dist01 = dist01;
            Flow01 = flow01; Temp01 = temp01; Moist01 = moist01; Oro01 = oro01;
            Water = water; Biomes = biomes;
        }

        public int Count { get { return N * N; } }

        private void Cell(float x, float z, out int i, out int j)
        {
            // Cell picks the nearest lattice point, so discrete fields such as biome and water do
            // not blend across cells. Positions outside the window clamp to the border.
            float fi = (x + Half) / Step, fj = (z + Half) / Step;
            i = Mathf.Clamp(Mathf.RoundToInt(fi), 0, N - 1);
            j = Mathf.Clamp(Mathf.RoundToInt(fj), 0, N - 1);
        }

        private float Bilinear(float[] f, float x, float z)
        {
            // The clamp upper bound sits just under N - 1, so i0 is at most N - 2 and tx stays
            // below 1 at the far edge.
            float fi = Mathf.Clamp((x + Half) / Step, 0f, N - 1.001f);
            float fj = Mathf.Clamp((z + Half) / Step, 0f, N - 1.001f);
            int i0 = (int)fi, j0 = (int)fj;
            int i1 = Mathf.Min(i0 + 1, N - 1), j1 = Mathf.Min(j0 + 1, N - 1);
            float tx = fi - i0, tz = fj - j0;
            float a = Mathf.Lerp(f[j0 * N + i0], f[j0 * N + i1], tx);
            float b = Mathf.Lerp(f[j1 * N + i0], f[j1 * N + i1], tx);
            return Mathf.Lerp(a, b, tz);
        }

        public Biome BiomeAt(float x, float z) { int i, j; Cell(x, z, out i, out j); return Biomes[j * N + i]; }
        public bool WaterAt(float x, float z) { int i, j; Cell(x, z, out i, out j); return Water[j * N + i]; }
        public float HeightAt(float x, float z) { return Bilinear(H, x, z); }
        public float Moist01At(float x, float z) { return Bilinear(Moist01, x, z); }
        public float Temp01At(float x, float z) { return Bilinear(Temp01, x, z); }
        public float Slope01At(float x, float z) { return Bilinear(Slope01, x, z); }
        public float SlopeDegAt(float x, float z) { return Bilinear(SlopeDeg, x, z); }
        public float Flow01At(float x, float z) { return Bilinear(Flow01, x, z); }
        public float Dist01At(float x, float z) { return Bilinear(Dist01, x, z); }

        /// <summary>Stable FNV-1a digest over the biome, moisture and temperature fields, so any drift in the science shows as a
        /// different hash.</summary>
        public ulong Digest()
        {
            // These are the standard 64-bit FNV-1a offset basis and prime.
            ulong d = 0xcbf29ce484222325UL;
            for (int i = 0; i < Biomes.Length; i++)
            {
                d = (d ^ (byte)Biomes[i]) * 1099511628211UL;
                // Moisture and temperature are quantised to one byte each, so drift smaller than
                // 1/255 does not change the digest.
                d = (d ^ (byte)(Moist01[i] * 255f)) * 1099511628211UL;
                d = (d ^ (byte)(Temp01[i] * 255f)) * 1099511628211UL;
            }
            return d;
        }
    }

    // ═════════════════════ TerrainConfig — tunable knobs, one place ═════════════════════

    /// <summary>Every slider/constant lives here; defaults reproduce the intended look.</summary>
    public sealed class TerrainConfig
    {
        // ---- vertical drivers (fraction of Amplitude unless noted)
        public float SeaLevelFrac = 0.14f;                  // water below this
        public float SlopeRockThresholdDeg = 26f;           // above this → Rock
        public float SlopeTriplanarBlendRangeDeg = 12f;
        public float SnowlineBaseFrac = 0.90f;              // snowfield above snowline_base − snowline_shift*(1 − t1)
        public float SnowlineTempShiftFrac = 0.22f;

        // ---- override thresholds
        public float BeachMaxDist = 6f;                     // world units
        public float BeachMaxSlopeDeg = 9f;
        public float RiverFlowThreshold = 0.62f;
        public float RiverMaxSlopeDeg = 24f;

        // ---- temperature/lapse (t1 = lat − lapse·elevation)
        public float LatitudeGradientStrength = 1.0f;
        public float LapseRatePerUnit = 0.045f;

        // ---- orographic shadow + moisture (m1 = water + orographic + flow + curvature + noise)
        public float WindDirDeg = 50f;
        public float OrographicStrength = 1.0f;
        public float WaterMoistureStrength = 0.85f;
        public float WaterMoistureFalloff = 70f;            // world units, not cells
        public float FlowWetnessWeight = 0.35f;
        public float CurvatureWetnessWeight = 0.15f;
        public float MacroNoiseScale = 0.010f;
        public float MacroNoiseStrength = 0.22f;

        // ---- climate matrix thresholds (t1/m1 ∈ [0,1])
        public float TempColdEdge = 0.40f;
        public float TempHotEdge = 0.68f;
        public float MoistDryEdge = 0.38f;
        public float MoistWetEdge = 0.66f;

        // ---- smoothing + viz
        public int DriverSmoothRadius = 2;
        public float SlopeVizMaxGradient = 1.2f;
        public float EdgeNoiseAmplitude = 0.15f;
    }

    // ═════════════════════ TerrainSplat — triplanar texture-splat material (Godot) ═════════════════════

    /// <summary>A per-vertex biome-ID CONTROL texture + a biome-layer TEXTURE2DARRAY (1 layer/biome, loaded from PNG files next
    /// to the mod) drive a triplanar blend, with dual-scale detiling, an edge-noise jitter on the biome lookup, and water/slope/
    /// snowline override rules recomputed crisp per-fragment in the shader. Built ONCE from the BakedTerrain.</summary>
    public static class TerrainSplat
    {
        /// <summary>
        /// The array position is the layer index the shader samples, so it must match the numeric
        /// Biome values. The shader's hard-coded 9 to 13 (water, beach, river, rock, snow) depend
        /// on this order too.
        /// </summary>
        private static readonly string[] BiomeLayers = new string[] { "tundra_01", "moss_rock_01", "snow_packed_01", "plains_dry_01", "grass_wild_01", "forest_floor_01", "sand_desert_01", "savanna_01", "grass_wild_03", "mud_01", "beach_01", "mud_01", "rock_mountain_01", "snow_fresh_01" };

        public static ShaderMaterial GetMaterial(BakedTerrain bt, TerrainConfig cfg)
        {
            Texture2DArray arr = BuildBiomeArray();
            // A null result means the caller gets no material, and the missing-layer log notes a
            // fall back to vertex colour.
            if (arr == null) { return null; }
            ShaderMaterial mat = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
            mat.SetShaderParameter("biome_arr", arr);
            mat.SetShaderParameter("control_tex", BuildControl(bt));
            mat.SetShaderParameter("light_dir", new Vector3(0.5f, 0.34f, 0.6f).Normalized());
            mat.SetShaderParameter("ambient", 0.42f);
            mat.SetShaderParameter("sun_strength", 0.85f);
            mat.SetShaderParameter("tex_scale", 0.16f);
            mat.SetShaderParameter("detile_blend", 0.32f);
            mat.SetShaderParameter("edge_noise", 0.004f);
            mat.SetShaderParameter("mood_tint", new Vector3(0.92f, 0.94f, 1.0f));
            mat.SetShaderParameter("desaturate", 0.18f);
            // crisp-override parameters (mirror the bake rules, evaluated per-fragment in world space)
            float amplitude = bt.Amplitude;
            mat.SetShaderParameter("amplitude", amplitude);
            mat.SetShaderParameter("sea_level", bt.SeaLevel);
            // The snowline is passed in world units, matching the bake formula: snow_base −
            // snow_shift·(1 − temp).
            mat.SetShaderParameter("snow_base", cfg.SnowlineBaseFrac * amplitude);
            mat.SetShaderParameter("snow_shift", cfg.SnowlineTempShiftFrac * amplitude);
            // The shader compares normal.y with this cosine. A 26° threshold gives about 0.899,
            // and flatter normals have a larger y.
            mat.SetShaderParameter("rock_cos", Mathf.Cos(Mathf.DegToRad(cfg.SlopeRockThresholdDeg)));
            return mat;
        }

        private static ImageTexture BuildControl(BakedTerrain bt)
        {
            int n = bt.N;
            Image img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    // R stores the biome ID divided by 255, and the shader reverses it with
                    // floor(r·255 + 0.5). This only round-trips IDs from 0 to 255 in an Rgba8
                    // image.
                    img.SetPixel(col, row, new Color((int)bt.Biomes[i] / 255f, bt.Temp01[i], bt.Moist01[i], bt.Slope01[i]));
                }
            }
            return ImageTexture.CreateFromImage(img);
        }

        private static Texture2DArray BuildBiomeArray()
        {
            Godot.Collections.Array<Image> layers = new Godot.Collections.Array<Image> { };
            foreach (string name in BiomeLayers)
            {
                string path = ModFilePath("biome/" + name + ".png");
                if (!System.IO.File.Exists(path)) { WorldMapRenderLog.Log("terrain splat: biome layer MISSING " + name); continue; }
                Image img = Image.LoadFromFile(path);
                if (img == null) { continue; }
                // Every layer is forced to 1024² RGB8 because a texture array needs matching sizes
                // and formats across layers.
                if (img.GetWidth() != 1024 || img.GetHeight() != 1024) { img.Resize(1024, 1024, Image.Interpolation.Lanczos); }
                img.Convert(Image.Format.Rgb8);
                img.GenerateMipmaps();
                layers.Add(img);
            }
            // Missing layers are skipped above. Any shortfall would shift layer indices, so the
            // array is abandoned instead.
            if (layers.Count != BiomeLayers.Length) { WorldMapRenderLog.Log("terrain splat: only " + layers.Count + "/" + BiomeLayers.Length + " biome layers — falling back to vertex colour"); return null; }
            Texture2DArray arr = new Texture2DArray();
            Godot.Error e = arr.CreateFromImages(layers);
            if (e != Godot.Error.Ok) { WorldMapRenderLog.Log("terrain splat: texture-array build err " + e); return null; }
            return arr;
        }

        private static string ModFilePath(string fileName)
        {
            // The path resolves one directory above the executing assembly's folder.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "..", fileName));
        }

        // Godot spatial shader: reads the per-vertex biome control (R=idx, G=temp, B=moist, A=slope01), does triplanar texture-array
        // sampling with dual-scale detiling, and jitters the biome lookup with edge noise. Water, rock and snow overrides are
        // recomputed crisp in the fragment from its own world position + normal; beach/river still win over rock/snow.
        private const string ShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform sampler2DArray biome_arr : source_color, filter_linear_mipmap_anisotropic;
uniform sampler2D control_tex : filter_nearest;   // R=biome idx/255  G=temp  B=moist  A=slope01
uniform vec3  light_dir = vec3(0.45, 0.55, 0.62);
uniform float ambient = 0.42;
uniform float sun_strength = 0.85;
uniform float tex_scale = 0.16;
uniform float detile_blend = 0.32;
uniform float edge_noise = 0.004;
uniform vec3  mood_tint = vec3(0.92, 0.94, 1.0);
uniform float desaturate = 0.18;

// full-res crisp override thresholds (mirror the bake)
uniform float amplitude = 16.0;
uniform float sea_level = 1.6;
uniform float snow_base = 14.4;
uniform float snow_shift = 3.5;
uniform float rock_cos = 0.90;

varying vec3 v_world;
varying vec3 v_normal;
varying vec2 v_uv;

void vertex() {
    v_world  = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
    v_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
    v_uv     = UV;
}

float hash2(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }

vec3 triplanar(vec3 p, vec3 wn, float layer, float scale) {
    vec3 w = abs(wn);
    w /= (w.x + w.y + w.z + 1e-4);
    vec3 cx = texture(biome_arr, vec3(p.yz * scale, layer)).rgb;
    vec3 cy = texture(biome_arr, vec3(p.xz * scale, layer)).rgb;
    vec3 cz = texture(biome_arr, vec3(p.xy * scale, layer)).rgb;
    return cx * w.x + cy * w.y + cz * w.z;
}

void fragment() {
    vec3 wn = normalize(v_normal);

    // bounded edge noise: jitter the BIOME lookup so region boundaries break up instead of stair-stepping
    // (this jitter is applied to climate biomes only — the overrides below are recomputed crisp, un-jittered)
    vec2 j = (vec2(hash2(v_world.xz * 3.1), hash2(v_world.zx * 2.7)) - 0.5) * edge_noise;
    vec4 ctl = texture(control_tex, v_uv + j);
    float baseLayer = floor(ctl.r * 255.0 + 0.5);
    float temp = ctl.g;

    // AUTHORITATIVE OVERRIDES recomputed at full fragment resolution (soft vs crisp: biome↔biome is
    // soft/jittered above; slope/height/water overrides are CRISP, from the exact fragment).
    float layer = baseLayer;
    bool beachOrRiver = abs(baseLayer - 10.0) < 0.5 || abs(baseLayer - 11.0) < 0.5;
    if (v_world.y < sea_level) {
        layer = 9.0;                                       // water — pixel-perfect shoreline from exact height
    } else if (!beachOrRiver) {                            // beach/river (flow/dist driven) win over rock/snow
        float snowline = snow_base - snow_shift * (1.0 - temp);
        if (wn.y < rock_cos)            layer = 12.0;       // rock — slope from the fragment normal
        else if (v_world.y > snowline)  layer = 13.0;      // snow — above the per-fragment snowline
    }

    // dual-scale detiling: detail + a quarter-scale macro, mixed to hide repetition on flats
    vec3 detail = triplanar(v_world, wn, layer, tex_scale);
    vec3 macro  = triplanar(v_world, wn, layer, tex_scale * 0.25);
    vec3 albedo = mix(detail, macro, detile_blend);

    // Water (layer 9) and River (layer 11) render as flat water, not the placeholder texture
    if (abs(layer - 9.0) < 0.5)  albedo = vec3(0.10, 0.14, 0.20);
    if (abs(layer - 11.0) < 0.5) albedo = vec3(0.13, 0.20, 0.27);

    // post-apoc grade: gentle desaturate + cool mood tint so the textured ground keeps the muted register
    float lum = dot(albedo, vec3(0.299, 0.587, 0.114));
    albedo = mix(albedo, vec3(lum), desaturate) * mood_tint;

    // own sun lambert (half-lambert wrap so shadowed faces don't crush to black under the overhead map)
    float ndl = dot(wn, normalize(light_dir)) * 0.5 + 0.5;
    ALBEDO = albedo * (ambient + sun_strength * ndl);
}
";
    }
}
