// Stand-in for Unity Multiplayer Services, written here from the game's callers; not the maker's code.
namespace Unity.Services.Multiplayer
{
    /// <summary>The package's entry point; the game imports the namespace but calls nothing in it.</summary>
    public static class MultiplayerService
    {
    }
}
