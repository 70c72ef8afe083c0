using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    public class Marquee : MonoBehaviour
    {
        // A cinema sign. Every board shows the bill for the current slot of the server's clock
        // (server time / Period), shifted by its own offset, so all clients agree without anything
        // being sent. When the slot moves on, each board takes its letters down one by one and puts
        // the new bill up, the boards a little apart, while the bulbs flicker. The first slot seen
        // is shown at once, without the act.
        public static Marquee Instance { get; private set; }
        // Ten seconds is long enough to read and quick enough to notice.
        public float Period = 10f;
        public int Slot { get; private set; } = int.MinValue;
        // True from the moment the slot moved on until every board has its new bill up.
        public bool Changing => changeStart >= 0f;

        // Stagger is how far apart the boards start, in seconds. TakeDown and PutUp are letters
        // per second. Flicker is how long the bulbs scatter after a change.
        private const float Stagger = 0.35f;
        private const float TakeDown = 24f;
        private const float PutUp = 13f;
        private const float Flicker = 1.1f;
        private float changeStart = -1f;
        private int bulbMask = -1;
        private struct Anim { public int From, TopLen, Len, Shown; public bool Swapped; }
        private Anim[] anim;
        private Material[] bulbMats;
        // Titles and Tags split into their two lines once.
        private static string[][] titles, tags;

        public enum Feed { Fixed, Titles, Tags }
        [System.Serializable] public class Board
        {
            public TextMeshPro Top, Bottom;         // the two lines of the bill
            public Feed Feed;
            // Where the clock falls in this board's rotation, so they don't all show the same bill.
            public int Offset;
        }
        public Board[] Boards;
        public Renderer[] Bulbs;

        public static readonly string[] Titles = {
            "POTHOLE 2:|THE DEEPENING", "THE CONE|RANGER", "HONEY, I SHRUNK|THE BUDGET",
            "SNAKES ON A|STORM DRAIN", "FAST & FURIOUS:|PARKING ENFORCEMENT", "GONE WITH THE|WIND (THE BINS)",
            "JURASSIC PARK|(AND RIDE)", "THE GOOD, THE BAD|AND THE DETOUR", "12 ANGRY|RATEPAYERS",
            "THE LITTER|MERMAID", "RAIDERS OF THE|LOST WRENCH", "STAR WARS:|THE PHANTOM PERMIT",
            "PLANET OF THE|TRASH PANDAS", "NO COUNTRY FOR|OLD CONES", "THE SHAWSHANK|REDEVELOPMENT",
            "DIE HARD HAT|WITH A VENGEANCE", "INDIANA CONES|TEMPLE OF DETOURS", "THE SILENCE OF|THE LEAF BLOWERS",
            "APOCALYPSE|NOW-ISH", "A NIGHTMARE ON|ELM ST ROADWORKS", "TERMINATOR 2:|RUBBISH DAY",
            "THERE WILL BE|PUDDLES", "FINDING|PARKING", "E.T. PHONE|THE COUNCIL",
            "THE MATTRESS|RELOADED", "THE GREAT|GASKET",
            "MISSION:|PERMIT PENDING", "THE LORD OF THE|ROUNDABOUTS",
            "BACK TO THE|BUDGET MEETING", "CLOSE ENCOUNTERS|OF THE KERB KIND",
            "HARRY POTHOLE &|THE GOBLET OF TAR",
            "TOP GUN:|STAPLE GUN",
            "MAD MAX:|FURY ROADWORKS",
            "SAVING PRIVATE|PARKING SPACE",
            "THE BOURNE|DETOUR"
        };
        public static readonly string[] Tags = {
            "RATED C|FOR CONES", "NO REFUNDS|NO PARKING", "MATINEE|TUES 2 PM", "POPCORN|(DAY OLD)", "SEAT 4F|STILL BROKEN",
            "COMING|SOON", "NO CONES|IN LOBBY", "FREE REFILLS|OF POTHOLES", "SENIORS|HALF PRICE", "PHONES OFF|RADIOS OFF"
        };

        private static string[][] Split(string[] src)
        {
            var split = new string[src.Length][];
            for (var i = 0; i < src.Length; i++) split[i] = src[i].Split('|');
            return split;
        }
        private static double Now()
        {
            var net = NetworkManager.Singleton;
            // Off the network each machine uses its own clock, so boards agree across clients only
            // while listening.
            return net && net.IsListening ? net.ServerTime.Time : Time.timeAsDouble;
        }
        /// <summary>
        /// This is never negative: Mod(-3, 10) is 7. A negative offset or slot still indexes the
        /// list.
        /// </summary>
        private static int Mod(int a, int n) => ((a % n) + n) % n;
        // A board's bill for a slot, shifted by its offset.
        private string[] Bill(Board b, int slot)
        {
            return b.Feed == Feed.Titles
                ? titles[Mod(slot * 2 + b.Offset, titles.Length)]
                : tags[Mod(slot + b.Offset, tags.Length)];
        }

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        static readonly Color BulbOn = new Color(1f, 0.8f, 0.35f), BulbOff = new Color(0.72f, 0.68f, 0.6f);
        static readonly Color GlowOn = new Color(1f, 0.55f, 0.12f) * 2.2f, GlowOff = new Color(0.03f, 0.02f, 0.01f);
        void Awake()
        {
            Instance = this;
            // The split lists are static and shared by every marquee.
            if (titles == null) titles = Split(Titles);
            if (tags == null) tags = Split(Tags);
            anim = new Anim[Boards.Length];
            bulbMats = new Material[Bulbs.Length];
            for (var i = 0; i < Bulbs.Length; i++) bulbMats[i] = Bulbs[i].material;
        }

        // Renderer.material made a copy of each bulb's material; those copies are not
        // cleaned up along with the scene.
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (bulbMats != null) foreach (var m in bulbMats) if (m) Object.Destroy(m);
        }

        void Update()
        {
            var now = Now();
            // At now = 37.2 and Period 10 this is slot 3. Period must be above zero.
            var n = (int)System.Math.Floor(now / Period);
            // int.MinValue means "not heard anything yet": the first slot is adopted as where
            // things are and shown at once. Any later change is played out.
            if (n != Slot)
            {
                var first = Slot == int.MinValue;
                Slot = n;
                for (var i = 0; i < Boards.Length; i++)
                {
                    var b = Boards[i];
                    if (b.Feed == Feed.Fixed) continue;
                    if (first) { Put(i, Bill(b, n)); Show(i, anim[i].Len); continue; }
                    // Take down from however much is showing now.
                    anim[i] = new Anim { From = anim[i].Shown, TopLen = anim[i].TopLen, Len = anim[i].Len, Shown = anim[i].Shown };
                }
                // Slots follow server time, but the animation runs on local Time.time.
                changeStart = first ? -1f : Time.time;
            }
            if (changeStart >= 0f) Animate(Time.time - changeStart);
            Chase(now);
        }

        // Each board takes its letters down, swaps in the new bill and puts it up, one board
        // a little after the other.
        private void Animate(float t)
        {
            var moving = false;
            for (var i = 0; i < Boards.Length; i++)
            {
                var b = Boards[i];
                if (b.Feed == Feed.Fixed) continue;
                // Board i starts i * 0.35 s late. Fixed boards still take up a place in the
                // stagger.
                var d = t - i * Stagger;               // this board's own time
                if (d < 0f) { moving = true; continue; }
                // 20 letters at 24 a second are gone after about 0.83 s. A new 26-letter bill then
                // takes 2 s at 13 a second.
                var end = anim[i].From / TakeDown;     // when it is empty
                int shown;
                if (d < end) shown = anim[i].From - (int)(d * TakeDown);
                else
                {
                    // At the bottom, once, put the new bill up.
                    if (!anim[i].Swapped) { Show(i, 0); Put(i, Bill(b, Slot)); anim[i].Swapped = true; }
                    shown = Mathf.Min(anim[i].Len, (int)((d - end) * PutUp));
                }
                // A board is finished only once it has swapped and its whole new bill is up.
                if (!anim[i].Swapped || shown < anim[i].Len) moving = true;
                Show(i, shown);
            }
            if (!moving) changeStart = -1f;
        }

        private void Put(int i, string[] lines)
        {
            var b = Boards[i];
            // A bill without '|' leaves the bottom line empty.
            var bottom = lines.Length > 1 ? lines[1] : "";
            b.Top.text = lines[0]; b.Bottom.text = bottom;
            anim[i].TopLen = lines[0].Length;
            anim[i].Len = lines[0].Length + bottom.Length;
        }
        // TMP lays out the whole string and only limits how many characters it draws, so a
        // line keeps its size and its wrapping while the letters come and go.
        private void Show(int i, int n)
        {
            anim[i].Shown = n;
            var b = Boards[i];
            // For "THE CONE|RANGER", TopLen is 8. At n = 11 the top shows 8 letters and the bottom
            // 3.
            var topN = Mathf.Min(n, anim[i].TopLen);
            var bottomN = Mathf.Max(0, n - anim[i].TopLen);
            if (b.Top.maxVisibleCharacters != topN) b.Top.maxVisibleCharacters = topN;
            if (b.Bottom.maxVisibleCharacters != bottomN) b.Bottom.maxVisibleCharacters = bottomN;
        }

        // Normally one dark bulb chases around the rim, six steps a second. For a moment after
        // the slot moves on, all the bulbs blink on and off together instead.
        private void Chase(double now)
        {
            var count = bulbMats.Length;
            if (count == 0) return;
            // Six steps a second. The modulo keeps the double well inside int range and wraps
            // every 100000 s.
            var idx = (int)(now * 6.0 % 600000.0);
            int mask = 0;
            bool scatter = changeStart >= 0f && Time.time - changeStart < Flicker;
            for (var k = 0; k < count; k++)
                if (scatter ? (idx & 1) == 0 : k != idx % count) mask |= 1 << k;
            // Materials are written only when the pattern changes. The first mask seldom equals
            // the starting -1.
            if (mask == bulbMask) return;
            bulbMask = mask;
            for (var k = 0; k < count; k++)
            {
                var on = (mask & (1 << k)) != 0;
                bulbMats[k].SetColor(BaseColor, on ? BulbOn : BulbOff);
                bulbMats[k].SetColor(Emission, on ? GlowOn : GlowOff);
            }
        }
    }
}
