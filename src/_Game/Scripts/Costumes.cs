/*
 * Holds the costume table, where an id is an index into All, and maps ids to body variants and to
 * the costume actually worn. Entries either replace the whole body (Body) or attach a prop to a
 * bone (Prop). Worn gates any id by demo build and by the current holiday, and Variant numbers the
 * body entries lazily on first call.
 */
using UnityEngine;
namespace PelmeTec
{
    //Dress ups , holiday costumes. Worn cosmetic slot (like hats), only shown while the matching holiday is on.
    //Character bodies replace the whole worker + Wear props ride a worker bone
    public static class Costumes
    {
        /// <summary>
        /// A costume entry, where exactly one of Body or Prop is set for every entry except NONE.
        /// Bone, Offset, Euler, Scale and HideHead are filled only for prop entries, so body
        /// entries leave them at zero.
        /// </summary>
        public struct Def
        {
            public string Name;
            /// <summary>
            /// Left at default only for NONE, which is what makes Worn reject id 0.
            /// </summary>
            public Holiday Holiday;
            public string Body;
            public string Prop;
            public HumanBodyBones Bone;
            public Vector3 Offset;
            public Vector3 Euler;
            public float Scale;
            public bool HideHead;
        }

        /// <summary>
        /// Order is significant: an entry's index is its id, and Variant numbers bodies by their
        /// position here, so inserting or reordering entries changes both.
        /// </summary>
        public static readonly Def[] All =
        {
            new Def { Name = "NONE" },
            Character("WITCH",      Holiday.Halloween,     "SC_Character_Witch"),
            Character("VAMPIRE",    Holiday.Halloween,     "SC_Character_Vampire"),
            Character("FRANKEN",    Holiday.Halloween,     "SC_Character_Frankenstein"),
            Character("DEVIL",      Holiday.Halloween,     "SC_Characte_Devil"),
            Head("PUMPKIN",         Holiday.Halloween,     "SC_Halloween_Pumpkin_04", new Vector3(0f, -0.95f, 0.02f), 1.05f),
            Character("CALAVERA",   Holiday.DayOfTheDead,  "SC_Character_DayOfTheDead"),
            Character("SANTA",      Holiday.Christmas,     "SC_Character_Santa"),
            Character("ELF",        Holiday.Christmas,     "SC_Character_Elf"),
            Wear("SANTA HAT",       Holiday.Christmas,     "SC_Christmas_SantaHat",         new Vector3(0f, -0.12f, 0f), new Vector3(0, 0f, 0f), 0.75f),
            Character("BUNNY",      Holiday.Easter,        "SC_Character_EasterBunnyGuy"),
            Wear("EARS",            Holiday.Easter,        "SC_Easter_BunnyEars",           new Vector3(0f, -0.10f, 0f), new Vector3(0f, 0f, 0f), 0.70f),
            Character("LEPRECHAUN", Holiday.StPatricks,    "SC_Character_Leprechaun"),
            Wear("TOP HAT",         Holiday.StPatricks,    "SC_SaintPatrick_LeprechaunHat", new Vector3(0f, -0.08f, 0f), new Vector3(0f, 0f, 0f), 0.75f),
            Character("UNCLE SAM",  Holiday.July4,         "SC_Character_Uncle_Sam"),
            Wear("DRAGON",          Holiday.ChineseNewYear,"SC_ChineseNewYear_Dragon_Head", new Vector3(0f, -0.55f, 0.30f), new Vector3(0f, 0f, 0f), 1.05f),
            Wear("SOMBRERO",        Holiday.CincoDeMayo,   "SC_CincoDeMayo_Sombrero",        new Vector3(0f, -0.12f, 0f), new Vector3(0f, 0f, 0f), 0.75f),
            Wear("ROSE",            Holiday.Valentines,    "SC_Valentines_Rose",            new Vector3(0.05f, -0.87f, 0.42f), new Vector3(0f, 0f, 90f), 0.9f),
            Wear("PARTY HAT",       Holiday.Birthday,      "SC_Birthday_Hat_01",            new Vector3(0f, -0.05f, 0f), new Vector3(0f, 0f, 0f), 0.9f),
        };
        static Def Character(string name, Holiday h, string prefab)
        { return new Def { Name = name, Holiday = h, Body = prefab }; }
        /// <summary>
        /// Prop attached to a bone, the head unless told otherwise.
        /// </summary>
        static Def Wear(string name, Holiday h, string prefab, Vector3 offset, Vector3 euler, float scale, HumanBodyBones bone = HumanBodyBones.Head)
        { return new Def { Name = name, Holiday = h, Prop = prefab, Bone = bone, Offset = offset, Euler = euler, Scale = scale }; }
        /// <summary>
        /// Head-bone prop with no rotation that also sets HideHead, as used by PUMPKIN.
        /// </summary>
        static Def Head(string name, Holiday h, string prefab, Vector3 offset, float scale)
        { return new Def { Name = name, Holiday = h, Prop = prefab, Bone = HumanBodyBones.Head, Offset = offset, Scale = scale, HideHead = true }; }

        //Body variant per costume: -1 for none or props, bodies numbered from 2 in list order
        static int[] variants;
        //Body variant by id, -1 when the id is out of range or has no body
        public static int Variant(int id)
        {
            // Built once on the first call and cached after that.
            if (variants == null)
            {
                variants = new int[All.Length];
                int b = 2;
                // Counter starts at 2 and only advances on body entries: WITCH (1) is 2, DEVIL (4)
                // is 5, PUMPKIN (5) is -1, CALAVERA (6) is 6, BUNNY (10) is 9 and UNCLE SAM (14)
                // is 11.
                for (int i = 0; i < All.Length; i++) variants[i] = All[i].Body != null ? b++ : -1;
            }
            // Id 0 and out-of-range ids are rejected before indexing the array.
            return id > 0 && id < All.Length ? variants[id] : -1;
        }
        //Worn costume: 0 in the demo, for bad ids or out of season, else the id
        public static int Worn(int id)
        {
            // Every non-zero id must match Holidays.Current exactly, so ROSE (Valentines) is worn
            // only while that holiday is current.
            if (Demo.Build || id <= 0 || id >= All.Length
                || All[id].Holiday == default || All[id].Holiday != Holidays.Current) return 0;
            return id;
        }
    }
}//ns
