using System.Windows;
using System.Windows.Media;

namespace GARNODOR.App.Helpers;

/// <summary>
/// Walks up the visual tree (the logical tree for elements that are not visuals, such as a Run).
/// </summary>
public static class VisualTreeHelpers
{
    /// <summary>Returns <paramref name="node"/> or its nearest ancestor of type <typeparamref name="T"/>, or null.</summary>
    public static T? FindAncestorOrSelf<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T match)
            {
                return match;
            }

            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return null;
    }
}
