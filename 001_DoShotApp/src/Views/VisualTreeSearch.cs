global using static DoShot.App.Views.VisualTreeSearch;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DoShot.App.Views;

/// <summary>Tree walk shared by the windows that route clicks by the element under the mouse.</summary>
public static class VisualTreeSearch
{
    /// <summary>The nearest T from <paramref name="d"/> upwards, the start node included; walks Runs and other non-visual nodes too.</summary>
    public static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        for (var node = d; node != null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is T match) return match;
        }
        return null;
    }
}
