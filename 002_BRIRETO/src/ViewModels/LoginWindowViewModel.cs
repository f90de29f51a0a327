/*
 * Runs a login window that has two exclusive modes chosen by IsSimpleLoginMode: e-mail plus
 * password, or an eight-digit numeric ID plus a six-digit numeric PIN. Each input setter re-raises
 * CanExecuteChanged on its own mode's command, so a button is enabled only while CanLogin or
 * CanSimpleLogin passes. IsLoginEnabled turns both commands off while a request is in flight. Both
 * commands check their input again, call the API service and pass the response to
 * HandleLoginResponseAsync. On success that method fills the member properties, saves the session
 * and the settings, and then raises RequestClose. The view supplies focus changes, closing and
 * Enter-key forwarding through the events and the On…EnterKey methods.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BRIRETO.Infrastructure;
using BRIRETO.Models;
using BRIRETO.Services;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 로그인 윈도우 ViewModel
    /// 로그인 2종 지원:
    /// - 일반 이메일 로그인: Email + Password
    /// - 간편 로그인: ID 숫자 8자리 + 비밀번호 숫자 6자리
    /// </summary>
    public class LoginWindowViewModel : ViewModelBase
    {
        private readonly IApiService _apiService;

        // 일반 이메일 로그인 입력
        private string _email = string.Empty;
        private string _password = string.Empty;

        // 간편 로그인 입력
        private string _simpleLoginId = string.Empty;
        private string _simplePassword = string.Empty;
        /// <summary>
        /// Starts as true, so the window first opens in numeric ID and PIN mode.
        /// </summary>
        private bool _isSimpleLoginMode = true;

        private string _errorMessage;
        private bool _hasError;
        private string _loginButtonText = "로그인";
        private string _simpleLoginButtonText = "간편로그인";
        private bool _isLoginEnabled = true;

        /// <summary>
        /// 이메일 입력값
        /// </summary>
        public string Email
        {
            get => _email;
            set
            {
                // The command is re-evaluated only when SetProperty reports a change, which keeps
                // the button state in step with the text box.
                if (SetProperty(ref _email, value))
                {
                    LoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 비밀번호 입력값
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (SetProperty(ref _password, value))
                {
                    LoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 간편로그인 ID 입력값
        /// </summary>
        public string SimpleLoginId
        {
            get => _simpleLoginId;
            set
            {
                if (SetProperty(ref _simpleLoginId, value))
                {
                    SimpleLoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 간편로그인 비밀번호 입력값
        /// </summary>
        public string SimplePassword
        {
            get => _simplePassword;
            set
            {
                if (SetProperty(ref _simplePassword, value))
                {
                    SimpleLoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 현재 간편로그인 모드 여부
        /// </summary>
        public bool IsSimpleLoginMode
        {
            get => _isSimpleLoginMode;
            set
            {
                if (SetProperty(ref _isSimpleLoginMode, value))
                {
                    // IsEmailLoginMode is derived from this flag, so its change has to be raised
                    // by hand. Both commands read the mode, so both are re-evaluated, and any
                    // error left from the other mode is cleared.
                    OnPropertyChanged(nameof(IsEmailLoginMode));
                    ClearError();
                    LoginCommand?.RaiseCanExecuteChanged();
                    SimpleLoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 현재 일반 이메일 로그인 모드 여부
        /// </summary>
        public bool IsEmailLoginMode
        {
            get => !IsSimpleLoginMode;
            set
            {
                // Only true is acted on, and setting false is ignored. Switching back to simple
                // mode has to go through IsSimpleLoginMode.
                if (value)
                {
                    IsSimpleLoginMode = false;
                }
            }
        }

        /// <summary>
        /// 오류 메시지
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// 오류 표시 여부
        /// </summary>
        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        /// <summary>
        /// 일반 로그인 버튼 텍스트
        /// </summary>
        public string LoginButtonText
        {
            get => _loginButtonText;
            set => SetProperty(ref _loginButtonText, value);
        }

        /// <summary>
        /// 간편로그인 버튼 텍스트
        /// </summary>
        public string SimpleLoginButtonText
        {
            get => _simpleLoginButtonText;
            set => SetProperty(ref _simpleLoginButtonText, value);
        }

        /// <summary>
        /// 로그인 버튼 활성화 여부
        /// </summary>
        public bool IsLoginEnabled
        {
            get => _isLoginEnabled;
            set
            {
                // Both CanExecute checks include this flag, so both commands are re-evaluated
                // whenever it changes.
                if (SetProperty(ref _isLoginEnabled, value))
                {
                    LoginCommand?.RaiseCanExecuteChanged();
                    SimpleLoginCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 로그인 성공 여부
        /// </summary>
        public bool LoginSuccessful { get; private set; }

        /// <summary>
        /// 인증된 회원 이메일 또는 간편로그인 ID
        /// </summary>
        public string MemberEmail { get; private set; }

        /// <summary>
        /// 인증된 회원 ID
        /// </summary>
        public int? MemberId { get; private set; }

        /// <summary>
        /// 인증된 회원 이름
        /// </summary>
        public string MemberName { get; private set; }

        /// <summary>
        /// 인증 토큰
        /// </summary>
        public string Token { get; private set; }

        /// <summary>
        /// 이메일 로그인 명령
        /// </summary>
        public AsyncRelayCommand LoginCommand { get; }

        /// <summary>
        /// 간편로그인 명령
        /// </summary>
        public AsyncRelayCommand SimpleLoginCommand { get; }

        /// <summary>
        /// 취소 명령
        /// </summary>
        public RelayCommand CancelCommand { get; }

        /// <summary>
        /// 창 닫기 요청 이벤트
        /// </summary>
        public event EventHandler RequestClose;

        /// <summary>
        /// 비밀번호 포커스 요청 이벤트
        /// </summary>
        public event EventHandler RequestFocusPassword;

        /// <summary>
        /// 간편로그인 비밀번호 포커스 요청 이벤트
        /// </summary>
        public event EventHandler RequestFocusSimplePassword;

        /// <summary>
        /// 생성자
        /// </summary>
        public LoginWindowViewModel(IApiService apiService)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));

            LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
            SimpleLoginCommand = new AsyncRelayCommand(SimpleLoginAsync, CanSimpleLogin);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Rejects input that is empty or only whitespace; LoginAsync trims the e-mail before
        /// sending it.
        /// </summary>
        private bool CanLogin()
        {
            return IsEmailLoginMode
                && !string.IsNullOrWhiteSpace(Email)
                && !string.IsNullOrWhiteSpace(Password)
                && IsLoginEnabled;
        }

        /// <summary>
        /// The ID is trimmed but the PIN is not. For example, " 12345678 " passes as an ID, while
        /// "123456 " fails as a PIN. In .NET, \d also matches non-ASCII Unicode digits.
        /// </summary>
        private bool CanSimpleLogin()
        {
            string id = (SimpleLoginId ?? string.Empty).Trim();
            string pw = SimplePassword ?? string.Empty;

            return IsSimpleLoginMode
                && Regex.IsMatch(id, @"^\d{8}$")
                && Regex.IsMatch(pw, @"^\d{6}$")
                && IsLoginEnabled;
        }

        /// <summary>
        /// 이메일 + 비밀번호 로그인 실행
        /// </summary>
        private async Task LoginAsync()
        {
            // Removes any message left from an earlier attempt before the new checks run.
            ClearError();

            string email = Email.Trim();
            string password = Password;

            if (string.IsNullOrEmpty(email))
            {
                ShowError("이메일을 입력하세요.");
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("비밀번호를 입력하세요.");
                // Lets the view move the cursor to the empty password box.
                RequestFocusPassword?.Invoke(this, EventArgs.Empty);
                return;
            }

            try
            {
                // Set before the await so both buttons turn off and a second submit cannot start
                // while this request runs.
                IsLoginEnabled = false;
                LoginButtonText = "로그인 중...";

                LoginResponse response = await _apiService.LoginAsync(email, password);
                await HandleLoginResponseAsync(response, "로그인");
            }
            catch (Exception ex)
            {
                // Catches exceptions from the API call and from success handling, such as saving
                // the session, and turns them into a message.
                ShowLoginException(ex);
            }
            finally
            {
                // Runs on every outcome, bringing back the buttons and the idle label.
                IsLoginEnabled = true;
                LoginButtonText = "로그인";
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 간편로그인 ID(8자리 숫자) + 간편로그인 비밀번호(6자리 숫자) 로그인 실행
        /// </summary>
        private async Task SimpleLoginAsync()
        {
            ClearError();

            // Trimmed the same way CanSimpleLogin trims it, and the trimmed ID is what gets sent.
            // The PIN is checked and sent without trimming.
            string loginId = SimpleLoginId.Trim();
            string password = SimplePassword;

            if (!Regex.IsMatch(loginId, @"^\d{8}$"))
            {
                ShowError("간편로그인 ID는 8자리 숫자입니다.");
                return;
            }

            if (!Regex.IsMatch(password, @"^\d{6}$"))
            {
                ShowError("간편로그인 비밀번호는 6자리 숫자입니다.");
                // Lets the view move the cursor to the PIN box.
                RequestFocusSimplePassword?.Invoke(this, EventArgs.Empty);
                return;
            }

            try
            {
                IsLoginEnabled = false;
                SimpleLoginButtonText = "간편로그인 중...";

                LoginResponse response = await _apiService.SimpleLoginAsync(loginId, password);
                await HandleLoginResponseAsync(response, "간편로그인");
            }
            catch (Exception ex)
            {
                ShowLoginException(ex);
            }
            finally
            {
                IsLoginEnabled = true;
                SimpleLoginButtonText = "간편로그인";
                SimpleLoginCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Success needs both the Success flag and a MemberId; a response marked successful with no
        /// MemberId is shown as an error. With no Message, the fallback uses the login type, such
        /// as "간편로그인에 실패했습니다.", and the result goes through TranslateLoginError.
        /// </summary>
        private async Task HandleLoginResponseAsync(LoginResponse response, string loginType)
        {
            if (response.Success && response.MemberId.HasValue)
            {
                await ApplySuccessfulLoginAsync(response);
                // Raised only after the session and settings steps have finished.
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }

            string errorMsg = TranslateLoginError(response.Message ?? $"{loginType}에 실패했습니다.");
            ShowError(errorMsg);
        }

        /// <summary>
        /// Fills the public member properties first, then the shared session, then the stored
        /// settings. The window's owner can read the properties after it closes.
        /// </summary>
        private async Task ApplySuccessfulLoginAsync(LoginResponse response)
        {
            LoginSuccessful = true;
            MemberEmail = response.Email;
            MemberId = response.MemberId;
            MemberName = response.MemberName;
            Token = response.Token;

            // SessionManager에 로그인 세션 저장
            SessionManager.Instance.SaveSession(response);

            // 설정에 로그인 정보 저장
            try
            {
                // Loads the stored settings, overwrites four login fields and saves the result
                // back, so other stored settings stay as they were. LastLoginDate is stored in
                // UTC.
                OjX.Core.Services.StorageService storageService = new OjX.Core.Services.StorageService();
                OjX.Core.Models.AppSettings settings = await storageService.LoadSettingsAsync();

                settings.MemberId = response.MemberId;
                settings.LoginId = response.Email;
                settings.MemberName = response.MemberName;
                settings.LastLoginDate = DateTime.UtcNow;

                await storageService.SaveSettingsAsync(settings);
            }
            catch (Exception)
            {
                // 설정 저장 실패해도 로그인은 성공으로 처리
            }
        }

        /// <summary>
        /// Matches known English server messages as case-insensitive substrings, and the first
        /// match wins. For example, "Error: INVALID EMAIL OR PASSWORD" becomes the Korean
        /// credentials message, and any unmatched text is returned unchanged.
        /// </summary>
        private string TranslateLoginError(string errorMsg)
        {
            if (errorMsg.IndexOf("Invalid email or password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "이메일 또는 비밀번호가 올바르지 않습니다.";
            }

            if (errorMsg.IndexOf("Email not found", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "등록되지 않은 이메일입니다.";
            }

            if (errorMsg.IndexOf("Account is inactive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "비활성화된 계정입니다. 관리자에게 문의하세요.";
            }

            return errorMsg;
        }

        /// <summary>
        /// Chooses a summary from keywords in the exception message, with connection and network
        /// checked before timeout. For example, "network timeout" gets the connection text, and the
        /// raw message is always added after a blank line.
        /// </summary>
        private void ShowLoginException(Exception ex)
        {
            string errorMessage = "로그인 중 오류가 발생했습니다.";

            if (ex.Message.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Message.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = "서버에 연결할 수 없습니다. 네트워크 연결을 확인하세요.";
            }
            else if (ex.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = "서버 응답 시간이 초과되었습니다.";
            }

            ShowError(errorMessage + $"\n\n상세: {ex.Message}");
        }

        public void OnEmailEnterKey()
        {
            RequestFocusPassword?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enter runs the command only when CanLogin passes, so Enter on incomplete input does
        /// nothing and shows no error.
        /// </summary>
        public void OnPasswordEnterKey()
        {
            if (CanLogin())
            {
                LoginCommand.Execute(null);
            }
        }

        public void OnSimpleLoginIdEnterKey()
        {
            RequestFocusSimplePassword?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same rule as the password Enter key, using the numeric ID and PIN checks.
        /// </summary>
        public void OnSimplePasswordEnterKey()
        {
            if (CanSimpleLogin())
            {
                SimpleLoginCommand.Execute(null);
            }
        }

        /// <summary>
        /// Closes the window without touching LoginSuccessful, so the owner sees it as false.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the message and the visibility flag together; ClearError resets the same pair.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        private void ClearError()
        {
            ErrorMessage = null;
            HasError = false;
        }
    }
}
