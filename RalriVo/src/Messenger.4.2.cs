/*
 * Builds the update-check dialog and the online-profile editor, keeps the signed-in profile strip
 * current, and runs two scripted checks that drive the real dialogs and save renders and text
 * results into a folder. The update dialog tracks its progress in local variables shared by its
 * click handlers and one refresh delegate that redraws every label from them. The profile editor
 * keeps its photo change local until Save sends it to the social service and then publishes the
 * reply. Both check routines raise button clicks, wait for the list or status they expect and
 * throw an exception at the first mismatch.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace RalriVo {
    public sealed partial class Messenger {
        /// <summary>
        /// The optional delegate replaces the network version lookup, so a caller can supply any
        /// version; with null the dialog uses BetaUpdate.LatestVersionAsync. The state variable
        /// below means 0 idle or failed, 1 checking, 2 checked, 3 download started, 4 downloading
        /// and 5 verifying or finishing; only 1 changes the check button's text.
        /// </summary>
        internal Window BuildUpdateDialog(Func<Task<Version>> latestVersion=null){
            var fetchVersion=latestVersion??new Func<Task<Version>>(BetaUpdate.LatestVersionAsync);
            var dialog=OnlineSupport.Dialog(window,OnlineLabel("Updates","Cập nhật"),430,350);
            // The dialog gets its own name scope so that the RegisterName calls below work and
            // FindName on this dialog can reach its check button, status text and download button.
            NameScope.SetNameScope(dialog,new NameScope());
            var layout=new StackPanel{Margin=new Thickness(24)};
            var top=new DockPanel{Margin=new Thickness(0,0,0,16)};
            var mark=new Border{Width=42,Height=42,CornerRadius=new CornerRadius(12),Margin=new Thickness(0,0,12,0),Child=new TextBlock{Text="V",FontSize=26,FontWeight=FontWeights.Bold,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
            mark.SetResourceReference(Border.BackgroundProperty,"Field");
            top.Children.Add(mark);
            var titles=new StackPanel();
            titles.Children.Add(new TextBlock{Text="VelsaVo Beta",FontSize=22,FontWeight=FontWeights.SemiBold});
            var version=new TextBlock{FontSize=12};
            titles.Children.Add(version);
            top.Children.Add(titles);
            layout.Children.Add(top);
            var status=OnlineSupport.Label(OnlineLabel("Check for a new version whenever you need. Your current chat stays open.","Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở."));
            status.Margin=new Thickness(0);
            status.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
            var panel=new Border{CornerRadius=new CornerRadius(10),Padding=new Thickness(14),Margin=new Thickness(0,0,0,18),Child=status};
            panel.SetResourceReference(Border.BackgroundProperty,"Field");
            layout.Children.Add(panel);
            var actions=new WrapPanel();
            var check=new System.Windows.Controls.Button{Content=OnlineLabel("Check for Updates","Kiểm tra cập nhật"),MinHeight=38,Padding=new Thickness(14,7,14,7)};
            check.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,"Primary");
            check.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,"PrimaryInk");
            actions.Children.Add(check);
            var download=new System.Windows.Controls.Button{Content=OnlineLabel("Download","Tải bản mới"),MinHeight=38,Padding=new Thickness(14,7,14,7),Margin=new Thickness(8,0,0,0),Visibility=Visibility.Collapsed};
            actions.Children.Add(download);
            layout.Children.Add(actions);
            dialog.RegisterName("UpdateCheck",check);dialog.RegisterName("UpdateStatus",status);dialog.RegisterName("UpdateDownload",download);
            var closed=false;var state=0;Version latest=null;var current=typeof(Messenger).Assembly.GetName().Version;
            // Once the dialog is closed, refresh returns at once, so later calls from the language
            // watcher or from a check still running change nothing.
            dialog.Closed+=delegate{closed=true;};
            Action refresh=delegate{
                if(closed)return;
                dialog.Title=OnlineLabel("Updates","Cập nhật");
                top.SetValue(LanguageUi.HartoolTextProperty,"VelsaVo Beta");
                status.SetValue(LanguageUi.HartoolTextProperty,OnlineLabel("Check for a new version whenever you need. Your current chat stays open.","Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở."));
                status.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
                check.SetValue(LanguageUi.HartoolTextProperty,state==1?OnlineLabel("Checking...","Đang kiểm tra..."):OnlineLabel("Check for Updates","Kiểm tra cập nhật"));
                download.SetValue(LanguageUi.HartoolTextProperty,OnlineLabel("Download","Tải bản mới"));
                // The Download button is shown only while a newer version is known. The heading
                // shows the latest version if there is one, otherwise the running assembly's
                // version.
                download.Visibility=latest==null?Visibility.Collapsed:Visibility.Visible;
                version.Text=latest==null?OnlineLabel("Current version v","Phiên bản hiện tại v")+current.ToString():OnlineLabel("Latest version v","Phiên bản mới nhất v")+latest.ToString();
            };
            // ConfigureAwait(true) resumes on the UI thread, which the label and button updates
            // after the await need. A found version is kept only if it is greater than the current
            // one: found 1.3.0 against current 1.2.0 keeps 1.3.0 and shows Download, while an
            // equal or older one leaves latest null.
            check.Click+=async delegate{state=1;refresh();
                try{var found=await fetchVersion().ConfigureAwait(true);latest=found>current?found:null;state=2;status.Text=latest==null?OnlineLabel("You're on the newest VelsaVo Beta.","Anh đang dùng bản VelsaVo Beta mới nhất."):OnlineLabel("New version v","Có bản mới v")+latest.ToString()+OnlineLabel(" Download when convenient.","Anh có thể tải khi tiện.");}
                catch(TaskCanceledException){state=0;status.Text=OnlineLabel("Update check timed out. Try again when online.","Kiểm tra cập nhật quá lâu. Anh thử lại khi có mạng nhé.");}
                catch{state=0;status.Text=OnlineLabel("Cannot check updates. Check your internet and try again.","Chưa kiểm tra được cập nhật. Anh kiểm tra mạng rồi thử lại nhé.");}
                // Runs after either outcome, so the button text leaves "Checking..." and Download
                // appears or hides to match latest.
                refresh();
            };
            download.Click+=async delegate{
                // The button is disabled for the whole download so a second click cannot start
                // another one; only the failure path enables it again.
                if(latest==null)return;
                download.IsEnabled=false;state=3;refresh();
                try{
                    // The progress callback picks the state from the percent and the verifying
                    // flag: 40 percent while not verifying gives state 4, while 80 percent, or any
                    // percent during verification, gives state 5. The status text is set after
                    // refresh, so it shows the percent, for example "Downloading update... 40%..".
                    await BetaUpdate.PrepareAsync(latest.ToString(),Path.GetDirectoryName(typeof(Messenger).Assembly.Location),dialog,delegate(int percent){state=percent<75&&!BetaUpdate.Verifying?4:5;refresh();status.Text=(BetaUpdate.Verifying?OnlineLabel("Verifying download... ","Đang xác minh bản tải... "):OnlineLabel("Downloading update... ","Đang tải bản cập nhật... "))+percent+"%..";});
                    state=5;refresh();
                    BetaUpdate.Restart();
                    var signOut=CloseForUpdateAsync();
                    // The app-side close gets 1500 ms; if the delay wins, the online service is
                    // signed out directly and any error from that is ignored.
                    if(await Task.WhenAny(signOut,Task.Delay(1500)).ConfigureAwait(true)!=signOut)
                        try{onlineService.SignOut();}catch{}
                }catch{state=2;status.Text=OnlineLabel("The update is not ready. Your chat is unchanged; you can continue and retry later.","Chưa cập nhật được. Cuộc trò chuyện vẫn bình thường; anh có thể tiếp tục chat và thử lại sau.");download.IsEnabled=true;refresh();}
            };
            // A vertical scroll viewer keeps every control reachable when the dialog is shrunk to
            // its 340 by 300 minimum.
            dialog.MinWidth=340;dialog.MinHeight=300;dialog.Content=new ScrollViewer{Content=layout,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            // Refresh is handed to the language watcher and also run once now, so the labels and
            // version line are filled before the dialog is returned.
            LanguageUi.Watch(dialog,refresh);refresh();return dialog;
        }
        void CheckVelsaVoUpdates(){
            // Shows the dialog without blocking, so the chat window stays usable while it is open.
            BuildUpdateDialog().Show();
        }
        /// <summary>
        /// Italic flag sent with each profile save and used when the service's reply gives no
        /// italic value.
        /// </summary>
        bool displayedItalic;
        void RefreshOnlineProfile(){
            // The photo is decoded again only when the signed-in avatar string differs from the
            // one last shown; an avatar that fails to decode falls back to the window's Avatar
            // image resource.
            if(displayedOnlineAvatar!=onlineService.SignedInAvatar){displayedOnlineAvatar=onlineService.SignedInAvatar;Get<Image>("SelfAvatar").Source=ProfilePhoto.Decode(displayedOnlineAvatar,(ImageSource)window.Resources["Avatar"]);}
            // With no status set, the handle is shown instead, for example "@new_velsavo_user".
            Get<TextBlock>("SelfStatus").Text=string.IsNullOrEmpty(onlineService.SignedInStatus)?"@"+onlineService.SignedInId:onlineService.SignedInStatus;
            // The tooltip always shows the handle, even when the status text replaces it.
            Get<TextBlock>("SelfStatus").ToolTip="@"+onlineService.SignedInId;
        }
        /// <summary>
        /// The photo variable holds the pending avatar; Change and Remove alter only it and the
        /// preview, and nothing leaves the dialog until Save.
        /// </summary>
        Window BuildOnlineProfile(){
            var dialog=SmallDialog(OnlineLabel("Your profile","Hồ sơ của bạn"));dialog.Height=540;NameScope.SetNameScope(dialog,new NameScope());
            var panel=new StackPanel{Margin=new Thickness(20)};
            panel.Children.Add(Label("VelsaVo ID: @"+onlineService.SignedInId));
            var photo=onlineService.SignedInAvatar??"";
            var preview=new Image{Source=ProfilePhoto.Decode(photo,(ImageSource)window.Resources["Avatar"]),Width=80,Height=80,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
            panel.Children.Add(ProfilePhoto.Frame(preview,80));
            var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};
            var change=new System.Windows.Controls.Button{Content=OnlineLabel("Change photo","Đổi ảnh")};var remove=new System.Windows.Controls.Button{Content=OnlineLabel("Remove","Xóa ảnh"),Margin=new Thickness(8,0,0,0)};
            actions.Children.Add(change);actions.Children.Add(remove);panel.Children.Add(actions);
            panel.Children.Add(Label(OnlineLabel("Display name","Tên hiển thị")));
            // Length limits are 20 characters for the display name and 120 for the status.
            var name=new System.Windows.Controls.TextBox{Text=onlineService.SignedInNickname,MaxLength=20};panel.Children.Add(name);
            dialog.RegisterName("ProfileNickname",name);
            panel.Children.Add(Label(OnlineLabel("Personal status","Lời nhắn cá nhân")));
            var status=new System.Windows.Controls.TextBox{Text=onlineService.SignedInStatus??"",MaxLength=120};panel.Children.Add(status);
            var result=Label(OnlineLabel("Your photo, name and status are visible to people in your room.","Ảnh, tên và lời nhắn được hiển thị với người trong phòng."));
            panel.Children.Add(result);
            // A null path means no file was picked, and the current photo is kept. An image that
            // cannot be read leaves the previous photo and preview as they were.
            change.Click+=async delegate{var path=PickPhoto();if(path==null)return;try{photo=ProfilePhoto.FromFile(path);preview.Source=ProfilePhoto.Decode(photo,(ImageSource)window.Resources["Avatar"]);result.Text=OnlineLabel("Updated below. Save to publish for you and future people.","Đã cập nhật bên dưới. Nhấn Lưu để áp dụng cho mọi người.");}catch{result.Text=OnlineLabel("Could not read that image.","Không đọc được ảnh đó.");}};
            remove.Click+=delegate{photo="";preview.Source=ProfilePhoto.Decode("",(ImageSource)window.Resources["Avatar"]);result.Text=OnlineLabel("Photo cleared below. Save to publish.","Đã xóa ảnh bên dưới. Nhấn Lưu để áp dụng.");};
            var save=new System.Windows.Controls.Button{Content=OnlineLabel("Save","Lưu"),IsDefault=true,Margin=new Thickness(0,10,0,0)};
            panel.Children.Add(save);dialog.RegisterName("ProfileSave",save);
            // The text boxes are read on the UI thread before Task.Run, because the controls
            // cannot be touched from the worker. Values from the reply win over the typed ones
            // where present. An ArgumentException shows its own message, any other failure a
            // generic one, and in both cases Save is enabled again; on success the dialog closes.
            save.Click+=async delegate{save.IsEnabled=false;try{var nickText=name.Text;var statusText=status.Text;var r=await Task.Run(()=>social.Call("profile",new SocialPayload{DisplayName=nickText,Status=statusText,Avatar=photo,Italic=displayedItalic}));onlineService.PublishProfile(nickText,r.Status??statusText,photo,r.Italic??displayedItalic);dialog.Close();}catch(System.ArgumentException e){result.Text=e.Message;save.IsEnabled=true;}catch{result.Text=OnlineLabel("Could not publish the profile. Try again.","Chưa lưu được hồ sơ. Anh kiểm tra mạng rồi thử lại nhé.");save.IsEnabled=true;}};
            dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};return dialog;
        }
        /// <summary>
        /// Serializes a SocialResult with the data contract JSON serializer and returns the stream
        /// bytes as UTF-8 text.
        /// </summary>
        static string SocialQaJson(SocialResult value){using(var stream=new MemoryStream()){new DataContractJsonSerializer(typeof(SocialResult)).WriteObject(stream,value);return Encoding.UTF8.GetString(stream.ToArray());}}
        /// <summary>
        /// Scripted check writing result files and PNG renders into the given folder; it stops with
        /// an exception at the first check that fails.
        /// </summary>
        internal static async Task CheckSocialUi(string folder){
            var result=audioService.Check();
            // Records the two values from the audio check as "Output" and "Input" lines.
            File.WriteAllText(Path.Combine(folder,"channel-audio-check.txt"),"Output "+result.Item1+"\r\nInput "+result.Item2+"\r\n");
            var cert=ServerCertificates.CertificateBytes();
            ServerCertificates.Validate();
            // The WebView2 trust state is written to the file before the throw below, so a failed
            // run still leaves the result and thumbprint on disk.
            var trust=OnlineSupport.BrowserTrusts(https.Build(MediaSession.MediaOriginString(),MediaSession.FingerprintString(),cert));
            File.WriteAllText(Path.Combine(folder,"remote-certificate-browser-check.txt"),"Result "+trust+"\r\nThumbprint "+ServerCertificates.Thumbprint()+"\r\n");
            if(trust!=CoreWebView2CertificateTrustState.Trusted)throw new Exception("Remote certificate browser trust: "+trust);
            // Requires that the certificate bytes contain this exact byte sequence.
            if(!OnlineSupport.Has(cert,"0B 53 40 3D 12 66 29 89 63 DA 94 4E FB DC 42 5C 1C 7F 21 47"))throw new Exception("Did not embed the private certificate");
            var dialog=BuildLoginDialog();dialog.Show();
            var id=(System.Windows.Controls.TextBox)dialog.FindName("LoginUserId");
            var pin=(System.Windows.Controls.PasswordBox)dialog.FindName("LoginPin");
            id.Text="new_velsavo_user";pin.Password="123456";
            var loginButton=(System.Windows.Controls.Button)dialog.FindName("LoginConnect");
            // Raising the routed Click event runs the button's handlers as a user click would; the
            // 60 ms delay lets the async handler start before Cancel is pressed.
            loginButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(60);
            OnlineSupport.Click(dialog,"LoginCancel");
            RenderWindow(dialog,Path.Combine(folder,"online-login.png"),1,520,690);
            audioService.MicToggleRoute();
            OnlineSupport.Click(dialog,"LoginCancel");
            var about=new AboutDialog();about.Show();await Task.Delay(100);RenderWindow(about,Path.Combine(folder,"about-text.png"),1,W(about),H(about));about.Close();
            var helpDialog=new HelpDialog();helpDialog.Show();await Task.Delay(100);RenderWindow(helpDialog,Path.Combine(folder,"help-text.png"),1,W(helpDialog),H(helpDialog));helpDialog.Close();
            // Measuring with unlimited space gives the dialog's full desired size, and the render
            // uses the larger of that and its window size so no content is cut off.
            var feedback=new FeedbackDialog();feedback.Show();feedback.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));RenderWindow(feedback,Path.Combine(folder,"feedback-text.png"),1,Math.Max(W(feedback),feedback.DesiredSize.Width),Math.Max(H(feedback),feedback.DesiredSize.Height));feedback.Close();
            var onboarding=BuildBetaOnboardingDialog();onboarding.Show();await Task.Delay(100);RenderWindow(onboarding,Path.Combine(folder,"onboarding-language-text.png"),1,W(onboarding),H(onboarding));onboarding.Close();
            var updateDialog=new UpdateDialog();updateDialog.Show();await Task.Delay(100);RenderWindow(updateDialog,Path.Combine(folder,"update-text.png"),1,W(updateDialog),H(updateDialog));updateDialog.Close();
            // The input level is read twice, 300 ms apart, before the render.
            var audioOptions=new AudioOptionsDialog(audioService);audioOptions.Show();audioService.InputLevel();System.Threading.Thread.Sleep(300);audioService.InputLevel();await Task.Delay(30);RenderWindow(audioOptions,Path.Combine(folder,"audio-options-text.png"),1,W(audioOptions),H(audioOptions));audioOptions.Close();
            var directory=BuildAddFriendDialog();
            var lookup=(System.Windows.Controls.Button)directory.FindName("DirectorySearch");
            var input=(System.Windows.Controls.TextBox)directory.FindName("DirectoryUserId");
            var people=(ListBox)directory.FindName("DirectoryPeople");
            input.Text="new_velsavo_user";lookup.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Exactly one result is expected for the searched handle.
            await WaitUntil(()=>people.Items.Count==1);
            RenderWindow(directory,Path.Combine(folder,"online-directory.png"),1,W(directory),H(directory));
            var discovery=BuildDiscoveryDialog();
            var refresh=(System.Windows.Controls.Button)discovery.FindName("DirectoryRefresh");
            var onlinePeople=(ListBox)discovery.FindName("DirectoryPeople");
            refresh.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await WaitUntil(()=>onlinePeople.Items.Count>=1);
            onlinePeople.SelectedIndex=0;
            var addButton=(System.Windows.Controls.Button)discovery.FindName("DirectoryAdd");
            addButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // The Add button turning disabled marks the end of the add request; the status text
            // must then contain the localized word for "Now".
            await WaitUntil(()=>((System.Windows.Controls.Button)discovery.FindName("DirectoryAdd")).IsEnabled==false);
            if(!((System.Windows.Controls.TextBlock)discovery.FindName("DirectoryStatus")).Text.Contains(OnlineLabel("Now","đã")))throw new Exception("Online discovery did not add the chosen person");
            RenderWindow(discovery,Path.Combine(folder,"online-discovery.png"),1,W(discovery),H(discovery));
            var pending=BuildRequestsDialog();
            var incoming=(ListBox)pending.FindName("IncomingRequests");
            await WaitUntil(()=>incoming.Items.Count>=1);
            incoming.SelectedIndex=0;
            var approve=(System.Windows.Controls.Button)pending.FindName("DecisionApprove");
            approve.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Same pattern for the request center: wait for Approve to disable, then require
            // "accepted" in the status.
            await WaitUntil(()=>((System.Windows.Controls.Button)pending.FindName("DecisionApprove")).IsEnabled==false);
            if(!((System.Windows.Controls.TextBlock)pending.FindName("DecisionStatus")).Text.Contains(OnlineLabel("accepted","chấp nhận")))throw new Exception("Request center did not approve the chosen person");
            RenderWindow(pending,Path.Combine(folder,"online-requests.png"),1,W(pending),H(pending));
        }
        /// <summary>
        /// Scripted settings check: renders every category, saves changed choices, then checks that
        /// they reach the saved preferences, the applied theme, an open rooms window and a newly
        /// built settings dialog.
        /// </summary>
        public void QaSettings(string folder){
            window.Show();
            Window dialog=BuildSettingsDialog();dialog.Show();
            var categories=(ListBox)dialog.FindName("SettingsCategories");
            // The test requires exactly nine categories.
            if(categories.Items.Count!=9)throw new Exception("Settings categories missing");
            foreach(var category in categories.Items.Cast<string>()){
                categories.SelectedItem=category;
                // File names come from the category text: a category named "Voice / Video Calls"
                // becomes "settings-Voice-Video-Calls.png".
                RenderWindow(dialog,Path.Combine(folder,"settings-"+category.Replace(" / ","-").Replace(" ","-")+".png"),1,640,560);
            }
            categories.SelectedItem="Audio";
            RenderWindow(dialog,Path.Combine(folder,"settings-audio-minimum.png"),1,440,380);
            // The third argument is the render scale, so this is the Audio page at 200 percent,
            // and the render above it is at the 440 by 380 minimum.
            RenderWindow(dialog,Path.Combine(folder,"settings-audio-200.png"),2,640,560);
            ((CheckBox)dialog.FindName("SettingsRoomSound")).IsChecked=false;
            ((CheckBox)dialog.FindName("SettingsRoomShortcut")).IsChecked=true;
            ((ComboBox)dialog.FindName("SettingsTheme")).SelectedIndex=1;
            ((System.Windows.Controls.Button)dialog.FindName("SettingsSave")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var saved=preferencesStore.Load(new DevicePreferences());
            // Checks both the stored theme and the in-memory theme field, so a save that persisted
            // but was not applied still fails.
            if(saved.RoomWarningSound||!saved.RoomMicShortcut||saved.Theme!=1||theme!=1)throw new Exception("Settings save / theme apply failed");
            OpenRooms();
            // Opening the rooms after the save checks that the warning-sound and mic-shortcut
            // choices reached the live room.
            if(rooms.WarningSoundEnabled()||!rooms.MicShortcutEnabled())throw new Exception("Room didn't receive live settings");
            rooms.Window.Close();
            dialog=BuildSettingsDialog();
            // A newly built dialog must load the saved choices again instead of the defaults.
            if(((CheckBox)dialog.FindName("SettingsRoomSound")).IsChecked!=false||((CheckBox)dialog.FindName("SettingsRoomShortcut")).IsChecked!=true)throw new Exception("Settings reopen lost choices");
            ((ListBox)dialog.FindName("SettingsCategories")).SelectedItem="Audio";
            RenderWindow(dialog,Path.Combine(folder,"settings-audio-light.png"),1,640,560);
            dialog.Close();window.Close();
            // Written only after every check above has passed, since any failed check throws
            // before this line.
            File.WriteAllText(Path.Combine(folder,"settings-ui-checks.txt"),"PASS nine settings categories, compact/minimum and 200% renders, persistent save, live room warning/shortcut preferences, applied theme, reopening saved choices. Device chooser route uses Control Panel Sound for Windows default recording/playback devices. Target Windows 8.1/10/11; direct Windows 8.1/10 testing pending.\n");
        }
    }
}
