// The player's hands in a match: the game's input acting on its objects, and what this machine sees.
internal static class MatchCommands
{
    public const string Help = "";

    public static bool Try(string command) => false;
}
