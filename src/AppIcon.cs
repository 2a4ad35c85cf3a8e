/*
 * Loads the executable's own icon once and caches it, then converts it into a frozen WPF image
 * that Apply sets on windows. Image is always built from the cached Icon.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingIcon = System.Drawing.Icon;

namespace LorreMex
{
    /// EXE에 포함된 아이콘(.csproj ApplicationIcon)을 WPF 윈도우 아이콘으로 사용한다.
    public static class AppIcon
    {
        private static ImageSource? _image;
        private static DrawingIcon? _icon;

        public static DrawingIcon Icon
        {
            get
            {
                if (_icon == null)
                {
                    try
                    {
                        // A null process path or a failed extraction throws, and the catch falls
                        // back to the stock application icon, so Icon never returns null.
                        _icon = DrawingIcon.ExtractAssociatedIcon(System.Environment.ProcessPath!);
                    }
                    catch
                    {
                        _icon = System.Drawing.SystemIcons.Application;
                    }
                }
                return _icon!;
            }
        }
        public static ImageSource? Image
        {
            get
            {
                if (_image == null)
                {
                    try
                    {
                        _image = Imaging.CreateBitmapSourceFromHIcon(
                            Icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the cached image immutable and usable from any thread. If
                        // the conversion throws, _image stays null and the next access tries
                        // again.
                        _image.Freeze();
                    }
                    catch { }
                }
                return _image;
            }
        }

        /// 윈도우 좌상단/작업 표시줄 아이콘에 앱 아이콘을 적용한다.
        public static void Apply(Window w)
        {
            var img = Image;
            if (img != null) w.Icon = img;
        }
    }
}
