/*
 * Loads a dark or light palette into the WPF application's shared brush resources, resolving
 * "System" from the Windows per-user app theme setting.
 */
using System.Windows.Media;

namespace RalsaTec.App;

public static class Theme
{
    public static void Apply(string mode)
    {
        // Any mode other than "Dark" or "System" gives the light palette.
        var dark = mode == "Dark";
        if (mode == "System")
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value counts as light; only an int value of 0 means dark.
            dark = key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        // Each color pairs by index with the same position in keys, so both arrays must keep
        // matching order and length.
        var colors = dark
            ? new[] { "#111D1B", "#1A2926", "#EAF2EF", "#A6BAB2", "#33453E", "#273B33", "#DBAD52" }
            : new[] { "#F3F5F4", "#FFFFFF", "#172D2A", "#60716D", "#DCE4E1", "#E8EEEB", "#B3832B" };
        var keys = new[] {
            "BackgroundBrush", "SurfaceBrush", "TextBrush", "MutedBrush", "LineBrush", "HoverBrush", "AccentBrush"
        };
        for (int i = 0; i < keys.Length; i++)
            System.Windows.Application.Current.Resources[keys[i]] =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
    }
}
