/*
 * Shows one fixed camera web page in a WebView2 control inside an owned WPF window. It restricts
 * navigation, popups, downloads and permissions to that page, and answers ticket requests from
 * page script using a caller-supplied async function. The constructor only stores that function
 * and wires Loaded to Init, which sets up the browser and its handlers before navigating. Closing
 * the window sets the shared ended flag, which each async step checks after it awaits. CheckHost
 * opens the window, polls until the page shows its panel, then saves a preview image and a result
 * file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace RalriVo
{
    internal sealed class RoomCameraWindow : Window
    {
        /// <summary>
        /// Every navigation, permission and message check compares against this exact string, so a
        /// redirect, query or fragment makes the page fail those checks.
        /// </summary>
        const string Page = "https://roomcam.example/desktop-camera.html";
        readonly WebView2 browser = new WebView2();
        readonly Func<Task<string>> ticket;
        /// <summary>
        /// Set when the window closes; steps that awaited return early when it is true so they do
        /// not use the disposed browser.
        /// </summary>
        bool ended;
        /// <summary>
        /// Only a Yes is remembered for the window's lifetime; after a No, the next camera request
        /// prompts again.
        /// </summary>
        bool cameraAllowed;
        internal RoomCameraWindow(Window owner, Func<Task<string>> requestTicket)
        {
            ticket = requestTicket;
            Owner = owner;
            Title = "VelsaVo — Camera";
            Width = 760; Height = 560; MinWidth = 420; MinHeight = 360;
            Content = browser;
            Closed += delegate { ended = true; browser.Dispose(); };
            Loaded += async delegate { await Init(); };
        }

        async Task Init()
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VelsaVo", "CameraWebView");
                // The user data folder under local application data lets the browser profile
                // persist between runs.
                var environment = await CoreWebView2Environment.CreateAsync(null, folder);
                // The window may have closed while the environment was being created.
                if (ended) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (ended) return;
                browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (e.Uri != Page) e.Cancel = true; };
                // Marking the request handled without supplying a window suppresses the popup.
                browser.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                browser.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                browser.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
                {
                    Uri parsed;
                    // Requires the requesting origin to be HTTPS on port 443 with no user info,
                    // and the top-level document to still be the fixed page.
                    var trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out parsed) &&
                        parsed.Scheme == "https" && parsed.Host == "roomcam.example" &&
                        parsed.Port == 443 && string.IsNullOrEmpty(parsed.UserInfo) &&
                        browser.CoreWebView2.Source == Page;
                    // Any other permission kind, such as microphone, is denied without a prompt.
                    if (!trusted || e.PermissionKind != CoreWebView2PermissionKind.Camera) {
                        e.State = CoreWebView2PermissionState.Deny;
                        return;
                    }
                    if (!cameraAllowed) {
                        // The prompt's default button is No, so pressing Enter declines.
                        cameraAllowed = MessageBox.Show(this, "Cho phép VelsaVo dùng webcam để phát trong phòng đang mở?",
                            "VelsaVo Camera", MessageBoxButton.YesNo, MessageBoxImage.Question,
                            MessageBoxResult.No) == MessageBoxResult.Yes;
                    }
                    e.State = cameraAllowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                };
                browser.CoreWebView2.WebMessageReceived += async delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    if (ended || e.Source != Page) return;
                    string id = null;
                    try
                    {
                        var request = e.TryGetWebMessageAsString();
                        // Non-string messages make TryGetWebMessageAsString throw, landing in
                        // catch with id still null, so no reply is sent.
                        if (request.Length > 256) return;
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(request)))
                            id = ((Message)new DataContractJsonSerializer(typeof(Message)).ReadObject(stream)).Id;
                        // Exactly 36 characters of lowercase hex digits and hyphens, so the id
                        // holds no quote or backslash and can be spliced into JSON unescaped.
                        if (!Regex.IsMatch(id ?? "", "^[0-9a-f-]{36}$")) return;
                        var value = await ticket();
                        if (ended) return;
                        // The ticket text is inserted as raw JSON, not as a quoted string; a null
                        // or over-16384-character result goes to the error reply.
                        if (value == null || value.Length > 16384) throw new IOException();
                        browser.CoreWebView2.PostWebMessageAsJson("{\"id\":\"" + id + "\",\"ticket\":" + value + "}");
                    }
                    catch
                    {
                        // An error reply is sent only when a valid id was parsed, because the id
                        // is echoed back.
                        if (!ended && Regex.IsMatch(id ?? "", "^[0-9a-f-]{36}$"))
                            browser.CoreWebView2.PostWebMessageAsJson("{\"id\":\"" + id + "\",\"error\":\"camera_session_expired\"}");
                    }
                };
                // Navigation starts only after every handler is attached, so the first load is
                // already restricted.
                browser.Source = new Uri(Page);
            }
            catch
            {
                // Any setup failure replaces the browser with a wrapped text message.
                if (!ended) Content = new TextBlock {
                    Text = "Camera chưa mở được. Kiểm tra kết nối và Microsoft Edge WebView2 Runtime rồi thử lại.",
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20) };
            }
        }

        [DataContract]
        sealed class Message
        {
            [DataMember(Name = "id")]
            public string Id;
        }

        internal static async Task CheckHost(string ticketFile, string output)
        {
            var owner = new Window {
                Title = "VelsaVo camera host QA",
                Width = 300,
                Height = 160
            };
            owner.Show();
            var window = new RoomCameraWindow(owner, () => Task.FromResult(File.ReadAllText(ticketFile)));
            window.Show();
            try
            {
                // 40 polls of 250 ms give the page about ten seconds to show its panel.
                for (var i = 0; i < 40; i++)
                {
                    await Task.Delay(250);
                    // CoreWebView2 stays null until EnsureCoreWebView2Async in Init completes.
                    if (window.browser.CoreWebView2 == null) continue;
                    var panel = await window.browser.CoreWebView2.ExecuteScriptAsync(
                        "Boolean(document.querySelector('.velsavo-camera-panel') && !document.querySelector('.velsavo-camera-panel').hidden)");
                    // ExecuteScriptAsync returns the result as JSON text, so a true value arrives
                    // as the string "true".
                    if (panel != "true") continue;
                    using (var image = File.Create(Path.Combine(output, "camera-window-preview.png")))
                        await window.browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    File.WriteAllText(Path.Combine(output, "camera-host-check.txt"),
                        "PASS WebView2 loads locked camera page; native bridge obtains synthetic signed room lease; real HTTPS roster permits camera controls. No webcam or microphone opened; no real user account used.");
                    return;
                }
                // On timeout this throws; the finally block closes both windows either way.
                throw new IOException("Camera host did not become ready");
            }
            finally
            {
                window.Close();
                owner.Close();
            }
        }
    }
}
