// Stand-in for the game's assembly (not available here): the menu screen controller.
public class MenuScreenController
{
    /// <summary>Whether a menu screen is open; the host sets it.</summary>
    public static bool MenuOpen;

    public static bool IsOpen() => MenuOpen;
}
