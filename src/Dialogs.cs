/*
 * Wraps message boxes for yes/no confirmation, information and error notices. Each box is parented
 * to the owner only when the owner is non-null and visible; otherwise it is shown unowned.
 */
using System.Windows;

namespace LorreMex
{
    /// MessageBox를 감싸 소유 창이 보이면 그 창 위에 표시한다.
    public static class Dialogs
    {
        public static bool Confirm(Window owner, string message, string title = "확인")
        {
            MessageBoxResult r;
            // No is the default button, so pressing Enter without choosing declines. Confirm
            // returns true only for Yes.
            if (owner != null && owner.IsVisible)
                r = MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            else
                r = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            return r == MessageBoxResult.Yes;
        }

        public static void Info(Window owner, string message, string title = "알림")
        {
            if (owner != null && owner.IsVisible)
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Error(Window owner, string message, string title = "오류")
        {
            // Errors are shown with the warning icon, not the error icon.
            if (owner != null && owner.IsVisible)
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
