namespace PelmeTec
{
    /// <summary>
    /// The emotes, by id (the low four bits of NetworkPlayer.EmoteCounter): ids below 5 play the
    /// animator state "Emote_" + Clips[id], 5 to 7 are the procedural LAUGH, SASS and FOLD poses.
    /// </summary>
    public static class Emotes
    {
        public static readonly string[] Clips = { "Wave", "Cheer", "Point", "Shrug", "Dance" };
        public static readonly string[] Names = { "WAVE", "CHEER", "OVER THERE", "SHRUG", "DANCE", "LAUGH", "SASS", "FOLD" };
        public static int Count => Names.Length;
    }
}
