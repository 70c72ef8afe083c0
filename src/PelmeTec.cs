/*
 * Builds named UI icons as sprites by drawing shapes into a pixel buffer rather than loading art.
 * Get returns a cached sprite when one is still alive. Otherwise it creates a 128-pixel Painter
 * and issues Fill and Cut calls built from the signed distance functions in Sd. It then turns the
 * buffer into a mipmapped texture and sprite, and caches it under the requested name. Coordinates
 * are the unit square with y pointing up, and call order matters: a Cut erases only what earlier
 * Fills painted, and later Fills draw over the cut.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    // Crisp vector icons so every button reads by SHAPE before text:
    // distance-field signed-distance unions rasterized once per icon.
    // Procedural rather than imported art.
    public static class Icons
    {
        /// <summary>
        /// Maps each requested name to its built sprite for the life of the app domain, so every
        /// icon is rasterized at most once while its sprite stays alive.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Texture side in pixels. Fill and Cut multiply distances by this size, so the antialiased
        /// edge stays about one pixel wide whatever value it has.
        /// </summary>
        const int S = 128;

        public static Sprite Get(string name)
        {
            // The "&& hit" check uses UnityEngine.Object's boolean conversion, which is false for
            // a destroyed sprite, so a destroyed entry falls through, is rebuilt and overwrites
            // the cache slot.
            if (cache.TryGetValue(name, out var hit) && hit) return hit;

            // A fresh Painter starts fully transparent because the Color array defaults to
            // (0,0,0,0).
            var p = new Painter(S);
            switch (name)
            {
                // The two smaller side figures are drawn first. The cuts then clear a margin
                // slightly larger than the front figure: head radius 0.17 against 0.13, body
                // half-size 0.28x0.20 against 0.24x0.17. The front figure drawn last is therefore
                // ringed by a transparent gap of about 0.04, roughly 5 pixels.
                case "people3":
                    Person(p, 0.24f, 0.36f, 0.75f);
                    Person(p, 0.76f, 0.36f, 0.75f);
                    p.Cut(v => Sd.Circle(v, new Vector2(0.5f, 0.63f), 0.17f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.5f, 0.20f), new Vector2(0.28f, 0.20f), 0.14f));
                    Person(p, 0.5f, 0.5f, 1f);
                    break;
                // Same layering as people3 with one rear figure; the cut margins are centred on x
                // 0.38, where the front figure is drawn afterwards.
                case "people2":
                    Person(p, 0.66f, 0.42f, 0.85f);
                    p.Cut(v => Sd.Circle(v, new Vector2(0.38f, 0.63f), 0.18f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.38f, 0.20f), new Vector2(0.30f, 0.20f), 0.14f));
                    Person(p, 0.38f, 0.5f, 1f);
                    break;
                case "person":
                    Person(p, 0.5f, 0.5f, 1.1f);
                    break;
                // Gear made from a 0.30 disc plus eight rounded square teeth, with a 0.13 hole cut
                // last so it also removes any tooth or disc pixels near the centre.
                case "gear":
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.5f), 0.30f));
                    for (int i = 0; i < 8; i++)
                    {
                        // Teeth sit every 45 degrees on a radius of 0.34, and each is rotated by
                        // its own angle so its sides face the centre.
                        float a = i * Mathf.PI / 4;
                        Vector2 c = new Vector2(0.5f, 0.5f) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.34f;
                        // Fill runs the delegate over every pixel before returning, so the loop's
                        // captured a and c are read within the same iteration.
                        p.Fill(v => Sd.RotBox(v, c, new Vector2(0.07f, 0.07f), a, 0.02f));
                    }
                    p.Cut(v => Sd.Circle(v, new Vector2(0.5f, 0.5f), 0.13f));
                    break;
                // Door frame drawn as an outline: the outer box is filled and the inner box cut. A
                // slightly offset panel is then filled inside the opening, and three capsules form
                // an arrow pointing right.
                case "exit":
                    p.Fill(v => Sd.Box(v, new Vector2(0.36f, 0.5f), new Vector2(0.20f, 0.36f), 0.03f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.36f, 0.5f), new Vector2(0.13f, 0.29f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.33f, 0.46f), new Vector2(0.10f, 0.30f), 0.01f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.52f, 0.5f), new Vector2(0.86f, 0.5f), 0.05f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.86f, 0.5f), new Vector2(0.73f, 0.63f), 0.05f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.86f, 0.5f), new Vector2(0.73f, 0.37f), 0.05f));
                    break;
                case "trash":
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.78f), new Vector2(0.30f, 0.045f), 0.02f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.86f), new Vector2(0.09f, 0.05f), 0.02f));
                    // Trash body is a trapezoid with its bottom half-width of 0.25 wider than its
                    // top of 0.20; three vertical slots at x 0.4, 0.5 and 0.6 are cut out of it.
                    p.Fill(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.42f), 0.25f, 0.20f, 0.29f, 0.03f));
                    for (int i = -1; i <= 1; i++)
                    {
                        float x = 0.5f + i * 0.1f;
                        p.Cut(v => Sd.Segment(v, new Vector2(x, 0.25f), new Vector2(x, 0.6f), 0.025f));
                    }
                    break;
                case "bag":
                    // Bag body disc with a knot triangle above it, joined by a small box at the
                    // neck.
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.4f), 0.30f));
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.38f, 0.82f), new Vector2(0.62f, 0.82f), new Vector2(0.5f, 0.62f)));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.66f), new Vector2(0.06f, 0.05f), 0.02f));
                    break;
                case "tree":
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.2f), new Vector2(0.06f, 0.16f), 0.02f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.66f), 0.22f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.32f, 0.5f), 0.17f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.68f, 0.5f), 0.17f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.43f), new Vector2(0.28f, 0.08f), 0.08f));
                    break;
                case "drop":
                    // Drop built from a disc and a triangle pointing up; the cut capsule leaves a
                    // thin highlight slit on the left of the disc.
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.38f), 0.25f));
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.28f, 0.45f), new Vector2(0.72f, 0.45f), new Vector2(0.5f, 0.9f)));
                    p.Cut(v => Sd.Segment(v, new Vector2(0.38f, 0.30f), new Vector2(0.36f, 0.42f), 0.03f));
                    break;
                case "wrench":
                    // Handle capsule and head disc, with a rotated slot cut into the head at -45
                    // degrees (-0.7853982 radians).
                    p.Fill(v => Sd.Segment(v, new Vector2(0.28f, 0.22f), new Vector2(0.64f, 0.62f), 0.07f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.70f, 0.70f), 0.17f));
                    p.Cut(v => Sd.RotBox(v, new Vector2(0.8f, 0.8f), new Vector2(0.07f, 0.13f), -0.7853982f, 0.01f));
                    break;
                case "chainsaw":
                    p.Fill(v => Sd.Box(v, new Vector2(0.30f, 0.45f), new Vector2(0.20f, 0.15f), 0.05f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.45f, 0.42f), new Vector2(0.88f, 0.42f), 0.07f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.14f, 0.62f), new Vector2(0.38f, 0.66f), 0.035f));
                    break;
                case "cone":
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.14f), new Vector2(0.36f, 0.05f), 0.02f));
                    // Cone body as a trapezoid: bottom half-width 0.22, top 0.06, half-height
                    // 0.36, standing on the base bar filled just before it.
                    p.Fill(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.5f), 0.22f, 0.06f, 0.36f, 0.02f));
                    break;
                case "pin":
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.62f), 0.26f));
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.28f, 0.52f), new Vector2(0.72f, 0.52f), new Vector2(0.5f, 0.10f)));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.5f, 0.62f), 0.10f));
                    break;
                case "radio":
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.4f), new Vector2(0.20f, 0.30f), 0.05f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.62f, 0.7f), new Vector2(0.62f, 0.93f), 0.035f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.5f, 0.52f), new Vector2(0.12f, 0.08f), 0.02f));
                    for (int i = 0; i < 3; i++)
                    {
                        float y = 0.24f + i * 0.07f;
                        p.Cut(v => Sd.Segment(v, new Vector2(0.4f, y), new Vector2(0.6f, y), 0.018f));
                    }
                    break;
                case "speaker":
                case "speaker_off":
                    p.Fill(v => Sd.Box(v, new Vector2(0.24f, 0.5f), new Vector2(0.09f, 0.11f), 0.02f));
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.26f, 0.5f), new Vector2(0.5f, 0.24f), new Vector2(0.5f, 0.76f)));
                    // Both names share the body and horn above; only what is drawn to the right of
                    // the horn differs.
                    if (name == "speaker")
                    {
                        // sound waves only when on: muting reads as a change,
                        // not just a missing icon
                        float[] rs = { 0.14f, 0.26f };
                        for (int i = 0; i < rs.Length; i++)
                        {
                            float r = rs[i];
                            // The absolute value of a circle distance minus 0.035 gives a ring
                            // 0.07 wide centred on radius r. Returning 1 for x < 0.56 puts those
                            // pixels 128 pixels outside, so their coverage is 0 and only the
                            // right-hand arc of each ring is painted.
                            p.Fill(v => v.x < 0.56f ? 1f
                                : Mathf.Abs(Sd.Circle(v, new Vector2(0.5f, 0.5f), r)) - 0.035f);
                        }
                    }
                    else
                    {
                        // Two crossing capsules form an X in the space where the waves would be.
                        p.Fill(v => Sd.Segment(v, new Vector2(0.62f, 0.37f), new Vector2(0.86f, 0.63f), 0.04f));
                        p.Fill(v => Sd.Segment(v, new Vector2(0.62f, 0.63f), new Vector2(0.86f, 0.37f), 0.04f));
                    }
                    break;
                case "clock":
                    // Fill at 0.38 followed by a cut at 0.30 leaves a ring 0.08 thick. The hands
                    // are filled after the cut so the cut does not erase them.
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.5f), 0.38f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.5f, 0.5f), 0.30f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.72f), 0.035f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.5f, 0.5f), new Vector2(0.66f, 0.42f), 0.035f));
                    break;
                case "check":
                    // Two capsules meeting at (0.42, 0.30) form the tick. Sharing that endpoint
                    // with the same radius gives a rounded joint.
                    p.Fill(v => Sd.Segment(v, new Vector2(0.22f, 0.5f), new Vector2(0.42f, 0.30f), 0.08f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.42f, 0.30f), new Vector2(0.8f, 0.72f), 0.08f));
                    break;
                case "skyline":
                {
                    // a dense urban silhouette with window cut-outs
                    float[] xs = { 0.12f, 0.27f, 0.42f, 0.58f, 0.74f, 0.88f };
                    // Each building i stands on y = 0.1 with height hs[i]. Its box is centred at
                    // 0.1 + h/2 with half-height h/2, so the top is 0.1 + h; for example i = 2
                    // reaches 0.9.
                    float[] hs = { 0.35f, 0.55f, 0.80f, 0.62f, 0.45f, 0.30f };
                    float[] ws = { 0.07f, 0.08f, 0.08f, 0.09f, 0.08f, 0.07f };
                    for (int i = 0; i < xs.Length; i++)
                    {
                        // k copies i for the lambda. Fill consumes the delegate inside this
                        // iteration, so the copy holds the current index.
                        int k = i;
                        p.Fill(v => Sd.Box(v, new Vector2(xs[k], 0.1f + hs[k] * 0.5f), new Vector2(ws[k], hs[k] * 0.5f), 0.005f));
                    }
                    // antenna
                    p.Fill(v => Sd.Box(v, new Vector2(0.42f, 0.93f), new Vector2(0.012f, 0.05f), 0f));
                    for (int i = 0; i < xs.Length; i++)
                    {
                        // Window rows start at 0.20 and step by 0.11 while below the roof minus
                        // 0.06. For h 0.35 the limit is 0.39, giving rows at 0.20 and 0.31. For h
                        // 0.80 the limit is 0.84, giving six rows from 0.20 to 0.75.
                        for (float wy = 0.20f; wy < 0.10f + hs[i] - 0.06f; wy += 0.11f)
                        {
                            int k = i; float yy = wy;
                            // Each window is 40% of its building's half-width and sharp-cornered
                            // (radius 0), and is cut through whatever the building fills left
                            // there.
                            p.Cut(v => Sd.Box(v, new Vector2(xs[k], yy), new Vector2(ws[k] * 0.4f, 0.025f), 0f));
                        }
                    }
                    break;
                }
                case "truck":
                    // Cab, then cargo box, then a cab window cut. Wheel wells of radius 0.11 are
                    // cut before wheels of radius 0.08 are filled, leaving a 0.03 transparent gap
                    // around each wheel.
                    p.Fill(v => Sd.Box(v, new Vector2(0.72f, 0.46f), new Vector2(0.15f, 0.17f), 0.04f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.36f, 0.40f), new Vector2(0.24f, 0.11f), 0.02f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.76f, 0.52f), new Vector2(0.07f, 0.06f), 0.01f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.28f, 0.27f), 0.11f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.72f, 0.27f), 0.11f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.28f, 0.27f), 0.08f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.72f, 0.27f), 0.08f));
                    break;
                case "map":
                    // Sheet with two vertical fold lines cut through its full height.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.5f), new Vector2(0.34f, 0.28f), 0.03f));
                    p.Cut(v => Sd.Segment(v, new Vector2(0.39f, 0.24f), new Vector2(0.39f, 0.76f), 0.02f));
                    p.Cut(v => Sd.Segment(v, new Vector2(0.61f, 0.24f), new Vector2(0.61f, 0.76f), 0.02f));
                    break;
                case "log":
                    // Body box plus end disc; fill 0.17, cut 0.10 and fill 0.05 leave a ring and a
                    // centre dot on the end.
                    p.Fill(v => Sd.Box(v, new Vector2(0.45f, 0.5f), new Vector2(0.30f, 0.16f), 0.03f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.75f, 0.5f), 0.17f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.75f, 0.5f), 0.10f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.75f, 0.5f), 0.05f));
                    break;
                case "arrow":
                    // A large triangle minus a lower triangle with the same base x-range leaves a
                    // chevron whose arms run down to y 0.20.
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.5f, 0.92f), new Vector2(0.14f, 0.20f), new Vector2(0.86f, 0.20f)));
                    p.Cut(v => Sd.Triangle(v, new Vector2(0.5f, 0.42f), new Vector2(0.14f, 0.10f), new Vector2(0.86f, 0.10f)));
                    break;
                // map-marker icon: a dark base with a bright ORANGE body
                case "cone_color":
                {
                    // The only case that passes explicit colors; every other Fill in this class
                    // uses the white default.
                    var orange = new Color(1f, 0.45f, 0.08f);
                    // The body distance is kept in a delegate so the stripes below can be clipped
                    // to the exact same outline.
                    System.Func<Vector2, float> body = v => Sd.Trapezoid(v, new Vector2(0.5f, 0.53f), 0.21f, 0.045f, 0.35f, 0.03f);
                    // The dark base is drawn first; the orange body, filled afterwards, is
                    // composited over any overlap.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.11f), new Vector2(0.36f, 0.07f), 0.03f), new Color(0.16f, 0.16f, 0.18f));
                    p.Fill(body, orange);
                    // two retro-reflective stripes, white so they pop against
                    // the orange cone on the map
                    p.Fill(v => Mathf.Max(body(v), Mathf.Abs(v.y - 0.60f) - 0.055f), Color.white);
                    // Taking the maximum of two distances intersects the shapes, so each white
                    // band exists only inside the cone body. This band is centred on y 0.36 with
                    // half-height 0.06.
                    p.Fill(v => Mathf.Max(body(v), Mathf.Abs(v.y - 0.36f) - 0.06f), Color.white);
                    break;
                }
                case "pothole":
                    // Road slab with a circular dip cut from its middle; the slab and trapezoid
                    // above are filled separately afterwards.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.30f), new Vector2(0.42f, 0.06f), 0.02f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.5f, 0.36f), 0.15f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.66f), new Vector2(0.34f, 0.05f), 0.02f));
                    p.Fill(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.66f), 0.18f, 0.05f, 0.18f, 0.02f));
                    break;
                case "drain":
                    // Grate plate with five vertical slots at x 0.30, 0.40, 0.50, 0.60 and 0.70.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.5f), new Vector2(0.34f, 0.26f), 0.05f));
                    for (int i = 0; i < 5; i++)
                    {
                        float x = 0.30f + i * 0.1f;
                        p.Cut(v => Sd.Segment(v, new Vector2(x, 0.34f), new Vector2(x, 0.66f), 0.025f));
                    }
                    break;
                case "stop":
                    // Post box, then the union of a square with half-size 0.26 at angle 0 and the
                    // same square turned 45 degrees (i times pi/4 for i = 0, 1).
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.2f), new Vector2(0.04f, 0.2f), 0.01f));
                    for (int i = 0; i < 2; i++)
                    {
                        float a = i * Mathf.PI / 4;
                        p.Fill(v => Sd.RotBox(v, new Vector2(0.5f, 0.6f), new Vector2(0.26f, 0.26f), a, 0.01f));
                    }
                    // A horizontal bar cut across the sign's centre.
                    p.Cut(v => Sd.Box(v, new Vector2(0.5f, 0.6f), new Vector2(0.18f, 0.04f), 0.01f));
                    break;
                case "bulb":
                    // Glass disc and neck box; the cut line splits the neck, and the cap box is
                    // filled below it.
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.6f), 0.24f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.30f), new Vector2(0.11f, 0.10f), 0.03f));
                    p.Cut(v => Sd.Segment(v, new Vector2(0.39f, 0.30f), new Vector2(0.61f, 0.30f), 0.02f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.15f), new Vector2(0.06f, 0.04f), 0.02f));
                    break;
                case "couch":
                    // Seat, back and two arms, plus two short legs at x 0.20 and 0.80.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.42f), new Vector2(0.30f, 0.10f), 0.03f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.60f), new Vector2(0.28f, 0.12f), 0.05f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.17f, 0.46f), new Vector2(0.07f, 0.14f), 0.04f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.83f, 0.46f), new Vector2(0.07f, 0.14f), 0.04f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.20f, 0.26f), new Vector2(0.03f, 0.06f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.80f, 0.26f), new Vector2(0.03f, 0.06f), 0.01f));
                    break;
                case "dumpster":
                    // Here the bottom half-width of 0.30 is smaller than the top of 0.36, so the
                    // bin widens upward. The lid is a box tilted by 0.25 radians.
                    p.Fill(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.42f), 0.30f, 0.36f, 0.20f, 0.03f));
                    p.Fill(v => Sd.RotBox(v, new Vector2(0.45f, 0.72f), new Vector2(0.34f, 0.035f), 0.25f, 0.01f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.30f, 0.17f), 0.06f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.70f, 0.17f), 0.06f));
                    break;
                case "swing":
                    // Top beam, two splayed legs, two ropes and a seat box.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.84f), new Vector2(0.40f, 0.04f), 0.01f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.14f, 0.84f), new Vector2(0.06f, 0.10f), 0.035f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.86f, 0.84f), new Vector2(0.94f, 0.10f), 0.035f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.38f, 0.84f), new Vector2(0.38f, 0.34f), 0.02f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.62f, 0.84f), new Vector2(0.62f, 0.34f), 0.02f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.30f), new Vector2(0.17f, 0.04f), 0.02f));
                    break;
                case "park":
                    // A trunk and crown on the left, and a bench with two slats and two legs on
                    // the right.
                    p.Fill(v => Sd.Box(v, new Vector2(0.30f, 0.2f), new Vector2(0.04f, 0.14f), 0.01f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.30f, 0.50f), 0.20f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.72f, 0.30f), new Vector2(0.18f, 0.04f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.72f, 0.42f), new Vector2(0.18f, 0.03f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.58f, 0.20f), new Vector2(0.025f, 0.10f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.86f, 0.20f), new Vector2(0.025f, 0.10f), 0.01f));
                    break;
                case "pole":
                    // A beam and a cross piece both tilted by 0.5 radians above a flat ground bar.
                    p.Fill(v => Sd.RotBox(v, new Vector2(0.5f, 0.45f), new Vector2(0.42f, 0.05f), 0.5f, 0.02f));
                    p.Fill(v => Sd.RotBox(v, new Vector2(0.78f, 0.62f), new Vector2(0.04f, 0.16f), 0.5f, 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.12f), new Vector2(0.40f, 0.03f), 0.01f));
                    break;
                case "barrier":
                    // Board with four sharp-cornered boxes tilted 0.6 radians cut across it,
                    // placed at x 0.22, 0.42, 0.62 and 0.82, and two splayed legs filled
                    // afterwards.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.62f), new Vector2(0.38f, 0.12f), 0.02f));
                    for (int i = 0; i < 4; i++)
                    {
                        float x = 0.22f + i * 0.20f;
                        p.Cut(v => Sd.RotBox(v, new Vector2(x, 0.62f), new Vector2(0.035f, 0.14f), 0.6f, 0f));
                    }
                    p.Fill(v => Sd.Segment(v, new Vector2(0.22f, 0.50f), new Vector2(0.14f, 0.12f), 0.035f));
                    p.Fill(v => Sd.Segment(v, new Vector2(0.78f, 0.50f), new Vector2(0.86f, 0.12f), 0.035f));
                    break;
                case "hydrant":
                    // Body, dome, side outlets and foot, all filled, so overlaps simply merge.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.45f), new Vector2(0.15f, 0.25f), 0.04f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.72f), 0.15f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.50f), new Vector2(0.30f, 0.06f), 0.03f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.14f), new Vector2(0.24f, 0.05f), 0.02f));
                    break;
                case "junk":
                    // A box and a disc with a hole side by side, with a tilted box lying on top.
                    p.Fill(v => Sd.Box(v, new Vector2(0.34f, 0.30f), new Vector2(0.20f, 0.16f), 0.03f));
                    p.Fill(v => Sd.Circle(v, new Vector2(0.70f, 0.30f), 0.17f));
                    p.Cut(v => Sd.Circle(v, new Vector2(0.70f, 0.30f), 0.07f));
                    p.Fill(v => Sd.RotBox(v, new Vector2(0.5f, 0.66f), new Vector2(0.30f, 0.10f), 0.25f, 0.03f));
                    break;
                case "spray":
                    // Can body and nozzle. Each loop pass adds one dot on a diagonal (x 0.64,
                    // 0.70, 0.76) and one on a vertical at x 0.78, offset 0.06 lower.
                    p.Fill(v => Sd.Box(v, new Vector2(0.36f, 0.40f), new Vector2(0.13f, 0.26f), 0.05f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.36f, 0.72f), new Vector2(0.05f, 0.06f), 0.01f));
                    for (int i = 0; i < 3; i++)
                    {
                        int k = i;
                        float y = 0.66f + k * 0.08f;
                        p.Fill(v => Sd.Circle(v, new Vector2(0.64f + k * 0.06f, y), 0.035f));
                        p.Fill(v => Sd.Circle(v, new Vector2(0.78f, y - 0.06f), 0.03f));
                    }
                    break;
                case "bench":
                    // Two slats at y 0.44 and 0.66 and two legs at x 0.2 and 0.8.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.44f), new Vector2(0.38f, 0.05f), 0.02f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.66f), new Vector2(0.38f, 0.05f), 0.02f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.2f, 0.36f), new Vector2(0.04f, 0.22f), 0.01f));
                    p.Fill(v => Sd.Box(v, new Vector2(0.8f, 0.36f), new Vector2(0.04f, 0.22f), 0.01f));
                    break;
                case "flag":
                    // Pole, triangular pennant pointing right to (0.82, 0.69), and a base bar.
                    p.Fill(v => Sd.Box(v, new Vector2(0.28f, 0.5f), new Vector2(0.035f, 0.40f), 0.01f));
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.31f, 0.88f), new Vector2(0.31f, 0.5f), new Vector2(0.82f, 0.69f)));
                    p.Fill(v => Sd.Box(v, new Vector2(0.28f, 0.1f), new Vector2(0.14f, 0.03f), 0.01f));
                    break;
                case "confetti":
                    // A popper triangle in the lower left, then seven small rotated strips.
                    p.Fill(v => Sd.Triangle(v, new Vector2(0.12f, 0.12f), new Vector2(0.24f, 0.52f), new Vector2(0.52f, 0.24f)));
                    for (int i = 0; i < 7; i++)
                    {
                        // Grid slot from i: column i % 3 and row i / 3, so i = 0..5 fill two rows
                        // of three and i = 6 starts a third row at (0.45, 0.75). Each strip's
                        // angle is i times 0.9 radians.
                        Vector2 c = new Vector2(0.45f + (i % 3) * 0.15f, 0.45f + (i / 3) * 0.15f);
                        float a = i * 0.9f;
                        p.Fill(v => Sd.RotBox(v, c, new Vector2(0.045f, 0.02f), a, 0.005f));
                    }
                    break;
                case "crosswalk":
                    for (int i = 0; i < 5; i++)
                    {
                        // Five stripes at x 0.18, 0.34, 0.50, 0.66 and 0.82, each 0.10 wide.
                        float x = 0.18f + i * 0.16f;
                        p.Fill(v => Sd.Box(v, new Vector2(x, 0.5f), new Vector2(0.05f, 0.3f), 0.01f));
                    }
                    break;
                case "sinkhole":
                    // Ground slab with a gap cut in its middle, then a hollow trapezoid below: one
                    // trapezoid filled, a smaller one cut from it.
                    p.Fill(v => Sd.Box(v, new Vector2(0.5f, 0.6f), new Vector2(0.42f, 0.05f), 0.02f));
                    p.Cut(v => Sd.Box(v, new Vector2(0.5f, 0.6f), new Vector2(0.18f, 0.08f), 0.02f));
                    p.Fill(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.36f), 0.10f, 0.18f, 0.16f, 0.02f));
                    p.Cut(v => Sd.Trapezoid(v, new Vector2(0.5f, 0.38f), 0.05f, 0.12f, 0.12f, 0.01f));
                    break;
                case "sheep":
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Five wool circles step 0.09 to the right and alternate height via i % 2
                        // (y 0.55 or 0.61), so their union has a bumpy top.
                        Vector2 c = new Vector2(0.32f + i * 0.09f, 0.55f + (i % 2) * 0.06f);
                        p.Fill(v => Sd.Circle(v, c, 0.13f));
                    }
                    // Head box on the right side of the wool, then two legs at x 0.35 and 0.6.
                    p.Fill(v => Sd.Box(v, new Vector2(0.8f, 0.55f), new Vector2(0.08f, 0.07f), 0.03f));
                    float[] xs = { 0.35f, 0.6f };
                    for (int i = 0; i < xs.Length; i++)
                    {
                        float x = xs[i];
                        p.Fill(v => Sd.Box(v, new Vector2(x, 0.30f), new Vector2(0.03f, 0.1f), 0.01f));
                    }
                    break;
                }
                // Any other name, including null-free unknown strings, gets a plain disc of radius
                // 0.3, which is then cached under that name like a real icon.
                default:
                    p.Fill(v => Sd.Circle(v, new Vector2(0.5f, 0.5f), 0.3f));
                    break;
            }
            // The texture is named after the icon, and the result replaces any destroyed sprite
            // left in the cache.
            var sp = p.ToSprite(name);
            cache[name] = sp;
            return sp;
        }

        /// <summary>
        /// Draws a head disc and a rounded body box at horizontal position cx, with size and height
        /// set by scale. At scale 1 the head is at y 0.63 with radius 0.13 and the body at y 0.2
        /// with half-size 0.24x0.17. At 0.75 the head sits at y 0.5475 with radius 0.0975, and the
        /// body at y 0.205.
        /// </summary>
        static void Person(Painter p, float cx, float cy, float scale)
        {
            p.Fill(v => Sd.Circle(v, new Vector2(cx, 0.63f * scale + (1 - scale) * 0.3f), 0.13f * scale));
            // The body rounding of 0.14 times scale is close to its half-height of 0.17 times
            // scale, so the body reads as a rounded pill.
            p.Fill(v => Sd.Box(v, new Vector2(cx, 0.2f + (1 - scale) * 0.02f),
                new Vector2(0.24f * scale, 0.17f * scale), 0.14f * scale));
        }

        /// <summary>
        /// Holds a square straight-alpha (not premultiplied) RGBA buffer indexed y * size + x, with
        /// row 0 at the bottom. Texture2D.SetPixels expects that order.
        /// </summary>
        class Painter
        {
            readonly int size;
            readonly Color[] px;

            public Painter(int s)
            {
                size = s;
                px = new Color[s * s];
            }

            /// <summary>
            /// Paints the shape given by a distance function, where negative means inside, in one
            /// color using "over" compositing with antialiased coverage.
            /// </summary>
            public void Fill(System.Func<Vector2, float> sdf, Color? color = null)
            {
                Color col = color ?? Color.white;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Samples at pixel centres in unit-square coordinates, for example x = 0
                        // maps to 0.5/128.
                        Vector2 p = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                        // Converts distance to pixel coverage. The distance is scaled to pixels,
                        // so a pixel half a pixel or more inside gets 1, a pixel on the edge gets
                        // 0.5, and one half a pixel or more outside gets 0.
                        float a = Mathf.Clamp01(0.5f - sdf(p) * size);
                        if (a <= 0) continue;
                        int i = y * size + x;
                        Color dst = px[i];
                        // "Over" blend on straight alpha. The new alpha adds the source coverage
                        // to what remains of the destination. Each channel is a coverage-weighted
                        // sum divided by the new alpha, so the buffer stays unpremultiplied. For
                        // example, white at a = 0.5 over an empty pixel gives alpha 0.5 and pure
                        // white color.
                        float oa = a + dst.a * (1 - a);
                        px[i] = oa <= 0 ? Color.clear : new Color(
                            (col.r * a + dst.r * dst.a * (1 - a)) / oa,
                            (col.g * a + dst.g * dst.a * (1 - a)) / oa,
                            (col.b * a + dst.b * dst.a * (1 - a)) / oa, oa);
                    }
            }

            /// <summary>
            /// Erases by scaling existing alpha by one minus coverage, leaving RGB as is. Only
            /// pixels already painted are affected, and later Fills paint over the hole.
            /// </summary>
            public void Cut(System.Func<Vector2, float> sdf)
            {
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 p = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                        float a = Mathf.Clamp01(0.5f - sdf(p) * size);
                        if (a <= 0) continue;
                        // A fully covered pixel drops to alpha 0, and an edge pixel at coverage
                        // 0.5 keeps half its alpha.
                        px[y * size + x].a *= 1 - a;
                    }
            }

            public Sprite ToSprite(string name)
            {
                // Mipmaps are requested here and rebuilt in Apply so the 128-pixel icon stays
                // smooth when drawn much smaller.
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
                // Clamp keeps bilinear sampling at the borders from pulling in pixels from the
                // opposite edge.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels(px);
                tex.Apply(updateMipmaps: true);
                // The pivot is at the centre and 100 pixels per unit, so the sprite is 1.28 world
                // units across.
                return Sprite.Create(tex, new Rect(0, 0, size, size), Vector2.one * 0.5f, 100f);
            }
        }

        /// <summary>
        /// Signed distance functions in unit-square coordinates: negative inside, zero on the
        /// outline, positive outside.
        /// </summary>
        static class Sd
        {
            /// <summary>
            /// Distance from the point to the centre minus the radius, for example -r at the
            /// centre.
            /// </summary>
            public static float Circle(Vector2 p, Vector2 c, float r) => (p - c).magnitude - r;

            public static float Box(Vector2 p, Vector2 c, Vector2 h, float r)
            {
                // Rounded box. Half-extents are shrunk by r, distance is taken to that inner box,
                // and r is subtracted again, so the outer size stays h with corners of radius r.
                // At the centre, with h (0.2, 0.1) and r 0, d is (-0.2, -0.1) and the result is
                // -0.1, the distance to the nearer edge.
                Vector2 d = new Vector2(Mathf.Abs(p.x - c.x), Mathf.Abs(p.y - c.y)) - h + new Vector2(r, r);
                return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude
                    + Mathf.Min(Mathf.Max(d.x, d.y), 0) - r;
            }

            /// <summary>
            /// Moves the point into the box's frame by rotating the offset by -ang, so a positive
            /// ang turns the box counterclockwise about c.
            /// </summary>
            public static float RotBox(Vector2 p, Vector2 c, Vector2 h, float ang, float r)
            {
                Vector2 d = p - c;
                float cs = Mathf.Cos(-ang), sn = Mathf.Sin(-ang);
                d = new Vector2(d.x * cs - d.y * sn, d.x * sn + d.y * cs);
                return Box(d, Vector2.zero, h, r);
            }

            /// <summary>
            /// Capsule: distance to the nearest point on segment a-b, found by projecting and
            /// clamping t to [0, 1] so the ends round off, minus the radius r.
            /// </summary>
            public static float Segment(Vector2 p, Vector2 a, Vector2 b, float r)
            {
                Vector2 pa = p - a, ba = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
                return (pa - ba * t).magnitude - r;
            }

            /// <summary>
            /// The magnitude is the nearest distance to any edge. The point is inside only when all
            /// three Side tests agree, which works for either winding, and the distance is then
            /// negated. There is no radius, so corners stay sharp.
            /// </summary>
            public static float Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
            {
                float d = Mathf.Min(SegDist(p, a, b), Mathf.Min(SegDist(p, b, c), SegDist(p, c, a)));
                bool s1 = Side(p, a, b), s2 = Side(p, b, c), s3 = Side(p, c, a);
                return (s1 != s2 || s2 != s3) ? d : -d;
            }

            // isoceles trapezoid standing on its bottom edge
            public static float Trapezoid(Vector2 p, Vector2 c, float halfBottom, float halfTop, float halfHeight, float r)
            {
                // Corners from the centre and half sizes. For the cone (0.5, 0.5) with halves
                // 0.22, 0.06 and 0.36, the bottom corners are (0.28, 0.14) and (0.72, 0.14), and
                // the top corners are (0.44, 0.86) and (0.56, 0.86).
                Vector2 bl = c + new Vector2(-halfBottom, -halfHeight), br = c + new Vector2(halfBottom, -halfHeight);
                Vector2 tl = c + new Vector2(-halfTop, halfHeight), tr = c + new Vector2(halfTop, halfHeight);
                float d = Mathf.Min(SegDist(p, bl, br), Mathf.Min(SegDist(p, br, tr), Mathf.Min(SegDist(p, tr, tl), SegDist(p, tl, bl))));
                // Inside means strictly between the bottom and top y, and on the same side of each
                // slanted edge as the centre c. That choice makes the test independent of the
                // edges' direction.
                bool inside = p.y > bl.y && p.y < tl.y
                    && Side(p, br, tr) == Side(c, br, tr)
                    && Side(p, tl, bl) == Side(c, tl, bl);
                // Subtracting r grows the outline by r and rounds its corners.
                return (inside ? -d : d) - r;
            }

            /// <summary>
            /// Unsigned distance from p to the nearest point of segment a-b, the same projection as
            /// Segment without a radius.
            /// </summary>
            static float SegDist(Vector2 p, Vector2 a, Vector2 b)
            {
                Vector2 pa = p - a, ba = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
                return (pa - ba * t).magnitude;
            }

            /// <summary>
            /// Sign of the 2D cross product of (b - a) and (p - a): true when p lies to the left of
            /// the direction a to b, false to the right or exactly on the line.
            /// </summary>
            static bool Side(Vector2 p, Vector2 a, Vector2 b) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) > 0;
        }
    }
}
