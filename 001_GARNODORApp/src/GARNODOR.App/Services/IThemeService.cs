/*
 * Lists theme names and applies one chosen by name.
 */
using System.Collections.Generic;

namespace GARNODOR.App.Services;

public interface IThemeService
{
    IReadOnlyList<string> AvailableThemes { get; }

    void ApplyTheme(string themeName);
}
