/*
 * The main window: a plain view over MainWindowViewModel, which App sets as its DataContext.
 * Every button is bound to a command of the view model, and the grid rows pass themselves as the
 * parameter of the per-row collect and diagnose commands.
 */
using System.Windows;

namespace BRIRETO.Views
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
