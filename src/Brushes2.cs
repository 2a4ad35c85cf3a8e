/*
 * Builds frozen solid brushes from color strings and keeps four status brushes that are created
 * once and shared. A string the color converter cannot parse makes Make throw.
 */
using System.Windows.Media;

namespace LorreMex
{
    public static class Brushes2
    {
        public static SolidColorBrush Make(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        public static readonly SolidColorBrush Running = Make("#2E7D32");
        public static readonly SolidColorBrush Stopped = Make("#C62828");
        public static readonly SolidColorBrush Pending = Make("#EF6C00");
        public static readonly SolidColorBrush Unknown = Make("#757575");
    }
}
