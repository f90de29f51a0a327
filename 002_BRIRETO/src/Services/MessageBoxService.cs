/*
 * Shows StyledMessageDialog modally in place of the standard MessageBox. It turns the button set
 * into label texts (any other value, including OK, gets a single confirm label) and returns the
 * MessageBoxResult the dialog leaves in its Tag.
 */
using System.Windows;

namespace BRIRETO.Services
{
    /// <summary>
    /// Styled MessageBox를 표준 MessageBox처럼 사용하기 위한 서비스
    /// </summary>
    public static class MessageBoxService
    {
        /// <summary>
        /// Styled MessageBox 표시 (표준 MessageBox.Show 호환)
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dialog = new Views.StyledMessageDialog();
            
            // 버튼 텍스트 변환
            string[] buttonTexts = buttons switch
            {
                MessageBoxButton.OKCancel => new[] { "확인", "취소" },
                MessageBoxButton.YesNo => new[] { "예", "아니오" },
                MessageBoxButton.YesNoCancel => new[] { "예", "아니오", "취소" },
                _ => new[] { "확인" }
            };

            // The owner is the main window while an application is running, and null otherwise.
            dialog.Owner = Application.Current?.MainWindow;
            dialog.Configure(message, title, buttonTexts, icon);
            
            dialog.ShowDialog();
            
            // A dialog closed without setting Tag yields MessageBoxResult.None; a set Tag must
            // hold a boxed MessageBoxResult for this cast to succeed.
            return (MessageBoxResult)(dialog.Tag ?? MessageBoxResult.None);
        }
    }
}
