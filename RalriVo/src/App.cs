using System;
using System.IO;
using System.Windows;

namespace RalriVo
{
    /// <summary>
    /// The program start: the sign-in window first, the Messenger after sign-in, and the sign-in
    /// window again after a sign-out. Closing either window without signing in ends the program.
    /// </summary>
    public sealed class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // A sign-out closes the Messenger before the sign-in window opens again.
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Any exception that reaches the dispatcher is shown and marked handled, so the
            // program keeps running instead of closing.
            app.DispatcherUnhandledException += (sender, e) => { MessageBox.Show(e.Exception.Message, "VelsaVo Beta"); e.Handled = true; };
            app.Startup += delegate
            {
                // The camera design render runs only when this is the single argument. It saves
                // the image and ends without opening any window.
                if (args.Length == 1 && args[0] == "--qa-camera-design")
                {
                    // The launcher waits for this exit code.
                    int code = 0;
                    try
                    {
                        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa");
                        Directory.CreateDirectory(folder);
                        OnlineRoomsWindow.SaveCameraDesign(Path.Combine(folder, "room-camera-design.png"));
                    }
                    catch { code = 1; }
                    // Any failure while creating the folder or saving the image gives exit code 1.
                    app.Shutdown(code);
                    return;
                }
                Locale.Set(Preferences().Language);
                var online = OnlineAuthService.FromSettings();
                // A resumed session skips the sign-in window. With no stored settings, or when
                // Resume fails, the sign-in window opens with the same service, which may be null.
                if (online != null && online.Resume()) StartMessenger(app, online.SignedInId, online.SignedInNickname, online);
                else ShowLogin(app, online);
            };
            return app.Run();
        }

        internal static readonly string PreferencesFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVo", "preferences.xml");

        static DevicePreferences Preferences()
        {
            var store = new PreferencesStore(PreferencesFile);
            // An unreadable preferences file gives the defaults rather than stopping the start.
            try { return store.Load(new DevicePreferences()); } catch { return new DevicePreferences(); }
        }

        static void ShowLogin(App app, OnlineAuthService online)
        {
            bool signedIn = false;
            var login = new Desktop(true, false, online);
            login.SignedIn += (id, nickname, account) => { signedIn = true; StartMessenger(app, id, nickname, account); };
            // Closed also fires after a sign-in, because Desktop closes itself after raising
            // SignedIn. The flag keeps that close from ending the program.
            login.Closed += delegate { if (!signedIn) app.Shutdown(0); };
            login.Show();
        }

        static void StartMessenger(App app, string id, string nickname, OnlineAuthService online)
        {
            var messenger = new Messenger(id, nickname, Preferences().Theme, false, online);
            // The service for the next sign-in is read again from settings.
            messenger.SignOutCompleted = () => ShowLogin(app, OnlineAuthService.FromSettings());
            // Closing the Messenger ends the program unless it signed out, in which case
            // SignOutCompleted reopens the sign-in window.
            messenger.WindowForIntegration.Closed += delegate { if (!messenger.SignedOut) app.Shutdown(0); };
            messenger.Show();
        }
    }
}
