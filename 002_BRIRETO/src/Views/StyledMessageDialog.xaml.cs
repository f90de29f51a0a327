/*
 * Replaces the standard message box with a styled dialog. The constructor hides all four buttons,
 * Configure fills the title, text, icon and up to four labelled buttons, and each button click
 * stores a fixed MessageBoxResult in Tag before closing. Callers must call Configure before
 * ShowDialog and read Tag afterwards; a dialog closed from its title bar leaves Tag null.
 */
using System.Windows;
using System.Windows.Media;

namespace BRIRETO.Views
{
    public partial class StyledMessageDialog : Window
    {
        public StyledMessageDialog()
        {
            InitializeComponent();
            
            // Ensure buttons are hidden by default (since we will show them dynamically)
            Btn1.Visibility = Visibility.Collapsed;
            Btn2.Visibility = Visibility.Collapsed;
            Btn3.Visibility = Visibility.Collapsed;
            Btn4.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Buttons are filled left to right from the label array, so two labels show only Btn1 and
        /// Btn2. A null array shows no buttons, and labels beyond the fourth are ignored.
        /// </summary>
        public void Configure(string message, string title, string[] buttons, MessageBoxImage icon)
        {
            MessageText.Text = message;
            TitleText.Text = title ?? string.Empty;
            // A null or empty title falls back to 알림 for the window caption, while the header text
            // just becomes empty.
            Title = string.IsNullOrEmpty(title) ? "알림" : title;
            
            // 기본값 초기화
            Btn1.IsDefault = false;
            Btn2.IsDefault = false;
            Btn3.IsDefault = false;
            Btn4.IsDefault = false;

            // 아이콘 처리
            IconCanvas.Children.Clear();
            
            // 공용 색상 Brush
            var accentBrush = new SolidColorBrush(Color.FromRgb(79, 70, 229)); // Indigo-600 (Primary)
            
            // Only information and error icons draw a shape; warning, question or none leave the
            // cleared canvas empty.
            if (icon == MessageBoxImage.Information || icon == MessageBoxImage.Asterisk)
            {
                // Circle for Info
                var circle = new System.Windows.Shapes.Ellipse 
                { 
                    Width = 24, Height = 24, 
                    Fill = accentBrush 
                };
                IconCanvas.Children.Add(circle);
            }
            else if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Hand || icon == MessageBoxImage.Stop)
            {
                var square = new System.Windows.Shapes.Rectangle
                {
                    Width = 24, Height = 24, 
                    Fill = Brushes.DarkRed
                };
                IconCanvas.Children.Add(square);
            }

            // 버튼 할당
            var btnList = buttons ?? new string[0];

            if (btnList.Length > 0)
            {
                Btn1.Content = btnList[0];
                Btn1.Visibility = Visibility.Visible;
                Btn1.IsDefault = true; // 첫 번째 버튼을 기본 포커스로
            }

            if (btnList.Length > 1)
            {
                Btn2.Content = btnList[1];
                Btn2.Visibility = Visibility.Visible;
            }

            if (btnList.Length > 2)
            {
                Btn3.Content = btnList[2];
                Btn3.Visibility = Visibility.Visible;
            }

            if (btnList.Length > 3)
            {
                Btn4.Content = btnList[3];
                Btn4.Visibility = Visibility.Visible;
            }

            // Focus waits for Loaded because the button cannot take keyboard focus before the
            // window is shown.
            this.Loaded += (_, _) => 
            {
                if (Btn1.Visibility == Visibility.Visible)
                    Btn1.Focus();
            };
        }

        /// <summary>
        /// The result depends on the button's position, not its label: Btn1 always yields Yes, Btn2
        /// No, Btn3 OK and Btn4 Cancel. Callers must map their label order to these values.
        /// </summary>
        private void Btn1_Click(object sender, RoutedEventArgs e)
        {
            Tag = MessageBoxResult.Yes;
            Close();
        }

        private void Btn2_Click(object sender, RoutedEventArgs e)
        {
            Tag = MessageBoxResult.No;
            Close();
        }

        private void Btn3_Click(object sender, RoutedEventArgs e)
        {
            Tag = MessageBoxResult.OK;
            Close();
        }

        private void Btn4_Click(object sender, RoutedEventArgs e)
        {
            Tag = MessageBoxResult.Cancel;
            Close();
        }
    }
}
