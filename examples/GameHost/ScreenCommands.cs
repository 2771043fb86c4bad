// The player's hands and eyes on the menus: key presses, clicks on visible buttons, what the screen shows.
internal static class ScreenCommands
{
    public const string Help = "";

    public static bool Try(string command) => false;
}
