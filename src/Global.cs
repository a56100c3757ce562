/*
 * Holds two shared constants: a highlight width and a highlight color value.
 */
namespace TRTCScreenLive;

internal static class Global
{
    public const int HighlightWidth = 1;
    public const int HighlightColor = 0x00FF0000;
}
