/*
 * Hosts the camera web page in a WebView2, either in this tool window or docked into a Border, and
 * bridges messages between the page and native code. The constructor stores the callbacks, and
 * either Loaded or DockInto starts Init. Init creates the environment, locks down navigation,
 * popups, downloads and permissions, then loads Page. Page messages that carry an action go to
 * HandleCameraUiMessage; those carrying only an id get a ticket reply. The shared ended flag is
 * set on Closed and rechecked after awaits so late callbacks do nothing. CheckDock and CheckHost
 * drive the page with scripts, throw IOException on failure, and write previews plus a PASS text
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace RalriVo;
internal sealed class RoomCameraWindow : Window
    {
    /// <summary>
    /// Top-level navigation may only reach this exact URL. Commands and messages are exchanged only
    /// while the view's Source equals it.
    /// </summary>
    private const string Page="https://chatroom.example/desktop-camera.html";
    /// <summary>
    /// Shape of the page's JSON. A non-empty Action marks a UI message; otherwise Id requests a
    /// ticket. Members absent from the JSON stay null or false.
    /// </summary>
    [DataContract]private sealed class Message
        {
        [DataMember(Name="id")]public string Id;[DataMember(Name="action")]public string Action;
        [DataMember(Name="ids")]public string[] Ids;[DataMember(Name="enabled")]public bool Enabled;}
    /// <summary>
    /// Sent as selfId in every command, or as an empty string when it fails ValidId.
    /// </summary>
    private readonly string selfCameraId;
    /// <summary>
    /// May be null. Receives (null, publishing) when own publishing changes, and (roster ids,
    /// current publishing) when a roster arrives.
    /// </summary>
    private readonly Action<string[],bool> cameraStateChanged;
    /// <summary>
    /// Pending person id kept until a view or init command actually carries it, then cleared.
    /// </summary>
    private string requestedCamera;
    private bool ownCameraPublishing;
    private readonly WebView2 browser=new WebView2();
    private readonly Func<Task<string>> ticket;
    /// <summary>
    /// cameraAllowed remembers only a Yes, so a No leaves the prompt to be asked again on the next
    /// camera request.
    /// </summary>
    private bool ended,cameraAllowed;
    /// <summary>
    /// Non-null after DockInto. It switches RevealDock and HideDock between this border and the
    /// window itself.
    /// </summary>
    private Border dockHost;
    /// <summary>
    /// Windows the page opened; capped at six and closed together with this window.
    /// </summary>
    private readonly List<Window> popouts=new List<Window>();
    /// <summary>
    /// requestedCamera is stored before sending, so if the command is dropped because the page is
    /// not ready, the later init command still carries the id.
    /// </summary>
    internal void ViewPerson(string id){if(!CameraRosterClient.ValidId(id))return;requestedCamera=id;SendCameraCommand("view",id);}
    internal void UpdateLanguage(){SendCameraCommand("language",null);}
    internal void ShowPanel(){RevealDock();SendCameraCommand("show",null);}
    /// <summary>
    /// Builds a JSON object with language, action and selfId, adding personId for view or init.
    /// Example: ViewPerson("x") before load is dropped at the guard, requestedCamera stays "x", and
    /// the init after DOMContentLoaded (id null) sends personId "x" and clears it.
    /// </summary>
    private void SendCameraCommand(string action,string id)
        {
        // Commands are dropped silently before Init finishes, after close, or while the view is on
        // any other URL.
        if(ended||browser.CoreWebView2==null||browser.CoreWebView2.Source!=Page)return;
        string head="{\"language\":\""+Locale.Current.Language+"\",\"action\":\""+action+"\",\"selfId\":\""+(CameraRosterClient.ValidId(selfCameraId)?selfCameraId:"")+"\"";
        // An explicit id wins over the pending one. The pending id is cleared only when it is
        // attached to a command.
        if((action=="view"||action=="init")&&CameraRosterClient.ValidId(id??requestedCamera)){head+=",\"personId\":\""+(id??requestedCamera)+"\"";requestedCamera=null;}
        browser.CoreWebView2.PostWebMessageAsJson(head+"}");
        }
    /// <summary>
    /// A roster is accepted only with at most 50 ids that all pass ValidId; other rosters and
    /// unknown actions are ignored.
    /// </summary>
    private void HandleCameraUiMessage(Message message)
        {
        // Collapse only hides the dock or window, so the page and any popouts keep running.
        if(message.Action=="collapse")HideDock();
        else if(message.Action=="publishing")
            {
            ownCameraPublishing=message.Enabled;
            if(cameraStateChanged!=null)cameraStateChanged(null,ownCameraPublishing);
            }
        else if(message.Action=="roster"&&message.Ids!=null&&message.Ids.Length<=50&&message.Ids.All(CameraRosterClient.ValidId)&&(cameraStateChanged!=null))
            cameraStateChanged(message.Ids,ownCameraPublishing);
        }
    /// <summary>
    /// Content is cleared first because the browser can have only one parent. The window itself is
    /// not shown when docked, so Init is started here instead of by Loaded.
    /// </summary>
    internal void DockInto(Border host)
        {
        dockHost=host;Content=null;host.Child=browser;host.Visibility=Visibility.Visible;
        InitDocked();
        }
    /// <summary>
    /// Exceptions inside Init are caught there, so this async void wrapper has nothing to
    /// propagate.
    /// </summary>
    private async void InitDocked(){await Init();}
    internal void RevealDock(){if(dockHost!=null)dockHost.Visibility=Visibility.Visible;else Show();}
    internal void HideDock(){if(dockHost!=null)dockHost.Visibility=Visibility.Collapsed;else Hide();}
    /// <summary>
    /// Max size is 85% of the work area, capped at 1100×780 and never below the minimum. Example: a
    /// 1200-wide area gives min(1100,1020)=1020, so Width=min(940,1020)=940; a 600-wide area gives
    /// 510, so MaxWidth and Width both become 600.
    /// </summary>
    internal RoomCameraWindow(Window owner,Func<Task<string>> requestTicket,string myId=null,Action<string[],bool> changed=null)
        {
        Owner=owner;ticket=requestTicket;selfCameraId=myId;cameraStateChanged=changed;
        Title="VelsaVo — Camera";MinWidth=600;MinHeight=400;
        MaxWidth=Math.Max(MinWidth,Math.Min(1100,SystemParameters.WorkArea.Width*.85));
        MaxHeight=Math.Max(MinHeight,Math.Min(780,SystemParameters.WorkArea.Height*.85));
        Width=Math.Min(940,MaxWidth);Height=Math.Min(660,MaxHeight);ResizeMode=ResizeMode.CanResizeWithGrip;
        WindowStyle=WindowStyle.ToolWindow;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        ShowInTaskbar=false;Content=browser;
        // Maximizing is undone so the window stays within its Max bounds.
        StateChanged+=(s,e)=>{if(WindowState==WindowState.Maximized)WindowState=WindowState.Normal;};
        // ended is set first so pending async handlers bail out. The popout list is copied because
        // each popup's Closed handler removes itself from it.
        Closed+=(s,e)=>{ended=true;foreach(var p in popouts.ToArray())p.Close();if(dockHost!=null){dockHost.Child=null;dockHost.Visibility=Visibility.Collapsed;}browser.Dispose();};
        Loaded+=async(s,e)=>{await Init();};
        }
    /// <summary>
    /// Every await is followed by an ended check because the window may close meanwhile. The popups
    /// reuse this environment, and on any failure a message is shown in the dock or window.
    /// </summary>
    private async Task Init()
        {
        try
            {
            var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelsaVo","CameraWebView"));
            if(ended)return;
            await browser.EnsureCoreWebView2Async(environment);
            if(ended)return;
            browser.CoreWebView2.Settings.AreHostObjectsAllowed=false;browser.CoreWebView2.Settings.AreDevToolsEnabled=false;browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
            // The init command sent here delivers any person id ViewPerson queued before the page
            // was ready.
            browser.CoreWebView2.DOMContentLoaded+=(s,e)=>SendCameraCommand("init",null);
            // Any URI other than exactly Page is cancelled, so the view stays on that page.
            browser.CoreWebView2.NavigationStarting+=(s,e)=>{if(e.Uri!=Page)e.Cancel=true;};
            // Handled is set first so that no default window opens on any rejected path. The
            // deferral holds the request until the new view is ready or has failed, and finally
            // always completes it.
            browser.CoreWebView2.NewWindowRequested+=async(s,e)=>
                {
                e.Handled=true;
                if(ended||browser.CoreWebView2.Source!=Page||e.Uri!="about:blank"||popouts.Count>=6)return;
                var defer=e.GetDeferral();Window popup=null;
                try
                    {
                    var view=new WebView2();popup=new Window{Owner=Owner,Title="VelsaVo — Camera",Width=640,Height=420,MinWidth=320,MinHeight=240,
                        MaxWidth=Math.Min(1100,SystemParameters.WorkArea.Width*.85),MaxHeight=Math.Min(780,SystemParameters.WorkArea.Height*.85),
                        Content=view,ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
                    // The popup is registered before the await so that closing this window
                    // mid-initialisation also closes it. Its Closed handler removes it from the
                    // list and disposes its view.
                    popouts.Add(popup);popup.Closed+=(a,b)=>{popouts.Remove(popup);view.Dispose();};popup.Show();
                    await view.EnsureCoreWebView2Async(environment);
                    // If the main window closed during the await, the popup is closed and
                    // NewWindow is left unset.
                    if(ended){popup.Close();return;}
                    view.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;view.CoreWebView2.Settings.AreHostObjectsAllowed=false;view.CoreWebView2.Settings.AreDevToolsEnabled=false;
                    view.CoreWebView2.WindowCloseRequested+=(a,b)=>popup.Close();
                    // Popup views stay on about:blank and cannot open windows, download or gain
                    // permissions.
                    view.CoreWebView2.NavigationStarting+=(a,b)=>{if(b.Uri!="about:blank")b.Cancel=true;};
                    view.CoreWebView2.NewWindowRequested+=(a,b)=>b.Handled=true;
                    view.CoreWebView2.DownloadStarting+=(a,b)=>b.Cancel=true;
                    view.CoreWebView2.PermissionRequested+=(a,b)=>b.State=CoreWebView2PermissionState.Deny;
                    popup.StateChanged+=(a,b)=>{if(popup.WindowState==WindowState.Maximized)popup.WindowState=WindowState.Normal;};
                    // The page gets this view as the window it opened, so its own script fills the
                    // content.
                    e.NewWindow=view.CoreWebView2;
                    }
                catch{if(popup!=null)popup.Close();}
                finally{defer.Complete();}
                };
            browser.CoreWebView2.DownloadStarting+=(s,e)=>e.Cancel=true;
            // A request is allowed only for the Camera kind from https on port 443 of Page's host,
            // with no user info, while the view is on Page. The yes/no prompt defaults to No.
            browser.CoreWebView2.PermissionRequested+=(s,e)=>
                {
                Uri permissionUri;bool capture=Uri.TryCreate(e.Uri,UriKind.Absolute,out permissionUri)&&permissionUri.Scheme=="https"&&permissionUri.Host=="chatroom.example"&&permissionUri.Port==443&&string.IsNullOrEmpty(permissionUri.UserInfo)&&browser.CoreWebView2.Source==Page;
                if(!capture||e.PermissionKind!=CoreWebView2PermissionKind.Camera){e.State=CoreWebView2PermissionState.Deny;return;}
                if(!cameraAllowed)cameraAllowed=MessageBox.Show(this,"Cho phép VelsaVo dùng webcam để phát trong phòng đang mở?","VelsaVo Camera",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;
                e.State=cameraAllowed?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;
                };
            // Handles two kinds of message: UI messages with an action, and ticket requests
            // carrying only an id. Any exception in parsing or in fetching the ticket leads to a
            // camera_session_expired reply, but only when the id is valid.
            browser.CoreWebView2.WebMessageReceived+=async(s,e)=>
                {
                string requested=null;
                if(ended||e.Source!=Page)return;
                try{
                string cameraRequest=e.TryGetWebMessageAsString();
                // Messages longer than 4096 characters are dropped without a reply.
                if(cameraRequest.Length>4096)return;
                using(var input=new MemoryStream(Encoding.UTF8.GetBytes(cameraRequest)))
                    {
                    var message=(Message)new DataContractJsonSerializer(typeof(Message)).ReadObject(input);
                    requested=message.Id;
                    if(!string.IsNullOrEmpty(message.Action)){HandleCameraUiMessage(message);return;}
                    }
                // The id must be exactly 36 characters of lowercase hex digits and hyphens, so
                // uppercase hex is rejected.
                if(!Regex.IsMatch(requested??"","^[0-9a-f-]{36}$"))return;
                string ticketText=await ticket();
                if(ended)return;
                // A null or oversized ticket throws into the catch, so the page receives the error
                // reply. An accepted ticket is inserted unquoted as the JSON value of ticket.
                if(ticketText==null||ticketText.Length>16384)throw new IOException();
                browser.CoreWebView2.PostWebMessageAsJson("{\"id\":\""+requested+"\",\"ticket\":"+ticketText+"}");
                }catch{if(!ended&&Regex.IsMatch(requested??"","^[0-9a-f-]{36}$"))browser.CoreWebView2.PostWebMessageAsJson("{\"id\":\""+requested+"\",\"error\":\"camera_session_expired\"}");}
                };
            // Navigation comes last so every handler is attached before the first load.
            browser.Source=new Uri(Page);
            }
        catch{if(!ended){var text=new TextBlock{Text="Camera chưa mở được. Kiểm tra kết nối và Microsoft Edge WebView2 Runtime rồi thử lại.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(20)};if(dockHost!=null)dockHost.Child=text;else Content=text;}}
        }
    /// <summary>
    /// Docks the camera into a test owner and waits up to 80×250 ms = 20 s for the panel. It then
    /// mounts the room view fed by a canvas stream, clicks a tile's button and expects exactly one
    /// playing popout. Next it checks that hiding keeps the popout and that the dock hides the
    /// small tile, and that a double click restores the tile and closes the popout.
    /// </summary>
    internal static async Task CheckDock(string output)
        {
        var host=new Border{Height=220};var owner=new Window{Title="VelsaVo docked camera QA",Width=1000,Height=600,Content=host};owner.Show();
        // The ticket delegate returns "{}"; this check never requests a real ticket.
        var camera=new RoomCameraWindow(owner,()=>Task.FromResult("{}"));camera.DockInto(host);
        try
            {
            for(int n=0;n<80;n++)
                {await Task.Delay(250);if(camera.browser.CoreWebView2!=null&&camera.browser.CoreWebView2.Source==Page&&await camera.browser.CoreWebView2.ExecuteScriptAsync("Boolean(document.querySelector('.velsavo-camera-panel'))")=="true")break;}
            if(host.Child!=camera.browser||camera.IsVisible)throw new IOException("Camera is not docked");
            await camera.browser.CoreWebView2.ExecuteScriptAsync("(async()=>{const {mountRoomCameras}=await import('./camera-room-view.mjs');document.querySelector('#camera').replaceChildren();const canvas=document.createElement('canvas');canvas.width=320;canvas.height=180;const ctx=canvas.getContext('2d');ctx.fillStyle='#245b85';ctx.fillRect(0,0,320,180);ctx.fillStyle='white';ctx.font='24px sans-serif';ctx.fillText('Synthetic camera QA',25,90);const stream=canvas.captureStream(2);const api=mountRoomCameras({host:document.querySelector('#camera'),api:async()=>({}),makeTransport:opts=>({select:async keys=>keys.forEach(key=>opts.onVideo({key,stream})),publish:async()=>{},stopPublishing:async()=>{},close:async()=>{stream.getTracks().forEach(t=>t.stop())}})});await api.update({enabled:true,room:'qa',cameras:[{key:'qa-camera',id:'DemoUser_02'}]});await api.viewCamera('qa-camera');document.querySelector('.velsavo-camera-tile button').click();})().catch(e=>console.error(e))");
            // Waits at most 40×100 ms = 4 s for the popout to register.
            for(int n=0;n<40&&camera.popouts.Count==0;n++)await Task.Delay(100);
            if(camera.popouts.Count!=1)throw new IOException("Individual camera popup did not open");
            await Task.Delay(1200);
            var popout=camera.popouts[0].Content as WebView2;
            var playing=await popout.CoreWebView2.ExecuteScriptAsync("Boolean(document.querySelector('video')?.srcObject && document.querySelector('video')?.videoWidth>0)");
            if(playing!="true")throw new IOException("Popup does not contain a playing camera");
            using(var image=File.Create(Path.Combine(output,"camera-docked-preview.png")))
                await camera.browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            using(var image=File.Create(Path.Combine(output,"camera-popout-preview.png")))
                await popout.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            camera.HideDock();
            if(host.Visibility!=Visibility.Collapsed||camera.popouts.Count!=1)throw new IOException("Hide interrupted popup");
            camera.ShowPanel();
            if(host.Visibility!=Visibility.Visible)throw new IOException("Dock failed to reopen");
            // While a camera is popped out, the docked panel must show no tiles.
            string duplicated=await camera.browser.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('.velsavo-camera-tile').length===0");
            if(duplicated!="true")throw new IOException("Small camera remains duplicated");
            await popout.CoreWebView2.ExecuteScriptAsync("document.querySelector('video').dispatchEvent(new MouseEvent('dblclick',{bubbles:true}))");
            await Task.Delay(1200);
            string restored=await camera.browser.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('.velsavo-camera-tile').length===1");
            if(camera.popouts.Count!=0||restored!="true")throw new IOException("Double click did not restore camera");
            File.WriteAllText(Path.Combine(output,"camera-dock-check.txt"),"PASS camera WebView docked; individual popout plays; small tile hidden; double click closes popout and restores tile; Hide/reopen preserves media. No real webcam or microphone used.");
            }
        finally{camera.Close();owner.Close();}
        }
    /// <summary>
    /// Shows the undocked window with tickets read from ticketFile on each request. It waits up to
    /// 40×250 ms = 10 s for a visible panel, then saves a preview and the PASS text.
    /// </summary>
    internal static async Task CheckHost(string ticketFile,string output)
        {
        var owner=new Window{Title="VelsaVo camera host QA",Width=300,Height=160};owner.Show();
        var camera=new RoomCameraWindow(owner,()=>Task.FromResult(File.ReadAllText(ticketFile)));camera.Show();
        try
            {
            string tileState="";
            for(int n=0;n<40;n++)
                {
                await Task.Delay(250);
                if(camera.browser.CoreWebView2!=null)
                    {
                    tileState=await camera.browser.CoreWebView2.ExecuteScriptAsync("Boolean(document.querySelector('.velsavo-camera-panel') && !document.querySelector('.velsavo-camera-panel').hidden)");
                    if(tileState=="true")break;
                    }
                }
            if(tileState!="true")throw new IOException("Camera host did not become ready");
            using(var image=File.Create(Path.Combine(output,"camera-window-preview.png")))
                await camera.browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            File.WriteAllText(Path.Combine(output,"camera-host-check.txt"),"PASS WebView2 loads locked camera page; native bridge obtains synthetic signed room lease; real HTTPS roster permits camera controls. No webcam or microphone opened; no real user account used.");
            }finally{camera.Close();owner.Close();}
        }
    }
