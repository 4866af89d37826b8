/*
 * Procedurally paints RGBA byte buffers for a lined notebook page and for a yellow highlighter
 * stroke, using only seeded random numbers and hash-based value noise. Build first scatters fibres
 * into a float shade map, places stains, and precomputes rule coverage per row and margin coverage
 * per column. It then visits every texel once, layering shadow, paper tint, edge and spine
 * darkening, stains, fibres and ink in a fixed order. The same Geometry, seed included, yields the
 * same pixels, because the random stream and every noise call depend only on that seed.
 */
using System;

namespace BluePrinceNotes.UI;

/// <summary>
///     Procedural "lined notebook paper" for the notes panel. No textures ship with the mod, so
///     everything is computed: fibres and stains in the paper, a soft darkening near the cut edge and the spine,
///     blue rules, a red header rule with a faint ghost line, a wavering red margin, rounded corners and a drop
///     shadow below the page. Nothing is smooth and nothing is pure white.
/// </summary>
internal static class NotebookPaper {
    private const float RuleBlueA = 0.62f;

    private const float MarginRedA = 0.78f;
    private const float HeaderRedA = 0.85f;

    private const float ShadowA = 0.55f;

    /// <summary>
    /// Output is texW by texH texels, four bytes each, with Border extra pixels on every side to
    /// hold the shadow; page coordinates run from the top-left of the page, so the border sits at
    /// negative or beyond-page values.
    /// </summary>
    public static byte[] Build(in Geometry g, out int texW, out int texH) {
        int w = g.PageW;
        int h = g.PageH;
        int border = g.Border;
        float s = g.S;
        texW = w + border * 2;
        texH = h + border * 2;
        var pixels = new byte[texW * texH * 4];

        // --- fibres and stains ----------------------------------------------------
        // the micro-motion is fine fibres rather than emptiness, and the low-frequency warmth is stains
        // or body variation rather than photographic noise.
        var shade = new float[w * h]; // + dark fibre, - light fibre
        System.Random rng = new(g.Seed);

        // Density scales with area in units of S squared: for a 400 by 600 page with S=20, 240000
        // / 880 gives 272 fibres.
        int fibreCount = (int)(w * (long)h / (s * s * 2.2f));
        for (var i = 0; i < fibreCount; i++) {
            float x = (float)rng.NextDouble() * w;
            float y = (float)rng.NextDouble() * h;
            float len = s * (0.25f + (float)rng.NextDouble() * 0.85f);
            var ang = (float)(rng.NextDouble() * Math.PI * 2);
            // Dividing by len makes the total bend independent of length: ang grows by curve*0.5
            // over 2*len half-pixel steps, so each fibre turns by at most about 1.25 radians.
            float curve = ((float)rng.NextDouble() - 0.5f) * 2.5f / len;
            // About 72% of fibres are dark (positive shade), the rest light (negative).
            float value = rng.NextDouble() < 0.72 ? 0.05f + (float)rng.NextDouble() * 0.07f
                : -(0.05f + (float)rng.NextDouble() * 0.06f);
            int steps = (int)(len * 2);
            for (var t = 0; t < steps; t++) {
                float u = (float)t / steps;
                // The sine envelope tapers each fibre to zero at both ends.
                Splat(shade, w, h, x, y, value * MathF.Sin(u * MathF.PI));
                ang += curve * 0.5f;
                x += MathF.Cos(ang) * 0.5f;
                y += MathF.Sin(ang) * 0.5f;
            }
        }

        // stain centres: one large ring near the lower right corner and a cluster of small spots near the top
        var stains = new (float X, float Y, float R, float Amp, float Streak)[14];
        // Only this first stain has a positive Streak, so it is the only one that gets the ring in
        // the pixel loop.
        stains[0] = (w - s * (1.2f + (float)rng.NextDouble()), h - s * (0.6f + (float)rng.NextDouble()), s * 2.6f,
            0.03f, 0.11f);
        float cx = w * (0.15f + 0.6f * (float)rng.NextDouble());
        float cy = h * (0.08f + 0.15f * (float)rng.NextDouble());
        for (var k = 1; k < stains.Length; k++) {
            var a = (float)(rng.NextDouble() * Math.PI * 2);
            // Taking the square root of a uniform value spreads spots evenly over a disc, which
            // the next line then stretches 1.8 times wide and 0.7 times tall.
            var rr = s * 2.2f * (float)Math.Sqrt(rng.NextDouble());
            stains[k] = (cx + (MathF.Cos(a) * rr) * 1.8f, cy + MathF.Sin(a) * rr * 0.7f,
                s * (0.04f + (float)rng.NextDouble() * 0.12f), 0.1f + (float)rng.NextDouble() * 0.12f, 0);
        }

        // --- rules ----------------------------------------------------------------
        float lineT = MathF.Max(1f, 0.05f * s);
        float headerT = MathF.Max(1f, 0.055f * s);
        float ghostT = MathF.Max(1f, 0.03f * s);
        float ghostOffset = 0.13f * s;
        float marginT = MathF.Max(1f, 0.055f * s);

        var rulesY = new float[h];
        var headerY = new float[h];
        for (var y = 0; y < h; y++) {
            var r = 0f;
            // Rules span the full width, so their coverage depends on the row only and is computed
            // once per row.
            for (var i = 0; i < g.RuleCount; i++) {
                r = MathF.Max(r, Cover(y, g.FirstRuleY + (i * g.RuleStep), lineT));
            }

            rulesY[y] = r;
            headerY[y] = MathF.Max(Cover(y, g.HeaderRuleY, headerT), Cover(y, g.HeaderRuleY + ghostOffset, ghostT));
        }

        var marginX = new float[w];
        for (var x = 0; x < w; x++) {
            marginX[x] = Cover(x, g.MarginX, marginT);
        }

        // --- shadow and page shape -------------------------------------------------
        float radius = 0.22f * s; // corner radius of the page
        float shadowOffset = 0.22f * s; // how far the shadow drops below the page
        // Offsets the ink noise per seed so different pages do not share the same wobble.
        float seedOffset = g.Seed % 997;
        float halfW = w * 0.5f;
        float halfH = h * 0.5f;

        // low-frequency stain field on a coarse grid, sampled bilinearly per pixel
        int gridW = w / 4 + 2;
        int gridH = h / 4 + 2;
        var stainGrid = new float[gridW * gridH];
        for (var gy = 0; gy < gridH; gy++) {
            for (var gx = 0; gx < gridW; gx++) {
                stainGrid[(gy * gridW) + gx] = Fbm(gx * 4 / (7f * s), gy * 4 / (7f * s), 3, g.Seed + 11);
            }
        }

        for (var dy = 0; dy < texH; dy++) {
            // dy counts down from the top of the texture, while rows are stored in reverse order
            // in the buffer.
            int row = (texH - 1 - dy) * texW * 4; // top of the page is row 0
            var py = dy - border + 0.5f;
            int yy = dy - border;
            bool inY = yy >= 0 && yy < h;
            float ruleAmt = inY ? rulesY[yy] : 0f;
            float headerAmt = inY ? headerY[yy] : 0f;

            for (var dx = 0; dx < texW; dx++) {
                float px = dx - border + 0.5f;
                int xx = dx - border;
                int o = row + (dx * 4);

                // distance from the paper's rounded rect
                float dist = RoundRect(px - halfW, py - halfH, halfW, halfH, radius);
                // Antialiases the page outline over one pixel: dist of -0.5 or less gives 1, +0.5
                // or more gives 0.
                float onPaper = Clamp01(0.5f - dist);

                // shadow, dropped below the page, plus a thin soft rim just outside its edge
                float shadow = 0f;
                // Shadow is only computed where the page does not fully cover the texel.
                if (onPaper < 1) {
                    // The shadow shape is the page shifted down by shadowOffset and narrowed by
                    // 0.1*S, so it shows mostly under the bottom edge; it fades to nothing about
                    // 1.05 border widths out.
                    float sd = RoundRect(px - halfW, py - halfH - shadowOffset, halfW - 0.1f * s, halfH, radius);
                    shadow = ShadowA * MathF.Pow(
                        Clamp01(1f - ((sd + 0.15f * s) / (border * 1.05f))), 2.2f
                    );

                    // The rim adds up to 0.35 alpha right at the outline, fading out over 0.12*S.
                    shadow = MathF.Max(
                        shadow, 0.35f * Clamp01(1f - (MathF.Max(0, dist) / (0.12f * s)))
                    );
                    if (onPaper <= 0) {
                        // Pure shadow texels are black with the shadow as alpha; the rest of the
                        // loop is skipped for them.
                        pixels[o] = pixels[o + 1] = pixels[o + 2] = 0;
                        pixels[o + 3] = ToByte(shadow);
                        continue;
                    }
                }

                // --- paper colour
                float sx = Math.Clamp(px, 0f, w - 1f) / 4;
                float sy = Math.Clamp(py, 0f, h - 1f) / 4;
                int ix = (int)sx;
                int iy = (int)sy;
                float fx = sx - ix;
                float fy = sy - iy;
                int i0 = (iy * gridW) + ix;
                float low = Lerp(
                    Lerp(stainGrid[i0], stainGrid[i0 + 1], fx),
                    Lerp(stainGrid[i0 + gridW], stainGrid[i0 + gridW + 1], fx), fy
                );

                float body = Fbm(px / (0.9f * s), py / (0.9f * s), 3, g.Seed + 23);
                float grain = Hash(dx, dy, g.Seed + 37);
                // The tint moves towards PaperAged by at most 0.55 where the low-frequency field
                // exceeds 0.8.
                var paper = Vec3.Lerp(Paper, PaperAged, ShadowA * SmoothStep(0.35f, 0.8f, low));
                // Brightness varies by up to ±3.5% from the body noise and ±2.2% from per-texel
                // grain.
                paper *= 1f + (0.035f * ((body - 0.5f) * 2)) + (0.022f * ((grain - 0.5f) * 2));

                // gentle darkening towards the corners
                float nx = (px - halfW) / halfW;
                float ny = (py - halfH) / halfH;
                // The factor is 0.965 at the middle of each side and 0.93 at the corners.
                paper *= 1f - (0.035f * ((nx * nx) + (ny * ny)));

                // the cut paper's irregular edge, kept to a small darkening near the edge
                float edge = MathF.Min(MathF.Min(px, w - px), MathF.Min(py, h - py));
                if (edge < 1.4f * s) {
                    // Noise scales the darkened band width between 0.6 and 1.4 times its base, so
                    // the edge tone is uneven along the cut.
                    float scale = 0.6f + (0.8f * Noise(px / (1.5f * s), py / (1.5f * s), g.Seed + 41));
                    paper = Vec3.Lerp(
                        paper, EdgeTone,
                        ShadowA * (1f - SmoothStep(0, 0.9f * s * scale, edge))
                    );
                }

                // the bound spine: a darkening towards the left edge
                if (px < 8f * s) {
                    // At the left edge the factor is 1 - 0.07 - 0.03 = 0.9; the two exponentials
                    // give a sharp and a broad falloff.
                    paper *= 1f - (0.07f * MathF.Exp(-px / (0.35f * s))) - (0.03f * MathF.Exp(-px / (1.6f * s)));
                }

                // stains
                for (var id = 0; id < stains.Length; id++) {
                    var st = stains[id];
                    float dxx = px - st.X;
                    float dyy = py - st.Y;
                    float w2 = st.R * 1.3f;
                    // Cheap squared-distance test skips stains more than 1.3 radii away before the
                    // square root and noise.
                    if (dxx * dxx + (dyy * dyy) > w2 * w2) {
                        continue;
                    }

                    float d = MathF.Sqrt((dxx * dxx) + (dyy * dyy)) / st.R;
                    // Noise jitters the normalised distance by up to ±0.06 so stain outlines are
                    // not perfect circles.
                    d += 0.12f * (Noise(px / (0.5f * s), py / (0.5f * s), g.Seed + 53 + id) - 0.5f);
                    // Full amplitude inside 0.7 of the radius, fading to nothing at the radius.
                    float a = st.Amp * (1f - SmoothStep(0.7f, 1f, d));
                    if (st.Streak > 0) {
                        // A Gaussian ring at d=1 with sigma of about 0.045*R, drawn only where
                        // Streak is positive.
                        a += st.Streak * MathF.Exp(-(d - 1f) * (d - 1f) / 0.004f);
                    }

                    paper = Vec3.Lerp(paper, StainTone, a);
                }

                // fibre shade, kept subtle
                if ((uint)xx < (uint)w && inY) {
                    float v = shade[(yy * w) + xx];
                    if (v > 0) {
                        // Fibre influence is capped at 0.22 so overlapping fibres cannot saturate
                        // the colour.
                        paper = Vec3.Lerp(paper, FibreDark, MathF.Min(v, 0.22f));
                    } else if (v < 0) {
                        paper = Vec3.Lerp(paper, FibreLight, MathF.Min(-v, 0.22f));
                    }
                }

                // --- ink
                if (ruleAmt > 0 || headerAmt > 0) {
                    // wob ranges from 0.78 to 1.0 because Noise returns values in [0, 1];
                    // stretching x and compressing y makes density vary along each horizontal
                    // stroke.
                    float wob = MarginRedA
                        + (0.22f * Noise(px / (0.35f * s), (py * 0.37f) + seedOffset, g.Seed + 61)); // ink density wobbling along the stroke
                    if (ruleAmt > 0) {
                        paper = Vec3.Lerp(paper, RuleBlue, RuleBlueA * ruleAmt * wob);
                    }

                    if (headerAmt > 0) {
                        paper = Vec3.Lerp(paper, HeaderRed, HeaderRedA * headerAmt * wob);
                    }
                }

                if ((uint)xx < (uint)w) {
                    float m = marginX[xx];
                    if (m > 0) {
                        // The axes are swapped relative to the rule wobble so density varies along
                        // the vertical margin stroke.
                        float wob = MarginRedA + (0.22f * Noise((px * 0.37f) + seedOffset, py / (0.35f * s), g.Seed + 67));
                        paper = Vec3.Lerp(paper, MarginRed, MarginRedA * m * wob);
                    }
                }

                // --- coverage
                float coverage = onPaper + shadow * (1 - onPaper);
                // Colours are stored unpremultiplied, and since the shadow is black its share only
                // dims the colour: in that example straight is about 0.714.
                float straight = onPaper / MathF.Max(coverage, 1e-5f);
                pixels[o] = ToByte(paper.X * straight);
                pixels[o + 1] = ToByte(paper.Y * straight);
                pixels[o + 2] = ToByte(paper.Z * straight);
                pixels[o + 3] = ToByte(coverage);
            }
        }

        return pixels;
    }

    /// <summary>
    ///     The highlighter stroke bitmap: a constant yellow with a translucent, slightly sheared band of alpha.
    /// </summary>
    public static byte[] BuildHighlighter(int w, int h, int seed) {
        // RGB is the same everywhere; only alpha carries the shape, and it never exceeds 0.7.
        var pixels = new byte[w * h * 4];
        Vec3 col = new(1f, 0.86f, 0.3f);

        for (var dy = 0; dy < h; dy++) {
            int row = (h - 1 - dy) * w * 4; // textures are bottom-up
            float v = (dy + 0.5f) / h;
            for (var dx = 0; dx < w; dx++) {
                float u = dx + 0.5f;
                // The top and bottom edges of the band wander between about 10% and 16% in from
                // each side, driven by noise along u.
                float lo = 0.1f + (0.06f * Noise(u / 9f, 0.5f, seed + 1));
                float hi = 0.9f - (0.06f * Noise(u / 9f, 7.5f, seed + 2));
                float band = SmoothStep(lo - 0.04f, lo + 0.04f, v) * (1 - SmoothStep(hi - 0.04f, hi + 0.04f, v));
                // slant runs from -0.225*h at the top row to +0.225*h at the bottom, shifting both
                // horizontal ends so the stroke leans.
                float slant = (v - 0.5f) * h * 0.45f; // sheared a little
                float l = 0.06f * h + slant;
                float rr = w - (0.06f * h) + slant;
                band *= SmoothStep(l - 1.5f, l + 1.5f, u)
                    * (1 - SmoothStep(rr - 1.5f, rr + 1.5f, u));
                float density = 0.82f + (0.18f * Noise(u / 60f, v * 9f, seed + 3));
                // Alpha is boosted by up to 18% near each end, where the exponentials are largest.
                float ends = 1f
                    + (0.18f * (MathF.Exp(-(u - l) / (0.4f * h)) + MathF.Exp(-(rr - u) / (0.4f * h))));
                band = Clamp01(band * density * ends) * 0.7f; // paint is translucent over the paper, as laid
                int p = row + (dx * 4);
                pixels[p] = ToByte(col.X);
                pixels[p + 1] = ToByte(col.Y);
                pixels[p + 2] = ToByte(col.Z);
                pixels[p + 3] = ToByte(band);
            }
        }

        return pixels;
    }

    /// <summary>
    /// Example: pixel 10, centre 10.5, thickness 0.5 gives the span [10.25, 10.75] and coverage
    /// 0.5; a thickness of 2 covers the whole pixel and gives 1.
    /// </summary>
    private static float Cover(float pixel, float centre, float thickness) {
        // coverage of a pixel [pixel, pixel+1) by [centre-t/2, centre+t/2]; sub-pixel strokes stay visible
        float a = MathF.Max(pixel, centre - (thickness * 0.5f));
        float b = MathF.Min(pixel + 1, centre + (thickness * 0.5f));
        return Clamp01(b - a);
    }

    /// <summary>
    /// Spreads v bilinearly over the four pixels nearest (x, y), treating pixel centres as lying at
    /// +0.5; for x=10.5 fx is 0, so the whole horizontal share goes to column 10.
    /// </summary>
    private static void Splat(float[] buf, int w, int h, float x, float y, float v) {
        int x0 = (int)MathF.Floor(x - 0.5f);
        int y0 = (int)MathF.Floor(y - 0.5f);
        float fx = x - 0.5f - x0;
        float fy = y - 0.5f - y0;
        Add(buf, w, h, x0, y0, v * (1 - fx) * (1 - fy));
        Add(buf, w, h, x0 + 1, y0, v * fx * (1 - fy));
        Add(buf, w, h, x0, y0 + 1, v * (1 - fx) * fy);
        Add(buf, w, h, x0 + 1, y0 + 1, v * fx * fy);
    }

    private static void Add(float[] buf, int w, int h, int x, int y, float v) {
        // The uint casts drop negative and too-large indices, so splats near the page edge are
        // clipped.
        if ((uint)x < (uint)w && (uint)y < (uint)h) {
            buf[(y * w) + x] += v;
        }
    }

    /// <summary>Signed distance to a rounded rectangle centred at the origin.</summary>
    private static float RoundRect(float x, float y, float hw, float hh, float r) {
        // Negative inside, zero on the outline, positive outside; hw and hh are half-extents
        // including the corner radius.
        float dx = MathF.Abs(x) - (hw - r);
        float dy = MathF.Abs(y) - (hh - r);
        float ox = MathF.Max(dx, 0f);
        float oy = MathF.Max(dy, 0f);
        return MathF.Sqrt((ox * ox) + (oy * oy)) + MathF.Min(MathF.Max(dx, dy), 0f) - r;
    }

    // --- noise ---

    private static float Hash(int x, int y, int seed) {
        // The logical shifts >>> keep the sign bit from spreading into the mixed bits; the low 24
        // bits then map to [0, 1].
        var n = (x * 374761393) + (y * 668265263) + (seed * -2048144777);
        n = (n ^ (n >>> 13)) * 1274126177;
        n ^= n >>> 16;
        return (n & 0xFFFFFF) / 16777215f;
    }

    private static float Noise(float x, float y, int seed) {
        float fx = MathF.Floor(x);
        float fy = MathF.Floor(y);
        int ix = (int)fx;
        int iy = (int)fy;
        float tx = x - fx;
        float ty = y - fy;
        // Smoothstep fade gives lattice-based value noise without visible creases at integer
        // coordinates.
        float sx = tx * tx * (3 - (2 * tx));
        float sy = ty * ty * (3 - (2 * ty));
        float a = Hash(ix, iy, seed);
        float b = Hash(ix + 1, iy, seed);
        float c = Hash(ix, iy + 1, seed);
        float d = Hash(ix + 1, iy + 1, seed);
        // Expanded bilinear blend of the four corner hashes, so the result stays within [0, 1].
        return a + ((b - a) * sx) + ((c - a) * sy) + ((a - b - c + d) * sx * sy);
    }

    private static float Fbm(float x, float y, int octaves, int seed) {
        var sum = 0f;
        var amp = 0.5f;
        var norm = 0f;
        for (var i = 0; i < octaves; i++) {
            // Each octave uses its own seed offset so octaves do not align.
            sum += amp * Noise(x, y, seed + (i * 1013));
            norm += amp;
            x *= 2.03f;
            y *= 2.03f;
            amp *= 0.5f;
        }

        // Dividing by the summed amplitudes keeps the result in [0, 1] for any octave count above
        // zero.
        return sum / norm;
    }

    private static float Lerp(float a, float b, float t) {
        return a + ((b - a) * t);
    }

    private static float Clamp01(float v) {
        return v < 0 ? 0 : (v > 1 ? 1 : v);
    }

    private static float SmoothStep(float a, float b, float v) {
        float t = Clamp01((v - a) / (b - a));
        return t * t * (3 - (2 * t));
    }

    private static byte ToByte(float v) {
        // Clamps to [0, 1] and rounds to the nearest byte value.
        return (byte)((Clamp01(v) * 255) + 0.5f);
    }

    // --- palette ---

    private static readonly Vec3 Paper = new(0.957f, 0.933f, 0.859f);       // #F4EEDB
    private static readonly Vec3 PaperAged = new(0.925f, 0.875f, 0.76f);     // #ECDFC2
    private static readonly Vec3 EdgeTone = new(0.835f, 0.77f, 0.64f);       // #D5C4A3
    private static readonly Vec3 FibreDark = new(0.56f, 0.505f, 0.42f);      // #8F816B
    private static readonly Vec3 FibreLight = new(1f, 0.995f, 0.965f);       // #FFFEF6
    private static readonly Vec3 StainTone = new(0.64f, 0.5f, 0.31f);        // #A3804F

    private static readonly Vec3 RuleBlue = new(0.42f, 0.58f, 0.8f);
    private static readonly Vec3 MarginRed = new(0.86f, 0.33f, 0.36f);
    private static readonly Vec3 HeaderRed = new(0.64f, 0.11f, 0.15f);

    /// <summary>
    ///     Everything that changes the geometry and the paper's colour.
    /// </summary>
    internal struct Geometry {
        /// <summary>
        /// Pixel sizes of the page and of the border added on each side; S is the scale unit that
        /// all stroke widths, fibre lengths, stain radii and falloffs multiply.
        /// </summary>
        public int PageW, PageH, Border;
        /// <summary>
        /// Positions are in page pixels from the top-left; rule i sits at FirstRuleY + i *
        /// RuleStep.
        /// </summary>
        public float S, MarginX, HeaderRuleY, FirstRuleY, RuleStep;
        public int RuleCount, Seed;
    }

    private readonly struct Vec3(float x, float y, float z) {
        public readonly float X = x, Y = y, Z = z;

        /// <summary>
        /// Used to scale brightness without changing hue.
        /// </summary>
        public static Vec3 operator *(Vec3 a, float k) {
            return new Vec3(a.X * k, a.Y * k, a.Z * k);
        }

        public static Vec3 Lerp(Vec3 a, Vec3 b, float t) {
            return new Vec3(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t), a.Z + ((b.Z - a.Z) * t));
        }
    }
}
