/*
 * Holds the app-wide display labels for the three custom "Other" fields in one shared instance.
 * Apply cleans all three labels through Normalize and then raises PropertyChanged for each one, so
 * bound views refresh.
 */
using System.ComponentModel;

namespace GARNODOR.Core.Settings;

public sealed class CustomFieldLabels : INotifyPropertyChanged
{
    public const int MaxLength = 30;
    public const string DefaultOther1 = "Other 1";
    public const string DefaultOther2 = "Other 2";
    public const string DefaultOther3 = "Other 3";

    private string other1 = DefaultOther1;
    private string other2 = DefaultOther2;
    private string other3 = DefaultOther3;

    private CustomFieldLabels()
    {
    }

    public static CustomFieldLabels Current { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Other1 => other1;
    public string Other2 => other2;
    public string Other3 => other3;

    public void Apply(string? label1, string? label2, string? label3)
    {
        // All three fields are written before any event fires, so a handler that reads another
        // label already sees its new value.
        other1 = Normalize(label1, DefaultOther1);
        other2 = Normalize(label2, DefaultOther2);
        other3 = Normalize(label3, DefaultOther3);

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Other1)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Other2)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Other3)));
    }

    /// <summary>
    /// A null or blank label gives the fallback. A 35-character label keeps its first 30
    /// characters, and any spaces left at the cut are trimmed, so the result can be shorter than
    /// 30.
    /// </summary>
    public static string Normalize(string? label, string fallback)
    {
        var value = (label ?? "").Trim();

        if (value.Length == 0)
        {
            return fallback;
        }

        if (value.Length <= MaxLength)
        {
            return value;
        }

        return value[..MaxLength].Trim();
    }
}
