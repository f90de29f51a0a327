/*
 * Forwards input from the login dialog to LoginWindowViewModel and, after closing, exposes its
 * result (success flag, member id, email, name, token) to the caller. There are two modes, email
 * with password and an id with a shared password. Each field's Enter key goes to its own ViewModel
 * handler, so the ViewModel decides whether to move focus or log in.
 */
using System.Windows;
using BRIRETO.Services;
using BRIRETO.ViewModels;

namespace BRIRETO.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginWindowViewModel _viewModel;

        public bool LoginSuccessful => _viewModel.LoginSuccessful;
        public string? MemberEmail => _viewModel.MemberEmail;
        public int? MemberId => _viewModel.MemberId;
        public string? MemberName => _viewModel.MemberName;
        public string? Token => _viewModel.Token;

        public LoginWindow(IApiService apiService)
        {
            InitializeComponent();
            
            _viewModel = new LoginWindowViewModel(apiService);
            DataContext = _viewModel;

            // ViewModel 이벤트 구독
            _viewModel.RequestClose += (sender, args) => 
            {
                // The dialog result mirrors LoginSuccessful, so ShowDialog returns true only after
                // a successful login.
                DialogResult = _viewModel.LoginSuccessful;
                Close();
            };

            _viewModel.RequestFocusPassword += (sender, args) => PasswordBox.Focus();
            _viewModel.RequestFocusSimplePassword += (sender, args) => SimplePasswordBox.Focus();

            // PasswordBox 수동 바인딩
            PasswordBox.PasswordChanged += (sender, args) => _viewModel.Password = PasswordBox.Password;
            // PasswordBox.Password is not a dependency property and cannot be bound, so each
            // change is copied into the ViewModel by hand; without this the ViewModel would see no
            // password at all.
            SimplePasswordBox.PasswordChanged += (sender, args) => _viewModel.SimplePassword = SimplePasswordBox.Password;

            // 엔터 키 처리
            EmailTextBox.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Return) _viewModel.OnEmailEnterKey(); };
            PasswordBox.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Return) _viewModel.OnPasswordEnterKey(); };
            SimpleLoginIdTextBox.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Return) _viewModel.OnSimpleLoginIdEnterKey(); };
            SimplePasswordBox.KeyDown += (sender, args) => { if (args.Key == System.Windows.Input.Key.Return) _viewModel.OnSimplePasswordEnterKey(); };

            this.Loaded += (sender, args) => SimpleLoginIdTextBox.Focus();
        }
    }
}
