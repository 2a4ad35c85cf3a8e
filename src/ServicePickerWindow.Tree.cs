using System.Windows;
using System.Windows.Media;

namespace LorreMex;

public sealed partial class ServicePickerWindow
{
    /// <summary>시각적 트리에서 T 형식의 가장 가까운 조상(자기 자신 포함). 없으면 null.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
