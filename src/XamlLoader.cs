using System.Windows;

namespace LorreMex;

/// <summary>Resources/ 의 XAML(x:Class 없는 Page)을 불러오고, 이름으로 요소를 찾는다.</summary>
public static class XamlLoader
{
    public static object Load(string file)
        => Application.LoadComponent(new Uri("/LorreMex;component/Resources/" + file, UriKind.Relative));

    public static FrameworkElement LoadElement(string file) => (FrameworkElement)Load(file);

    /// <summary>root 의 이름 범위에서 name 요소를 T 로 찾는다. 없거나 형식이 다르면 예외.</summary>
    public static T Find<T>(FrameworkElement root, string name) where T : class
        => root.FindName(name) as T
           ?? throw new InvalidOperationException($"화면 구성에 '{name}' ({typeof(T).Name}) 요소가 없습니다.");
}
