using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// How a worker looks: body (0 man, 1 woman, 2 shaved man), skin tone, hard hat and holiday
    /// costume. Skin and hat -1 are AUTO: picked by the worker's slot in the crew. Packed into one
    /// int for the network and PlayerPrefs, a nibble each: body, skin+1, hat+1, then the costume.
    /// </summary>
    public struct WorkerLook
    {
        public int Body, Skin, Hat, Costume;

        public static readonly string[] BodyNames = { "MAN", "WOMAN", "SHAVED" };
        public static readonly Color32[] SkinTones =
        {
            new Color32(241, 194, 152, 255), new Color32(255, 224, 196, 255), new Color32(224, 172, 120, 255),
            new Color32(198, 134, 90, 255), new Color32(141, 85, 54, 255), new Color32(92, 58, 38, 255),
        };
        public static readonly Color32[] HatColors =
        {
            new Color32(218, 171, 52, 255), new Color32(232, 118, 36, 255), new Color32(236, 236, 230, 255),
            new Color32(200, 56, 35, 255), new Color32(34, 103, 178, 255), new Color32(44, 108, 75, 255),
            new Color32(119, 104, 174, 255),
        };

        /// <summary>The default: the man, tone and hat by crew slot, plain clothes.</summary>
        public static WorkerLook Auto => new WorkerLook { Body = 0, Skin = -1, Hat = -1, Costume = 0 };

        /// <summary>This machine's look, kept in PlayerPrefs.</summary>
        public static WorkerLook Saved
        {
            get => Unpack(PlayerPrefs.GetInt("cs_look", Auto.Pack()));
            set => PlayerPrefs.SetInt("cs_look", value.Pack());
        }

        /// <summary>The shaved man wears the man's model with no hair.</summary>
        public bool Shaven => Body == 2;
        /// <summary>The base body model, costume aside.</summary>
        public int Model => Body == 1 ? 1 : 0;
        /// <summary>The model shown: a costume body while its costume is worn, else the base body.</summary>
        public int Variant
        {
            get
            {
                int v = Costumes.Variant(Costumes.Worn(Costume));
                return v >= 0 ? v : Model;
            }
        }

        public int Pack() => (Body & 15) | ((Skin + 1) & 15) << 4 | ((Hat + 1) & 15) << 8 | Costume << 12;

        /// <summary>Every field brought back into range, so a bad number from anyone is a valid look.</summary>
        public static WorkerLook Unpack(int packed)
        {
            int costume = packed >> 12;
            return new WorkerLook
            {
                Body = Mathf.Min(packed & 15, BodyNames.Length - 1),
                Skin = Mathf.Min((packed >> 4 & 15) - 1, SkinTones.Length - 1),
                Hat = Mathf.Min((packed >> 8 & 15) - 1, HatColors.Length - 1),
                Costume = costume > 0 && costume < Costumes.All.Length ? costume : 0,
            };
        }

        public Color SkinColor(int colorIndex) => SkinTones[Skin >= 0 ? Skin : Mathf.Abs(colorIndex) % SkinTones.Length];
        public Color HatColor(int colorIndex) => HatColors[Hat >= 0 ? Hat : Mathf.Abs(colorIndex) % HatColors.Length];

        static readonly int SkinId = Shader.PropertyToID("_SkinColor"), HatId = Shader.PropertyToID("_HatColor"),
            HairId = Shader.PropertyToID("_Hair");

        /// <summary>Recolours a worker model: each skinned mesh gets its own "_Look" material with the
        /// skin and hat tints, and the hair off when shaven.</summary>
        public static void Apply(GameObject model, Color skin, Color hat, bool shaven)
        {
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var m = r.sharedMaterial;
                if (!m) continue;
                if (!m.name.EndsWith("_Look")) r.sharedMaterial = m = new Material(m) { name = m.name + "_Look" };
                m.SetColor(SkinId, skin);
                m.SetColor(HatId, hat);
                m.SetFloat(HairId, shaven ? 0f : 1f);
            }
        }

        /// <summary>Shows the variant this look wears and hides the others, applies the colours and
        /// the costume prop, and returns the shown root.</summary>
        public static Transform Dress(Transform[] variants, WorkerLook look, Color skin, Color hat)
        {
            int v = look.Variant;
            if (v >= variants.Length) v = Mathf.Min(look.Model, variants.Length - 1);   // a model set without that costume body
            for (int i = 0; i < variants.Length; i++)
                if (variants[i]) variants[i].gameObject.SetActive(i == v);
            var root = variants[v];
            Apply(root.gameObject, skin, hat, look.Shaven);
            if (root.TryGetComponent<CostumeRack>(out var rack)) rack.Wear(Costumes.Worn(look.Costume));
            return root;
        }
    }
}
