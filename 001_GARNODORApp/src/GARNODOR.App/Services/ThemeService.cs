/*
 * Swaps the application theme by loading the named theme's resource dictionary into the first
 * merged-dictionary slot; unknown names fall back to Light.
 */
using System.Windows;
namespace GARNODOR.App.Services;
public class ThemeService : IThemeService
{
    private static readonly Dictionary<string, string> ThemeFiles = new()
    {
        ["Light"] = "Themes/Brushes.xaml",
        ["Dark"] = "Themes/ThemeDark.xaml",
        ["RalnoNix Blue"] = "Themes/ThemeRalnoNixBlue.xaml"
    };
    public IReadOnlyList<string> AvailableThemes { get; } = ThemeFiles.Keys.ToList();
    public void ApplyTheme(string themeName)
    {
        var themePath = ThemeFiles.TryGetValue(themeName, out var path) ? path : ThemeFiles["Light"];
        var newTheme = new ResourceDictionary
        {
            Source = new Uri(themePath, UriKind.Relative)
        };
        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
        if (mergedDictionaries.Count > 0)
        {
            // Replacing slot 0 instead of adding keeps a single theme dictionary active, and this
            // relies on the theme sitting first.
            mergedDictionaries[0] = newTheme;
        }
        else
        {
            mergedDictionaries.Add(newTheme);
        }
    }
}
