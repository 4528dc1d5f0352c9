/*
 * Two string constants, tray and exit, naming the possible close actions.
 */
namespace RalmeRio.Models;

public static class CloseActions
{
    public const string Tray = "tray";
    public const string Exit = "exit";
}
