/*
 * Code-behind for the launcher's main window, which runs startup checks, login, news rotation,
 * settings, a client card grid and the connect-update-launch flow for game servers. Network and
 * update work runs on background threads started by OnRendered and the login button. Those threads
 * reach controls only through synchronous Dispatcher.Invoke calls. Bootstrap checks the API and
 * updates, then auto-logs in from a saved session or waits for the login form. A successful login
 * swaps in the main frame and starts server list refreshes. ConnectToServer starts a client update
 * whose progress and completion events drive the updater panel and then the game launch.
 */
using CyneNex.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CyneNex.Sources;
using CyneNex.Windows;
using CyneNex.Sources.Minecraft;
using System.Windows.Controls.Primitives;
using System.IO;

namespace CyneNex
{
    /// <summary>
    /// Логика взаимодействия для Launcher.xaml
    /// </summary>
    public partial class Launcher : Window
    {
        /// <summary>
        /// Set only after Bootstrap gets past the API and update checks. While false, the login
        /// button reruns Bootstrap instead of logging in, which is how the "retry" state after
        /// maintenance or errors works.
        /// </summary>
        bool LoadingCompleted;
        Animator Animations;
        /// <summary>
        /// Rotates the news picker every 10 seconds. It is only started once news has actually been
        /// shown.
        /// </summary>
        DispatcherTimer NewsUpdateTimer = new DispatcherTimer();
        public LauncherViewModel LauncherViewModel { get; }
        /// <summary>
        /// Created lazily on the first main-frame load and reused on later logins, so its OnUpdate
        /// handler is attached exactly once.
        /// </summary>
        Servers ServerUpdate;
        /// <summary>
        /// Host and port of the server last chosen in ConnectToServer. They are kept here because
        /// the launch happens later in OnClientUpdated, which receives only the update result.
        /// </summary>
        string SelectedServerHost;
        string SelectedServerPort;
        /// <summary>
        /// The explorer for the update in progress, replaced on each connect. Kept so the stop
        /// button and window close can cancel it; stays null until the first connect.
        /// </summary>
        MinecraftClientExplorer mce;
        /// <summary>
        /// SettingsOpen and ClientsOpen track which overlay covers MainGrid. OpenSettings and
        /// OpenClients keep at most one of them true.
        /// </summary>
        bool SettingsOpen;
        bool ClientsOpen;



        public Launcher()
        {
            // The view model is assigned as DataContext before InitializeComponent, so bindings
            // declared in XAML resolve against it as soon as the controls are built.
            LauncherViewModel = new LauncherViewModel();
            this.DataContext = LauncherViewModel;
            Logger.AddToLog(string.Format("Start CyneNex {0}", Config.Version), MessageType.INFO);
            // Animator is built on this window's dispatcher, which lets its methods be called from
            // background threads as well as the UI thread.
            Animations = new Animator(this.Dispatcher);
            InitializeComponent();
            // The status console ignores mouse input unless debug mode is on.
            _Console.IsHitTestVisible = Config.DebugMode;
            SliderMemory.ValueChanged += SliderMemory_ValueChanged;
            // Only wires the news timer and event here. The actual download happens later in
            // Bootstrap, off the UI thread.
            LoadNews();
            AddToUIConsole("Инициализация окна завершена.");
            Logger.AddToLog("Initialization completed.", MessageType.INFO);
        }

        /// <summary>
        /// Runs on a worker thread started from OnRendered or the login button. Order matters:
        /// news, API status, self-update (skipped in debug mode), then auto-login or a ready login
        /// form. Any early return leaves LoadingCompleted false, so the next button press starts
        /// the whole sequence again.
        /// </summary>
        void Bootstrap()
        {
            Config.LastNews.LoadNews();

            AddToUIConsole("Проверяем статус сервера");
            Logger.AddToLog("Checking server status", MessageType.INFO);
            APIStatusResponse APIStatus = Config.APIHandler.GetAPIStatus();
            // Invoke is synchronous, so the maintenance message and the "retry" button state are
            // in place before the availability check below runs.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (APIStatus.Status == LauncherStatus.MAINTENANCE)
                {
                    // Line breaks are flattened for the one-line console; the auth label gets the
                    // original multi-line reason.
                    AddToUIConsole(APIStatus.Reason.Replace("\n", " "));
                    Logger.AddToLog("Server not aviable", MessageType.INFO);
                    AddAuthMessage(APIStatus.Reason, true);
                    LoginButton.Content = "Повторить";
                    LoginButton.IsEnabled = true;
                }
                else
                {
                    AddToUIConsole("Сервер доступен");
                    Logger.AddToLog("Server aviable", MessageType.INFO);
                }
            }));
            // Stops here when the API is unreachable, whether or not the status was maintenance.
            // LoadingCompleted stays false.
            if (!Config.APIHandler.IsAPIAvialable)
            {
                return;
            }
            if (!Config.DebugMode)
            {
                AppUpdateResult Update = LauncherCore.Update();
                // Each error result shows its own auth message, re-enables the button and returns
                // before LoadingCompleted is set. Available hands off to ProcessUpdate, which ends
                // by shutting the application down. Any other result counts as "no update" and
                // continues.
                switch (Update)
                {
                    case AppUpdateResult.WrongUUID:
                        AddAuthMessage("Внутренняя ошибка,\nобратитесь в поддержку.");
                        ResetLoginControls();
                        return;

                    case AppUpdateResult.ConnectionError:
                        AddAuthMessage("Ошибка соединения с сервером");
                        ResetLoginControls();
                        return;

                    case AppUpdateResult.ErrorWhileUpdating:
                        AddAuthMessage("Ошибка во время обновления");
                        ResetLoginControls();
                        return;

                    case AppUpdateResult.MailformedResponse:
                        AddAuthMessage("Ключ приложения не найден,\nобратитесь в поддержку");
                        ResetLoginControls();
                        return;

                    case AppUpdateResult.Available:
                        ProcessUpdate();
                        return;

                    default:
                        AddToUIConsole("Обновлений не найдено.");
                        break;
                }
            }
            else
            {
                AddToUIConsole("Включен режим отладки. Отмена обновления.");
            }

            LoadingCompleted = true;
            // A non-empty stored session means the user chose to stay logged in. The saved login
            // is put back into the form, then the session is validated without a password.
            if (!Config.Manager.GetSession().Equals(string.Empty))
            {
                FillLoginForm();
                AutologinUser();
            }
            else
            {
                ResetLoginControls();
            }
        }

        /// <summary>
        /// Called from the Bootstrap worker thread. Each branch ends in
        /// Application.Current.Shutdown, so the launcher never continues running after an update is
        /// offered.
        /// </summary>
        void ProcessUpdate()
        {
            bool accepted = false;
            // The modal dialog must run on the UI thread. Because Invoke blocks, the captured
            // accepted flag already holds the dialog's answer when the check below runs.
            this.Dispatcher.Invoke(new Action(() =>
            {
                UpdateNotify UpdateNotify = new UpdateNotify();
                UpdateNotify.ShowDialog();
                accepted = UpdateNotify.Accepted;
            }));
            if (!accepted)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Лаунчер будет закрыт без обновления.", "Обновление отменено", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Application.Current.Shutdown(0);
                }));
            }
            else
            {
                try
                {
                    // The updater executable is started only after preparation succeeds. A
                    // preparation failure shows error code U00 and exits instead.
                    LauncherCore.PrepareUpdater();
                }
                catch (LauncherCore.UpdatePreparationFailedException)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("Подготовка к обновлению завершилась ошибкой, лаунчер будет закрыт (код ошибки #U00).", "Ошибка обновления", MessageBoxButton.OK, MessageBoxImage.Error);
                        Application.Current.Shutdown(0);
                    }));
                    return;
                }
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Process.Start($"{Config.UpdaterDirectoty}L4PUpdater.exe");
                    Application.Current.Shutdown(0);
                }));
            }
        }

        /// <summary>
        /// Worker-thread login. Credentials are read through Invoke, authorization and user data
        /// are requested over the network, and the session and login are saved only if "do not save
        /// password" is unchecked. The main frame opens only when both steps succeed. The button is
        /// reset in every case at the end.
        /// </summary>
        void LoginUser()
        {
            Logger.AddToLog("Begining authorization", MessageType.INFO);
            AddToUIConsole("Авторизовываемся...");
            string UserLogin = string.Empty;
            string UserPassword = string.Empty;
            this.Dispatcher.Invoke(new Action(() =>
            {
                UserLogin = LoginTextBox.Text.Trim();
                // The password is trimmed like the login, so leading or trailing spaces typed in
                // the password box are dropped before sending.
                UserPassword = PasswordPasswordBox.Password.Trim();
            }));
            UserAuthResult AuthResult = Config.CurrentUser.Authorization(UserLogin, UserPassword);
            // Only the failure results get a message. Successful falls through to the data load
            // below, and any result not listed here just resets the button.
            switch (AuthResult)
            {
                case UserAuthResult.BadConnection:
                    AddAuthMessage("Не получается соединиться\nс сервером");
                    AddToUIConsole("Не удалось соединиться с сервером.");
                    break;

                case UserAuthResult.IncorrectData:
                    AddAuthMessage("Не удалось авторизоваться,\nпроверьте корректность\nданных");
                    AddToUIConsole("Неверный ник или пароль.");
                    break;

                case UserAuthResult.NotActivated:
                    AddAuthMessage("Аккаунт не активирован,\nпроверьте свою электронную\nпочту");
                    AddToUIConsole("Регистрация аккаунта не завершена.");
                    break;

                case UserAuthResult.PurchasedAccount:
                    AddAuthMessage("Вход в этот аккаунт возможен\nтолько через Minecraft Launcher\nот Mojang");
                    AddToUIConsole("Возможен вход только через Minecraft Launcher от Mojang");
                    break;
            }
            if (AuthResult.Equals(UserAuthResult.Successful))
            {
                AddToUIConsole("Авторизация прошла успешно.");
                // User data is fetched with the session just issued by Authorization, not the
                // stored one.
                UserDataResult UserDataResult = Config.CurrentUser.LoadUserData(Config.CurrentUser.Session);
                switch (UserDataResult)
                {
                    case UserDataResult.BadConnection:
                        AddAuthMessage("Не получается соединиться\nс сервером");
                        AddToUIConsole("Не удалось соединиться с сервером.");
                        break;

                    case UserDataResult.IncorrectSessid:
                        AddAuthMessage("Введите пароль");
                        AddToUIConsole("Сессия автологина устарела");
                        break;
                }
                if (UserDataResult.Equals(UserDataResult.Successful))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // IsChecked is read inside the Invoke because the checkbox belongs to the
                        // UI thread.
                        if (!(bool)DonotSavePassword.IsChecked)
                        {
                            Config.Manager.SaveSession(Config.CurrentUser.Session);
                            Config.Manager.SaveUserLogin(Config.CurrentUser.Login);
                        }
                    }));
                    LoadGeneralFrame();
                }
            }
            ResetLoginControls();
        }

        /// <summary>
        /// Validates the stored session without a password. If the session is rejected, the stored
        /// copy is cleared, so the next start shows the normal login form instead of retrying it.
        /// </summary>
        void AutologinUser()
        {
            UserDataResult UserDataResult = Config.CurrentUser.LoadUserData(Config.Manager.GetSession());
            switch (UserDataResult)
            {
                case UserDataResult.BadConnection:
                    AddAuthMessage("Не получается соединиться\nс сервером");
                    AddToUIConsole("Не удалось соединиться с сервером.");
                    break;

                case UserDataResult.IncorrectSessid:
                    AddAuthMessage("Введите пароль");
                    AddToUIConsole("Сессия автологина устарела");
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Config.Manager.SaveSession("");
                    }));
                    break;
            }
            if (UserDataResult.Equals(UserDataResult.Successful))
            {
                LoadGeneralFrame();
            }
            ResetLoginControls();
        }

        /// <summary>
        /// Called on the UI thread from LoginButton_Click, so its Invoke runs inline. Both fields
        /// are trimmed first, so whitespace-only input counts as empty. Each empty field gets its
        /// own highlight, and the button is reset so the user can try again.
        /// </summary>
        bool CheckLoginAndPassword(bool UseHighlight)
        {
            string UserLogin = string.Empty;
            string UserPassword = string.Empty;
            this.Dispatcher.Invoke(new Action(() =>
            {
                UserLogin = LoginTextBox.Text.Trim();
                UserPassword = PasswordPasswordBox.Password.Trim();
            }));
            if (UserLogin == string.Empty || UserPassword == string.Empty)
            {
                AddAuthMessage("Введите логин и пароль");
                if (UserLogin == string.Empty && UseHighlight)
                {
                    // The margin passed keeps the field's current top offset with zero left and
                    // right. This is assumed to be where the field sits once the error animation
                    // finishes.
                    Animations.AddErrorEffectToTextBox(LoginTextBox, new Thickness(0.0, LoginTextBox.Margin.Top, 0.0, 0.0));
                }
                if (UserPassword == string.Empty && UseHighlight)
                {
                    Animations.AddErrorEffectToTextBox(PasswordPasswordBox, new Thickness(0.0, PasswordPasswordBox.Margin.Top, 0.0, 0.0));
                }
                ResetLoginControls();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hides any previous auth message and swaps the button text for a loader. The button stays
        /// disabled until a ResetLoginControls call or the main frame takes over.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Animations.HideAnimation(AuthMessage, 0f);
            LoginButton.IsEnabled = false;
            LoginButton.Content = FindResource("LoginLoader");
            if (!LoadingCompleted)
            {
                new Thread(Bootstrap).Start();
            }
            else
            {
                if (CheckLoginAndPassword(true))
                {
                    new Thread(LoginUser).Start();
                }
            }
        }

        /// <summary>
        /// Safe to call from any thread because it marshals itself. Messages meant to stay visible,
        /// like maintenance notices, are shown without the automatic hide that normal messages get.
        /// </summary>
        void AddAuthMessage(string Message, bool DisplayAlways = false)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                AuthMessage.Content = Message;
                if (DisplayAlways)
                {
                    Animations.ShowAnimation(AuthMessage);
                    return;
                }
                Animations.ShowHideAnimation(AuthMessage, 0.5f, 5f);
            }));
        }

        void ResetLoginControls()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoginButton.IsEnabled = true;
                LoginButton.Content = "Войти";
            }));
        }

        /// <summary>
        /// Locks the login form and clears the password, then fills the user block. Underscores in
        /// the login are doubled because a WPF Label treats a single underscore as an access-key
        /// marker; "my_nick" would otherwise display as "mynick".
        /// </summary>
        void LoadGeneralFrame()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoginTextBox.IsEnabled = false;
                PasswordPasswordBox.IsEnabled = false;
                LoginButton.IsEnabled = false;
                DonotSavePassword.IsEnabled = false;
                PasswordPasswordBox.Password = string.Empty;
                Uri AvataUri = new Uri(Config.CurrentUser.Avatar32);
                Avatar32.Source = new BitmapImage(AvataUri);
                UserBlockName.Content = Config.CurrentUser.Login.Replace("_", "__");
                Animations.ShowAnimation(UserBlock);
            }));
            Animations.ChangeAuthToGeneralFrame(AuthGrid, LauncherGrid);
            Animations.ShowAnimation(ServerList);
            if (ServerUpdate == null)
            {
                AddToUIConsole("Обновление списка серверов...");
                ServerUpdate = new Servers();
                ServerUpdate.OnUpdate += new Servers.OnUpdateContainer(OnUpdateServerList);
            }
            // Called on every login, including re-logins after Logout, which stopped the
            // refreshes.
            ServerUpdate.StartUpdateServers();
        }

        /// <summary>
        /// Reverses LoadGeneralFrame: the login form is re-enabled, the frames are swapped back and
        /// server list refreshes stop.
        /// </summary>
        void UnLoadGeneralFrame()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoginTextBox.IsEnabled = true;
                PasswordPasswordBox.IsEnabled = true;
                LoginButton.IsEnabled = true;
                DonotSavePassword.IsEnabled = true;
                Animations.HideAnimation(UserBlock);
            }));
            Animations.ChangeGeneralToAuthFrame(LauncherGrid, AuthGrid);
            Animations.HideAnimation(ServerList, 0.1f);
            ServerUpdate.StopUpdateServers();
        }

        /// <summary>
        /// News.onLoadNews fires after Bootstrap calls LoadNews on its worker thread, which is why
        /// onUpdateNews marshals to the UI thread.
        /// </summary>
        void LoadNews()
        {
            NewsUpdateTimer.Interval = TimeSpan.FromSeconds(10.0);
            NewsUpdateTimer.Tick += onUpdateNewsTick;
            Config.LastNews = new News();
            Config.LastNews.onLoadNews += onUpdateNews;
        }

        private void onUpdateNewsTick(object sender, EventArgs e)
        {
            // Cycles through indices 0, 1 and 2 and then wraps: index 2 becomes 0, and any other
            // index n becomes n+1. The picker's own selection handling then refreshes the text.
            NewsPicker.SelectedIndex = ((NewsPicker.SelectedIndex == 2) ? 0 : (NewsPicker.SelectedIndex + 1));
        }

        /// <summary>
        /// Has a SelectionChanged signature so it can be attached both to the news-loaded event and
        /// to selection changes, and forwards to the shared refresh.
        /// </summary>
        private void onUpdateNews(object sender, SelectionChangedEventArgs e)
        {
            onUpdateNews();
        }

        /// <summary>
        /// The timer is stopped first and restarted after the text changes, so a manual pick gets a
        /// full 10 seconds before auto-rotation moves on. If no news is loaded, the timer stays
        /// stopped.
        /// </summary>
        void onUpdateNews()
        {
            NewsUpdateTimer.Stop();
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (Config.LastNews != null && Config.LastNews.AvialableNews != null && Config.LastNews.AvialableNews.Count > 0)
                {
                    int SelectedItem = NewsPicker.SelectedIndex;
                    NewsTitle.Text = Config.LastNews.AvialableNews[SelectedItem].title;
                    NewsText.Text = Config.LastNews.AvialableNews[SelectedItem].text.Trim();
                    NewsUpdateTimer.Start();
                }
            }));
        }

        void OpenNews(object sender, MouseButtonEventArgs e)
        {
            int SelectedItem = NewsPicker.SelectedIndex;
            if (Config.LastNews.AvialableNews != null && Config.LastNews.AvialableNews.Count != 0)
            {
                // Only absolute http or https addresses are handed to the shell, so any other
                // scheme or relative value from the news feed is ignored.
                if (Uri.TryCreate(Config.LastNews.AvialableNews[SelectedItem].uri, UriKind.Absolute, out Uri NewsUri)
                    && (NewsUri.Scheme == Uri.UriSchemeHttp || NewsUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(NewsUri.AbsoluteUri);
                }
            }
        }

        void Logout(object sender, RoutedEventArgs e)
        {
            // The in-memory user is logged out and the frame is swapped before the stored session
            // and login are blanked, so the next start lands on an empty login form.
            Config.CurrentUser.Logout();
            UnLoadGeneralFrame();
            Config.Manager.SaveSession("");
            Config.Manager.SaveUserLogin("");
        }

        void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            base.DragMove();
        }

        void BlockHandle(object sender, MouseButtonEventArgs e)
        {
            // Marks the mouse event handled so it does not bubble up to handlers on parent
            // elements, such as the window-drag handler.
            e.Handled = true;
        }

        void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            base.WindowState = WindowState.Minimized;
        }

        void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Cancels any running client update and sends the log before shutdown.
            onClose();
            Application.Current.Shutdown();
        }

        void onClose()
        {
            // mce is null until the first server connect, hence the null-conditional call.
            this.mce?.CancellUpdate();
            Logger.SendMessages();
        }

        private void OnRendered(object sender, EventArgs e)
        {
            // Starting Bootstrap only after the first render lets the window appear before the
            // network checks block anything.
            new Thread(Bootstrap).Start();
        }

        /// <summary>
        /// Callable from any thread. The text is set through Invoke, then the Animator shows the
        /// console briefly and hides it again.
        /// </summary>
        void AddToUIConsole(string Message)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                _Console.Content = Message;
            }));
            Animations.ShowHideAnimation(_Console, 0.2f, 3f);
        }

        void FillLoginForm()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoginTextBox.Text = Config.Manager.GetUserLogin();
            }));
        }

        /// <summary>
        /// Toggles the settings overlay. Closing stores the memory slider value. Opening first
        /// closes the clients overlay and then loads every setting into the controls. Setting
        /// IsChecked here raises the checkbox Checked and Unchecked handlers when the value
        /// changes, so UsePortableJava being checked can run InstallPortableJava.
        /// </summary>
        void OpenSettings(object sender, RoutedEventArgs e)
        {
            if (SettingsOpen)
            {
                Animations.HideAnimation(SettingsGrid, 0.2f);
                Animations.ShowAnimation(MainGrid, 0.2f);
                // Memory is persisted only when the panel closes. Slider moves in between update
                // just the label.
                Config.Manager.SetAllocatedMemory((int)SliderMemory.Value);
                ButtonSettings.Background = (FindResource("DefaultDarkColor") as SolidColorBrush);
            }
            else
            {
                if (ClientsOpen)
                {
                    OpenClients(null, null);
                }
                Animations.HideAnimation(MainGrid, 0.2f);
                Animations.ShowAnimation(SettingsGrid, 0.2f);
                ButtonSettings.Background = (FindResource("ButtonBackgroundPressed") as SolidColorBrush);
                bool isCustomResolution = Config.Manager.IsCustomResolution();
                CustomResolution.IsChecked = isCustomResolution;
                WindowWidth.IsEnabled = isCustomResolution;
                WindowWidth.Text = Config.Manager.GetWindowWidth();
                WindowHeight.IsEnabled = isCustomResolution;
                WindowHeight.Text = Config.Manager.GetWindowHeight();
                // Assigning the slider value raises SliderMemory_ValueChanged, which also rewrites
                // the label. The explicit label line covers the case where the value does not
                // change.
                SliderMemory.Value = Config.Manager.GetAllocatedMemory(1536);
                AllocatedMemory.Content = Config.Manager.GetAllocatedMemory(1536) + " MB";
                UsePortableJava.IsChecked = Config.Manager.IsUsingPortableJava(true);
                UseAlternativeAssetsServer.IsChecked = Config.Manager.IsUsingAlternativeAssetsServer();
                VersionLabel.Content = "Версия " + Config.Version;
            }
            // Flipped after the branch, so OpenClients' nested call to OpenSettings sees the state
            // from before this toggle.
            SettingsOpen = !SettingsOpen;
        }

        void SliderMemory_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e.OriginalSource is Slider Slider)
            {
                AllocatedMemory.Content = Slider.Value + " MB";
            }
        }

        void CustomResolution_Checked(object sender, RoutedEventArgs e)
        {
            Config.Manager.SetCustomResolution(isCustomResolution: true);
            WindowWidth.IsEnabled = true;
            WindowHeight.IsEnabled = true;
        }

        void CustomResolution_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.Manager.SetCustomResolution(isCustomResolution: false);
            WindowWidth.IsEnabled = false;
            WindowHeight.IsEnabled = false;
        }

        bool IsNotNumericKey(Key key)
        {
            // True for anything outside the top-row and numpad digit ranges. Key.D5 gives false,
            // so the key passes through; Key.A gives true.
            return (key < Key.D0 || key > Key.D9) && (key < Key.NumPad0 || key > Key.NumPad9);
        }

        void WindowWidth_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled suppresses the non-digit key before it reaches the text
            // box.
            e.Handled = IsNotNumericKey(e.Key);
        }

        void WindowHeight_KeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = IsNotNumericKey(e.Key);
        }

        void WindowWidth_Changed(object sender, TextChangedEventArgs e)
        {
            int Width;
            // Runs on every text change, so partial input like "19" while typing "1920" falls
            // outside 854–8192 and is ignored. Only an in-range value overwrites the stored width.
            if (int.TryParse(WindowWidth.Text, out Width) && Width >= 854 && Width <= 8192)
            {
                Config.Manager.SetWindowWidth(Width);
            }
        }

        void WindowHeight_Changed(object sender, TextChangedEventArgs e)
        {
            int Height;
            // Same pattern with a 480–4320 range: "720" is saved, "300" is ignored and the
            // previous value kept.
            if (int.TryParse(WindowHeight.Text, out Height) && Height >= 480 && Height <= 4320)
            {
                Config.Manager.SetWindowHeight(Height);
            }
        }

        /// <summary>
        /// Looks for java.exe under the Java\bin folder of the root directory. If it is found,
        /// portable Java is enabled straight away. If not, the install dialog decides: success
        /// enables it, while cancel or failure disables it and unchecks the box.
        /// </summary>
        void InstallPortableJava()
        {
            if (!File.Exists(string.Format("{0}Java\\bin\\java.exe", Config.RootDirectory)))
            {
                InstallJava InstallJava = new InstallJava();
                // ShowDialog returns a nullable bool; the cast treats its value as the dialog
                // result.
                if ((bool)InstallJava.ShowDialog())
                {
                    Config.Manager.SetUsingPortableJava(true);
                    return;
                }
                Config.Manager.SetUsingPortableJava(false);
                // Unchecking here raises UsePortableJava_Unchecked, which stores false again.
                UsePortableJava.IsChecked = false;
                return;
            }
            Config.Manager.SetUsingPortableJava(true);
        }

        void UsePortableJava_Checked(object sender, RoutedEventArgs e)
        {
            InstallPortableJava();
        }

        void UsePortableJava_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.Manager.SetUsingPortableJava(false);
        }

        void UseAlternativeAssetsServer_Checked(object sender, RoutedEventArgs e)
        {
            Config.Manager.SetUsingAlternativeAssetsServer(true);
        }

        void UseAlternativeAssetsServer_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.Manager.SetUsingAlternativeAssetsServer(false);
        }

        /// <summary>
        /// Mirror of OpenSettings for the clients overlay. Opening rescans clients on a worker
        /// thread and closes settings first if they are open.
        /// </summary>
        void OpenClients(object sender, RoutedEventArgs e)
        {
            if (ClientsOpen)
            {
                ClientsOpen = false;
                Animations.HideAnimation(ClientGrid, 0.2f);
                Animations.ShowAnimation(MainGrid, 0.2f);
                ButtonClients.Background = (FindResource("DefaultDarkColor") as SolidColorBrush);
            }
            else
            {
                new Thread(LoadUserClients).Start();
                // Set before the nested OpenSettings call, so its close branch runs while this
                // panel already counts as open.
                ClientsOpen = true;
                if (SettingsOpen)
                {
                    OpenSettings(null, null);
                }
                Animations.HideAnimation(MainGrid, 0.2f);
                Animations.ShowAnimation(ClientGrid, 0.2f);
                ButtonClients.Background = (FindResource("ButtonBackgroundPressed") as SolidColorBrush);
            }
        }

        /// <summary>
        /// Scans the client folders off the UI thread, then rebuilds the card grid in one Invoke.
        /// Clearing first means repeated calls never duplicate cards. The add card goes last, so it
        /// takes the next free grid slot, and only for UserStatus "a".
        /// </summary>
        void LoadUserClients()
        {
            List<MinecraftClient> clients = MinecraftClientExplorer.ScanUserClients();
            this.Dispatcher.Invoke(new Action(() =>
            {
                ClientsPanel.Children.Clear();
                foreach (MinecraftClient client in clients)
                {
                    GenerateMineClientPanel(client);
                }
                if (Config.CurrentUser.UserStatus == "a")
                {
                    GenerateAddButton();
                }
            }));
        }

        /// <summary>
        /// Places a card by its index with margins instead of a layout panel: X is the child count
        /// before adding, the column offset is X%3*220 and the row offset is X/3*110. For X=4 that
        /// gives left 220 and top 110, the middle of the second row. 210x100 cards leave 10-pixel
        /// gaps.
        /// </summary>
        Border GenerateAddButton()
        {
            int X = ClientsPanel.Children.Count;
            Border mainborder = new Border();
            mainborder.Height = 100.0;
            mainborder.Width = 210.0;
            mainborder.VerticalAlignment = VerticalAlignment.Top;
            mainborder.HorizontalAlignment = HorizontalAlignment.Left;
            mainborder.Margin = new Thickness(X % 3 * 220, X / 3 * 110, 0.0, 0.0);
            mainborder.CornerRadius = new CornerRadius(5.0);
            mainborder.Background = (SolidColorBrush)FindResource("DefaultDarkColor");
            mainborder.Cursor = Cursors.Hand;
            mainborder.ClipToBounds = true;
            Grid CardGrid = new Grid();
            mainborder.Child = CardGrid;
            // The button and path templates are cloned from resources so each card gets its own
            // instances. One element instance cannot sit in two parents.
            Button AddButton = Helper.Clone((Button)FindResource("StartClientButton"));
            AddButton.Click += CreateMineNewClient;
            CardGrid.Children.Add(Helper.Clone((System.Windows.Shapes.Path)FindResource("AddPath")));
            CardGrid.Children.Add(AddButton);
            ClientsPanel.Children.Add(mainborder);
            return mainborder;
        }

        /// <summary>
        /// Uses the same three-column margin layout as GenerateAddButton. A 5-pixel bottom border
        /// turns the error color when the client cannot start. The optional logo occupies the same
        /// 25-offset, 70-high area as the description and is added after it, so it draws on top
        /// when present.
        /// </summary>
        Border GenerateMineClientPanel(MinecraftClient client)
        {
            int X = ClientsPanel.Children.Count;
            Border mainborder = new Border();
            mainborder.Height = 100.0;
            mainborder.Width = 210.0;
            mainborder.VerticalAlignment = VerticalAlignment.Top;
            mainborder.HorizontalAlignment = HorizontalAlignment.Left;
            mainborder.Margin = new Thickness(X % 3 * 220, X / 3 * 110, 0.0, 0.0);
            mainborder.CornerRadius = new CornerRadius(5.0);
            mainborder.Background = (SolidColorBrush)FindResource("DefaultDarkColor");
            mainborder.BorderThickness = new Thickness(0.0, 0.0, 0.0, 5.0);
            if (!client.CanStart())
            {
                mainborder.BorderBrush = (SolidColorBrush)FindResource("DefaultDarkErrorColor");
            }
            else
            {
                mainborder.BorderBrush = (SolidColorBrush)FindResource("DefaultDarkColor");
            }
            mainborder.Cursor = Cursors.Hand;
            mainborder.ClipToBounds = true;
            Grid CardGrid = new Grid();
            mainborder.Child = CardGrid;
            Border ClientDescBorder = new Border();
            ClientDescBorder.VerticalAlignment = VerticalAlignment.Top;
            ClientDescBorder.Margin = new Thickness(0.0, 25.0, 0.0, 0.0);
            ClientDescBorder.Height = 70.0;
            TextBlock ClientDesc = new TextBlock();
            ClientDesc.VerticalAlignment = VerticalAlignment.Center;
            ClientDesc.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
            ClientDesc.TextAlignment = TextAlignment.Center;
            ClientDesc.TextWrapping = TextWrapping.Wrap;
            ClientDesc.Text = client.Description;
            ClientDesc.FontFamily = new FontFamily("Segoe UI Light");
            ClientDesc.Foreground = (SolidColorBrush)FindResource("DefaultLightColor");
            ClientDesc.FontSize = 12.0;
            ClientDescBorder.Child = ClientDesc;
            CardGrid.Children.Add(ClientDescBorder);
            // The logo is looked up as the client's ID plus ".png" directly under its directory.
            if (File.Exists(client.Directory + client.ID + ".png"))
            {
                Image Logo = new Image();
                Logo.VerticalAlignment = VerticalAlignment.Top;
                Logo.Margin = new Thickness(0.0, 25.0, 0.0, 0.0);
                Logo.Stretch = Stretch.Fill;
                Logo.Width = 210.0;
                Logo.Height = 70.0;
                Logo.Source = new BitmapImage(new Uri(client.Directory + client.ID + ".png"));
                CardGrid.Children.Add(Logo);
            }
            Border ClientTitleBorder = new Border();
            ClientTitleBorder.VerticalAlignment = VerticalAlignment.Top;
            ClientTitleBorder.Height = 25.0;
            TextBlock ClientTitle = new TextBlock();
            ClientTitle.VerticalAlignment = VerticalAlignment.Center;
            ClientTitle.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
            ClientTitle.TextAlignment = TextAlignment.Center;
            ClientTitle.TextWrapping = TextWrapping.Wrap;
            ClientTitle.Text = client.Title;
            ClientTitle.FontFamily = new FontFamily("Segoe UI Light");
            ClientTitle.Foreground = (SolidColorBrush)FindResource("DefaultLightColor");
            ClientTitle.FontSize = 14.0;
            ClientTitleBorder.Child = ClientTitle;
            CardGrid.Children.Add(ClientTitleBorder);
            Button StartButton = Helper.Clone((Button)FindResource("StartClientButton"));
            StartButton.Content = Helper.Clone((System.Windows.Shapes.Path)FindResource("StartPath"));
            // The button stores only the client ID. The click handler reloads the client from disk
            // by that ID instead of holding this instance.
            StartButton.Tag = client.ID;
            StartButton.Click += startButton_Click;
            CardGrid.Children.Add(StartButton);
            Button EditButton = Helper.Clone((Button)FindResource("EditClientButton"));
            // Editing is switched off with a tooltip explaining it. The click handler stays wired,
            // but a disabled button raises no Click.
            EditButton.IsEnabled = false;
            EditButton.ToolTip = "Редактирование клиентов временно недоступно";
            EditButton.Tag = client.ID;
            EditButton.Click += editButton_Click;
            EditButton.Content = Helper.Clone((System.Windows.Shapes.Path)FindResource("EditPath"));
            CardGrid.Children.Add(EditButton);
            ClientsPanel.Children.Add(mainborder);
            return mainborder;
        }

        void startButton_Click(object sender, RoutedEventArgs e)
        {
            // Loads the client by the ID in the button's Tag and calls Launch without a token or
            // server.
            MinecraftClientExplorer.LoadClient((sender as Button).Tag.ToString()).Launch();
        }

        void editButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the editor closes, so the rescan below picks up its changes.
            new MineClientEditor(MinecraftClientExplorer.LoadClient((sender as Button).Tag.ToString())).ShowDialog();
            LoadUserClients();
        }

        void CreateMineNewClient(object sender, RoutedEventArgs e)
        {
            new MineClientEditor().ShowDialog();
            LoadUserClients();
        }

        void BeginUpdateClient(MinecraftClient client)
        {
        }

        /// <summary>
        /// The event can come from the Servers refresh thread, so the view model and list are
        /// touched through Invoke. A null server list leaves the previous entries in place.
        /// </summary>
        void OnUpdateServerList(UpdateServerArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (e.AvailaibleServers != null)
                {
                    LauncherViewModel.SetServers(e.AvailaibleServers);
                    ServerList.IsEnabled = true;
                }
            }));
        }

        /// <summary>
        /// Starts a connect. Portable Java is installed if needed, a fresh explorer is wired for
        /// progress and completion, and the host and port are stored for the later launch. The
        /// update starts asynchronously while the updater panel replaces the server list.
        /// </summary>
        void ConnectToServer(object sender, RoutedEventArgs e)
        {
            if (Config.Manager.IsUsingPortableJava(true))
            {
                InstallPortableJava();
            }
            // The clicked button's Tag carries its ServerViewModel.
            ServerViewModel Server = (ServerViewModel)((Button)sender).Tag;
            mce = new MinecraftClientExplorer();
            mce.OnClientUpdated += OnClientUpdated;
            mce.OnClientUpdate += OnClientUpdate;
            SelectedServerHost = Server.Host;
            SelectedServerPort = Server.Port.ToString();
            mce.UpdateClientAsync(Server.Client);
            UpdaterGrid.Background = (FindResource("ServerButtonBackground") as SolidColorBrush);
            UpdateAction.Content = "Подключение к серверу...";
            UpdateDescription.Content = "Проверка версии Minecraft";
            Animations.ShowAnimation(UpdaterGrid, 0f);
            Animations.HideAnimation(ServerList, 0f);
        }

        void OnClientUpdate(UpdateArgs arg)
        {
            // The percentage is rounded to two decimals, so 42.3456 with 5 of 12 files shows as
            // "42.35% 5 из 12".
            string Status = string.Format("Загрузка {0}% {1} из {2}", Math.Round(arg.ProgressPercentage, 2), arg.CountOfDownloadedFiles, arg.CountOfFiles);
            this.Dispatcher.Invoke(new Action(() =>
            {
                UpdateDescription.Content = Status;
                UpdateProgress.Value = arg.ProgressPercentage;
                // The taskbar progress runs from 0 to 1, so the percentage is divided by 100:
                // 42.35 becomes about 0.4235.
                WindowsTaskBar.ProgressValue = arg.ProgressPercentage / 100f;
            }));
            // The first downloaded file switches the taskbar to normal progress and reveals the
            // progress bar and stop button once, instead of on every event.
            if (arg.CountOfDownloadedFiles == 1)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    WindowsTaskBar.ProgressState = TaskbarItemProgressState.Normal;
                    UpdateAction.Content = "Обновление";
                }));
                Animations.ShowAnimation(UpdateProgress);
                Animations.ShowAnimation(ButtonStopUpdate);
            }
            // Called outside the Invoke because AddToUIConsole marshals on its own.
            AddToUIConsole(Status);
        }

        /// <summary>
        /// Handles the end of a client update. Each result gets a text, and unlisted results leave
        /// it empty. On Completed, a launch token is requested and the game is started, joining the
        /// stored server unless the client is JustLaunch. Any other result turns the updater panel
        /// into an error screen that waits for ButtonAccept.
        /// </summary>
        void OnClientUpdated(CompleteUpdateArgs arg)
        {
            string ResultText = string.Empty;
            switch (arg.Result)
            {
                case ClientUpdateResult.Completed:
                    ResultText = "Обновление успешно завершено!";
                    break;

                case ClientUpdateResult.Canceled:
                    ResultText = "Обновление отменено";
                    break;

                case ClientUpdateResult.ClientNotFouded:
                    ResultText = "Клиент не найден";
                    break;

                case ClientUpdateResult.DownloadingError:
                    ResultText = "Ошибка загрузки клиента";
                    break;

                case ClientUpdateResult.ParsingError:
                    ResultText = "Внутрення ошибка клиента";
                    break;

                case ClientUpdateResult.AssetUpdatingError:
                    ResultText = "Ошибка обновления ассетов";
                    break;

                case ClientUpdateResult.Error:
                    ResultText = "Ошибка обновления!";
                    break;
            }
            AddToUIConsole(ResultText);
            Animations.HideAnimation(UpdateProgress);
            Animations.HideAnimation(ButtonStopUpdate);
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (arg.Result == ClientUpdateResult.Completed)
                {
                    WindowsTaskBar.ProgressState = TaskbarItemProgressState.None;
                    UpdateAction.Content = "Запуск клиента...";
                    UpdateDescription.Content = "";
                    // The updater panel stays up for 10 units after a successful launch. On
                    // failure this drops to 0, so the server list returns at once behind the error
                    // box.
                    float HideFrameTime = 10f;
                    bool IsStarted = false;
                    try
                    {
                        MinecraftClient Client = arg.Client;
                        LaunchResponse LaunchToken = Config.APIHandler.GetLauchToken(Config.CurrentUser.Session, Client.Legacy);
                        IsStarted = ((!Client.JustLaunch) ? Client.Launch(LaunchToken.Token, SelectedServerHost, SelectedServerPort) : Client.Launch(LaunchToken.Token));
                    }
                    catch (LaunchException)
                    {
                    }
                    catch (Exception e)
                    {
                        Logger.Report(e, "Ошибка при запуске клиента", false);
                    }
                    if (!IsStarted)
                    {
                        HideFrameTime = 0f;
                        MessageBox.Show("Ошибка запуска игры. Пожалуйста, проверьте наличие Java или обратитесь в поддержку.", "Ошибка :(", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Logger.Report("Возникли ошибки при запуске игры", MessageType.ERROR, true);
                    }
                    Animations.HideAnimation(UpdaterGrid, 0.5f, HideFrameTime);
                    Animations.ShowAnimation(ServerList, 0.5f, HideFrameTime);
                }
                else
                {
                    WindowsTaskBar.ProgressState = TaskbarItemProgressState.Error;
                    UpdateAction.Content = "Ошибка";
                    UpdateDescription.Content = ResultText;
                    UpdaterGrid.Background = (FindResource("DefaultDarkErrorColor") as SolidColorBrush);
                    Animations.HideAnimation(UpdateProgress);
                    Animations.HideAnimation(ButtonStopUpdate);
                    Animations.ShowAnimation(ButtonAccept);
                }
            }));
        }

        /// <summary>
        /// The bar goes indeterminate until OnClientUpdated reports the Canceled result and
        /// switches it to the error state.
        /// </summary>
        void ButtonStopUpdate_Click(object sender, RoutedEventArgs e)
        {
            WindowsTaskBar.ProgressState = TaskbarItemProgressState.Indeterminate;
            mce.CancellUpdate();
        }

        /// <summary>
        /// Dismisses the error screen from a failed update. It clears the taskbar state and brings
        /// the server list back.
        /// </summary>
        void ButtonAccept_Click(object sender, RoutedEventArgs e)
        {
            WindowsTaskBar.ProgressState = TaskbarItemProgressState.None;
            Animations.HideAnimation(ButtonAccept);
            Animations.HideAnimation(UpdaterGrid);
            Animations.ShowAnimation(ServerList);
        }

        /// <summary>
        /// This handler and the link handlers below each open a fixed web address through the
        /// shell's default handler.
        /// </summary>
        void faq1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://game-portal.example/faq/article/9");
        }

        void faq2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://game-portal.example/faq/article/15");
        }

        void RegisterLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://game-portal.example/register");
        }

        void site_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://game-portal.example/");
        }

        void ionmc_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://ionmc.top/game-portal");
        }

        void mcrate_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://mcrate.su/rate/2644");
        }

        void fairtop_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://fairtop.in/project/1341");
        }

        void SiteLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://game-portal.example");
        }
    }
}
