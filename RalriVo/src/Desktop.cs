using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalriVo
{
    /// <summary>
    /// The sign-in window: demo accounts that live for this session, and the online account when a
    /// service is given. SignedIn hands the account to the App, which opens the Messenger.
    /// </summary>
    internal sealed class Desktop : Window
    {
        /// <summary>
        /// Carries the id, the nickname and the online service, or null for a demo account.
        /// </summary>
        internal event Action<string, string, OnlineAuthService> SignedIn;
        /// <summary>
        /// Static, so accounts registered in one sign-in window are still there in the next one
        /// opened after a sign-out in this process.
        /// </summary>
        static readonly DemoAuthService demo = new DemoAuthService();
        readonly OnlineAuthService online;
        readonly PreferencesStore preferencesStore;
        readonly StackPanel loginPanel = new StackPanel(), registerPanel = new StackPanel();
        readonly TextBox loginId = new TextBox { Name = "LoginId" }, registerId = new TextBox { Name = "RegisterId" },
            registerNickname = new TextBox { Name = "RegisterNickname" }, registerEmail = new TextBox { Name = "RegisterEmail" }, verifyCode = new TextBox { Name = "VerifyCode", MaxLength = 6 };
        readonly PasswordBox loginPassword = new PasswordBox { Name = "LoginPassword" }, registerPassword = new PasswordBox(), registerConfirm = new PasswordBox();
        readonly CheckBox remember = new CheckBox { Content = "Remember Me", Margin = new Thickness(0, 8, 0, 0) };
        readonly ComboBox language = new ComboBox { Name = "DesktopLanguage", ItemsSource = new[] { "English", "Tiếng Việt" }, Width = 130, HorizontalAlignment = HorizontalAlignment.Right };
        readonly TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) }, demoCode = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold };

        /// <summary>
        /// demo keeps the session-only accounts available beside the online one; qa keeps the real
        /// preferences untouched.
        /// </summary>
        internal Desktop(bool demoAccounts, bool qa, OnlineAuthService online)
        {
            this.online = online;
            // A window built in code has no name scope, and RegisterName below needs one.
            NameScope.SetNameScope(this, new NameScope());
            // In QA a new uniquely named file under the qa folder is used, so the user's
            // preferences file is never read or written.
            preferencesStore = new PreferencesStore(qa ?
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "preferences-" + Guid.NewGuid().ToString("N") + ".xml") : App.PreferencesFile);
            DevicePreferences preferences;
            // A preferences file that cannot be read gives defaults that keep the current
            // language.
            try { preferences = preferencesStore.Load(new DevicePreferences { Language = Locale.Current.Language }); } catch { preferences = new DevicePreferences { Language = Locale.Current.Language }; }
            Title = "VelsaVo Beta"; Width = 440; Height = 660; MinWidth = 380; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Messenger.Palette(Resources, preferences.Theme); UiIcons.Install(Resources);
            SetResourceReference(BackgroundProperty, "Shell"); SetResourceReference(ForegroundProperty, "Ink");

            var root = new DockPanel { Margin = new Thickness(28, 18, 28, 18) };
            var top = new DockPanel();
            // Index 1 is Tiếng Việt, and any language other than "vi" shows English. The selection
            // is set before SelectionChanged is attached, so opening the window does not run
            // ChangeLanguage or save preferences.
            language.SelectedIndex = Locale.Current.Language == "vi" ? 1 : 0;
            language.ItemTemplate = LanguageUi.Items();
            language.SelectionChanged += delegate { ChangeLanguage(language.SelectedIndex == 1 ? "vi" : "en"); };
            DockPanel.SetDock(language, Dock.Right); top.Children.Add(language);
            top.Children.Add(new TextBlock { Text = "VelsaVo Beta", FontSize = 24, FontWeight = FontWeights.Bold });
            DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            var slogan = Muted("Your conversations.\nYour own identity."); DockPanel.SetDock(slogan, Dock.Top); root.Children.Add(slogan);
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 12) };
            tabs.Children.Add(ActionButton("LoginTab", "Login", delegate { ShowTab(true); }));
            tabs.Children.Add(ActionButton("RegisterTab", "Create Account", delegate { ShowTab(false); }));
            DockPanel.SetDock(tabs, Dock.Top); root.Children.Add(tabs);
            var footer = Muted(online == null ? "Demo · session-only accounts · no email is sent" : "Your nickname is public. Personal information stays private by default.");
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            var body = new StackPanel(); body.Children.Add(loginPanel); body.Children.Add(registerPanel); body.Children.Add(message);
            // Added last, so it fills the space left between the docked header and footer.
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            loginPanel.Children.Add(Heading("Welcome back")); loginPanel.Children.Add(Muted("Sign in to your VelsaVo account."));
            Field(loginPanel, "VelsaVo ID or Email", loginId); Field(loginPanel, "Password", loginPassword);
            remember.ToolTip = "Sign in automatically on this PC. Windows protects your session; your password is never saved.";
            // Remember Me is shown only when an online service is present.
            remember.Visibility = online == null ? Visibility.Collapsed : Visibility.Visible;
            loginPanel.Children.Add(remember);
            loginPanel.Children.Add(ActionButton("Login", "Login", Login));
            // Password recovery always goes to the demo accounts, even when an online service is
            // present.
            loginPanel.Children.Add(ActionButton("Forgot", "Forgot Password?", delegate { Say(demo.Recover(loginId.Text.Trim())); }));
            loginPassword.KeyDown += (sender, e) => { if (e.Key == Key.Enter) Login(); };

            registerPanel.Children.Add(Heading("Be yourself, from the start")); registerPanel.Children.Add(Muted("Choose a fixed VelsaVo ID and a nickname you love."));
            Field(registerPanel, "VelsaVo ID · fixed after registration", registerId); Field(registerPanel, "Display name", registerNickname);
            Field(registerPanel, "Your email", registerEmail); Field(registerPanel, "Password · 8–128 characters", registerPassword);
            Field(registerPanel, "Confirm Password", registerConfirm);
            registerPanel.Children.Add(ActionButton("Register", "Create Account", Register));
            registerPanel.Children.Add(Muted("Your demo code · no email is sent")); registerPanel.Children.Add(demoCode);
            Field(registerPanel, "Enter the 6-digit code shown above", verifyCode);
            registerPanel.Children.Add(ActionButton("Verify", "Confirm account", Verify));
            // The register panel stays visible but cannot be used without demo accounts.
            registerPanel.IsEnabled = demoAccounts;

            Content = root; ShowTab(true);
            LanguageUi.Static(this);
        }

        TextBlock Heading(string text) { return new TextBlock { Text = Locale.T(text), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) }; }
        TextBlock Muted(string text) { var block = new TextBlock { Text = Locale.T(text), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) }; block.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); return block; }
        void Field(Panel panel, string label, Control input)
        {
            panel.Children.Add(new TextBlock { Text = Locale.T(label), Margin = new Thickness(0, 10, 0, 3) });
            input.Padding = new Thickness(6, 5, 6, 5); panel.Children.Add(input);
            // Only named inputs are registered for FindName; the unnamed password boxes are not.
            if (!string.IsNullOrEmpty(input.Name)) RegisterName(input.Name, input);
        }
        Button ActionButton(string name, string text, Action action)
        {
            var button = new Button { Name = name, Content = Locale.T(text), Margin = new Thickness(0, 12, 8, 0), Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += delegate { action(); };
            // Names must be unique within the window, because RegisterName throws on a duplicate.
            RegisterName(name, button);
            return button;
        }
        void ShowTab(bool login)
        {
            loginPanel.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
            registerPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
            // Switching tabs clears the previous message.
            message.Text = "";
        }
        void Say(string text) { message.Text = Locale.T(text); }

        void ChangeLanguage(string code)
        {
            // Only the labels change: typed IDs, passwords and codes stay in their boxes.
            Locale.Set(code);
            try
            {
                // Loading the saved preferences first means only the language changes, and the
                // other saved choices are written back as they were.
                var saved = preferencesStore.Load(new DevicePreferences());
                saved.Language = code; preferencesStore.Save(saved);
                Say("Language saved.");
            }
            catch { Say("Could not save language. Previous settings were kept."); }
        }

        async void Login()
        {
            string identity = loginId.Text.Trim(), password = loginPassword.Password;
            if (identity.Length == 0 && password.Length == 0) { Say("Enter your VelsaVo ID or email and password."); return; }
            if (identity.Length == 0) { Say("Enter your VelsaVo ID or email."); return; }
            if (password.Length == 0) { Say("Enter your password."); return; }
            // Demo accounts are tried first, so a matching demo sign-in never reaches the online
            // service, and its account is null.
            if (demo.Login(identity, password)) { Finish(demo.SignedInId, demo.SignedInNickname, null); return; }
            if (online == null) { Say("Sign-in failed. Check your credentials and verify your email."); return; }
            // The disabled window blocks a second sign-in, and it makes BetaUpdate.SafeToApply
            // false until the attempt ends.
            IsEnabled = false; Say("Signing in…");
            // The checkbox is read here on the UI thread, because the background task must not
            // touch controls.
            bool keep = remember.IsChecked == true;
            try
            {
                // The sign-in runs off the UI thread. The await resumes on the UI thread, so the
                // code after it may update controls.
                bool ok = await Task.Run(() => online.Login(identity, password, keep));
                if (ok) { Finish(online.SignedInId, online.SignedInNickname, online); return; }
                // Only a rejected sign-in clears the password; after an exception the password
                // stays.
                loginPassword.Clear();
                Say("Sign-in failed. Check your ID/email and password. If you just registered, confirm your email first.");
            }
            catch (Exception error) { message.Text = OnlineAuthService.Friendly(error); }
            finally { IsEnabled = true; }
        }

        void Finish(string id, string nickname, OnlineAuthService account)
        {
            // The password is cleared before the window is handed over.
            loginPassword.Clear();
            SignedIn?.Invoke(id, nickname, account);
            // Closing after SignedIn lets App's Closed handler see that sign-in happened.
            Close();
        }

        void Register()
        {
            try
            {
                // Invalid input throws ArgumentException, whose message is shown while the old
                // code is cleared. Other exceptions reach App's handler.
                demoCode.Text = demo.Register(new Registration { Id = registerId.Text.Trim(), Nickname = registerNickname.Text.Trim(),
                    Password = registerPassword.Password, Confirm = registerConfirm.Password, Email = registerEmail.Text.Trim() });
                Say("Confirm your demo account");
            }
            catch (ArgumentException error) { demoCode.Text = ""; Say(error.Message); }
        }

        void Verify()
        {
            // The code is checked against the ID currently typed in the register box.
            if (!demo.Verify(registerId.Text.Trim(), verifyCode.Text.Trim())) { Say("Invalid verification code."); return; }
            demoCode.Text = ""; verifyCode.Clear(); registerPassword.Clear(); registerConfirm.Clear();
            loginId.Text = registerId.Text.Trim(); ShowTab(true);
            Say("Demo account confirmed. You can now test sign-in.");
        }

        internal void QaLanguage(string folder)
        {
            Directory.CreateDirectory(folder);
            loginId.Text = "QaLanguage_01"; loginPassword.Password = "keep this password";
            Show(); UpdateLayout();
            Messenger.Snapshot(this, Path.Combine(folder, "login-en.png"), 1, Width, Height);
            // Setting the index raises SelectionChanged, which runs ChangeLanguage. The check that
            // follows confirms the labels changed while the typed credentials stayed.
            language.SelectedIndex = 1;
            if (Locale.Current.Language != "vi" || (string)((Button)FindName("Login")).Content != "Đăng nhập" || loginId.Text != "QaLanguage_01" || loginPassword.Password != "keep this password")
                throw new Exception("Login language selector lost credentials or labels");
            Messenger.Snapshot(this, Path.Combine(folder, "login-vi.png"), 1, Width, Height);
            Messenger.Snapshot(this, Path.Combine(folder, "login-vi-minimum.png"), 1, MinWidth, MinHeight);
            language.SelectedIndex = 0;
            if ((string)((Button)FindName("Login")).Content != "Login" || loginId.Text != "QaLanguage_01") throw new Exception("Login English switch failed");
            Close();
        }

        /// <summary>
        /// The next room poll of the QA service answers with this status once; 0 means a normal answer.
        /// </summary>
        internal static int RoomQaPollStatus;

        /// <summary>
        /// An account over an in-memory room backend, for the room checks and the design render. No
        /// network is used.
        /// </summary>
        internal static OnlineAuthService OnlineQaService()
        {
            // The service talks to the in-memory responder instead of the network.
            return new OnlineAuthService(new QaRoomBackend().Respond);
        }

        sealed class QaRoomBackend
        {
            /// <summary>
            /// Session and room stay null until a join.
            /// </summary>
            string user = "Review_01", session, room;
            int sessions;

            internal OnlineAuthResponse Respond(string route, string json, string token)
            {
                // Login answers fixed tokens for any credentials.
                if (route == "/auth/login")
                    return new OnlineAuthResponse(200, "{\"accessToken\":\"qa-access-token-that-is-long\",\"refreshToken\":\"qa-refresh\",\"expiresIn\":3600,\"id\":\"" + user + "\",\"nickname\":\"Review\"}");
                OnlineRoomPayload body;
                // A null body is read as an empty object.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "{}")))
                    body = (OnlineRoomPayload)new DataContractJsonSerializer(typeof(OnlineRoomPayload)).ReadObject(stream);
                var result = new OnlineRoomResult();
                switch (route)
                {
                    case "/rooms/list":
                        var counts = new List<OnlineRoomCount>();
                        // Only the joined room reports one person.
                        foreach (var definition in PublicRooms.All) counts.Add(new OnlineRoomCount { Id = definition.Id, Count = definition.Id == room ? 1 : 0 });
                        result.Rooms = counts.ToArray();
                        break;
                    case "/rooms/metadata":
                        result.Room = body.Room;
                        break;
                    case "/rooms/join":
                        // Each join gets a new session, qa-session-1, qa-session-2 and so on, so a
                        // poll or send that carries an older session gets 409.
                        room = body.Room; session = "qa-session-" + ++sessions;
                        result.Session = session; result.Room = room; result.People = People(); result.Messages = new OnlineRoomMessage[0];
                        break;
                    case "/rooms/poll":
                        // The status is used once and reset before the session check, so exactly
                        // one poll is affected.
                        int status = RoomQaPollStatus; RoomQaPollStatus = 0;
                        if (status != 0) return new OnlineAuthResponse(status, "{}");
                        if (session == null || body.Session != session) return new OnlineAuthResponse(409, "{}");
                        result.Session = session; result.Room = room; result.People = People(); result.Messages = new OnlineRoomMessage[0];
                        break;
                    case "/rooms/send":
                        if (session == null || body.Session != session) return new OnlineAuthResponse(409, "{}");
                        result.Sent = true;
                        break;
                    case "/rooms/leave":
                        // After leaving, polls and sends get 409 until the next join.
                        session = null; room = null;
                        break;
                }
                // Metadata, leave and any unknown route all answer 200 with the serialized result.
                using (var output = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(OnlineRoomResult)).WriteObject(output, result);
                    return new OnlineAuthResponse(200, Encoding.UTF8.GetString(output.ToArray()));
                }
            }

            OnlineRoomPerson[] People() { return new[] { new OnlineRoomPerson { Id = user, Name = "Review", Status = "online" } }; }
        }
    }
}
