using System.Windows;
using System.Windows.Media;

namespace LorreMex;

public partial class LogPanel
{
    /// <summary>시각적 트리에서 T 형식의 첫 자손 (예: ListBox 안의 ScrollViewer).</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
