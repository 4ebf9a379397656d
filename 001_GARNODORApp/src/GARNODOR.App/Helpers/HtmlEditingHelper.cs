namespace GARNODOR.App.Helpers;



/// <summary>

/// An edited HTML body with its selection start and length. Value equality and

/// deconstruction come from the compiler.

/// </summary>

public readonly record struct HtmlEdit(string Text, int SelectStart, int SelectLength);
