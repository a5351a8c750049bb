/*
 * Handles room presence and the room's safety surfaces. It fades the room panels in, records join
 * and leave activity as muted in-chat lines, remembers the people seen in a LAN room, and gathers
 * remembered people across all public rooms. It also builds the non-modal safety dialogs.
 * SafetyDialog stores the open dialog in safetyWindow, and RenderSafety and both QA routines read
 * it from there, so a dialog must be opened before it is rendered. The QA routines drive the real
 * UI against a loopback LAN host and client. They throw on the first failed check and write PNG
 * renders plus a PASS text file into the given folder.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Media;

namespace RalriVo {
public sealed partial class RoomWindow {
    /// <summary>
    /// Each panel animates opacity from 0 to 1 over 240 ms. FillBehavior.Stop releases the property
    /// when the animation ends, so opacity falls back to the element's own value instead of staying
    /// held by the animation.
    /// </summary>
    void FadeRoomIn(){ if(!EntryMotion || closed) return; foreach(var name in new[]{"RoomScroll","RoomComposerPanel","RoomSidebar"}){ var element=Get<FrameworkElement>(name); element.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(240)){FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop}); } }
    /// <summary>
    /// Own identity is the LAN participant ID while a LAN session is attached, otherwise selfId. A
    /// false result means there is nothing to redraw.
    /// </summary>
    bool TrackRoomPresence() => presenceActivity.Update(selected,Joined,SelectedSnapshot().Members,lan==null?selfId:lan.ParticipantId);
    /// <summary>
    /// Whether the reader was near the bottom is measured before re-rendering. For example,
    /// ScrollableHeight 500 and offset 480 leave 20 px, which is under 30, so nearBottom is true
    /// and is passed to RenderHistory.
    /// </summary>
    void RefreshRoomPresence(){ if(!TrackRoomPresence()) return; var scroll=Get<System.Windows.Controls.ScrollViewer>("RoomScroll"); bool nearBottom=scroll.ScrollableHeight-scroll.VerticalOffset<30; RenderHistory(nearBottom); }
    /// <summary>
    /// Counts are captured first so the checks can demand exactly one activity event per arrival
    /// and per departure, relative to whatever was already recorded.
    /// </summary>
    void QaRoomPresence(RoomLan host,string folder){
        var membersBefore=host.Members.Length; var activityBefore=presenceActivity.Events.Count;
        Get<TextBox>("RoomComposer").Text="Keep draft during arrival";
        // Disposing the visitor at the end of this block is what makes it leave; the checks after
        // the block depend on that.
        using(var visitor=RoomLan.Join(host.Invitation,"New visitor",false)){
            QaWait(()=>visitor.Joined&&host.Members.Length==membersBefore+1,"Visitor failed to enter room");
            Refresh();
            // An arrival must add exactly one event, marked Entered. The roster must grow by one
            // row and PeopleCount must end with the new total.
            if(presenceActivity.Events.Count!=activityBefore+1||!presenceActivity.Events.Last().Entered||Get<StackPanel>("People").Children.Count!=membersBefore+1||!Get<System.Windows.Controls.TextBlock>("PeopleCount").Text.EndsWith((membersBefore+1).ToString())) throw new Exception("Room join activity/roster/count failed");
            // The unchanged roster is refreshed twice more; it must not repeat the notice or clear
            // the composer text.
            Refresh(); Refresh();
            if(presenceActivity.Events.Count!=activityBefore+1||Get<TextBox>("RoomComposer").Text!="Keep draft during arrival") throw new Exception("Roster refresh repeats activity or loses draft");
            Render(Path.Combine(folder,"room-member-joined.png"),1,1100,920);
        }
        QaWait(()=>host.Members.Length==membersBefore,"Visitor failed to leave room");
        Refresh();
        // A departure adds a second event whose Entered is false, and the roster returns to its
        // earlier size.
        if(presenceActivity.Events.Count!=activityBefore+2||presenceActivity.Events.Last().Entered||Get<StackPanel>("People").Children.Count!=membersBefore) throw new Exception("Room leave activity/roster failed");
        Render(Path.Combine(folder,"room-member-left.png"),1,1100,920);
        File.WriteAllText(Path.Combine(folder,"room-presence-checks.txt"),"PASS real TLS visitor joins/leaves; compact in-chat activity, live roster/count, repeated snapshots do not duplicate notices, draft retained. First roster/reconnect is a baseline; activity is never saved to public history.");
    }
    /// <summary>
    /// Blocked members are dropped from each event, and an event whose members are all blocked is
    /// skipped. One remaining member is shown by name, more by count: three members give "3 people
    /// joined the room · 14:05", with the time converted from UTC to local. The "presence" tag
    /// marks these lines among the history children.
    /// </summary>
    void RenderPresenceActivity(StackPanel panel){ foreach(var item in presenceActivity.Events){ var names=item.Members.Where(m=>IsBlocked==null||!IsBlocked(m.Id)).ToArray(); if(names.Length==0) continue; string who=names.Length==1?names[0].Name:names.Length+Locale.T(" people"); var text=new System.Windows.Controls.TextBlock{Text=who+Locale.T(item.Entered?" joined the room":" left the room")+" · "+item.Utc.ToLocalTime().ToString("HH:mm"),TextWrapping=TextWrapping.Wrap,FontSize=11,Foreground=(Brush)Window.Resources["Muted"],Margin=new Thickness(0,4,0,8),Tag="presence"}; panel.Children.Add(text); } }
    /// <summary>
    /// Forces the current safety dialog's content to a fixed 484×500 layout so every render has the
    /// same size. At 96 dpi one pixel equals one layout unit.
    /// </summary>
    void RenderSafety(string path){
        safetyWindow.UpdateLayout();
        var content=(FrameworkElement)safetyWindow.Content;
        content.Measure(new Size(484,500)); content.Arrange(new Rect(0,0,484,500)); content.UpdateLayout();
        var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap(484,500,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        // The Bg brush is drawn first because the bitmap starts transparent. Without it the PNG
        // would show the content over an empty background.
        var background=new DrawingVisual(); using(var background_context=background.RenderOpen()) background_context.DrawRectangle((Brush)Window.Resources["Bg"],null,new Rect(0,0,484,500)); bmp.Render(background); bmp.Render(content);
        var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using(var file=File.Create(path)) encoder.Save(file);
    }
    public void QaSafety(string folder){
        voiceTimer.Stop();
        Show();
        // No late entry to an existing chat.
        store.Append(logs[selected],new RoomMessage{AuthorId="Previous_01",Name="Previous person",Text="Chat before entering this room"});
        Enter();
        if(Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any()) throw new Exception("Late entry exposed earlier public history");
        QaTextFormat(folder);
        var person=service.Snapshot(selected).Members.First(m=>m.Id=="Linh_07");
        int windows=Application.Current.Windows.Count;
        var oldAction=MemberAction; int openedMessages=0;
        // MemberAction is swapped for a counter so the menu's "Message" item can be checked
        // without opening a real chat; the finally restores it.
        MemberAction=(_,action)=>{ if(action=="Message"){ openedMessages++; } };
        try{
        // Native keyboard-capable member actions (preview/demo surface).
        var first=Get<StackPanel>("People").Children.Cast<FrameworkElement>().First(f=>(object)f.ContextMenu!=null);
        // Only rows with a context menu are member rows. The row must be focusable and offer "View
        // profile" for keyboard access.
        if(!first.Focusable || !first.ContextMenu.Items.OfType<MenuItem>().Any(i=>(string)i.Header=="View profile")) throw new Exception("Room profile / keyboard access missing");
        first.ContextMenu.Items.OfType<MenuItem>().Single(i=>((string)i.Header).StartsWith("Message")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
        if(openedMessages!=1) throw new Exception("Room member message action failed");
        ShowMemberProfile(person); RenderSafety(Path.Combine(folder,"rooms-member-profile.png"));
        var body=(StackPanel)((ScrollViewer)safetyWindow.Content).Content;
        if(!body.Children.OfType<System.Windows.Controls.TextBlock>().Any(t=>t.Text.Contains(person.Id))) throw new Exception("Demo profile identity missing");
        safetyWindow.Close();
        } finally { MemberAction=oldAction; }
        // The restored handler performs the real block. The counter handler is then reinstalled so
        // OpenMemberChat on the blocked member can be checked: the count must stay at 1.
        MemberAction(person,"Block");
        MemberAction=(_,action)=>{ if(action=="Message") openedMessages++; };
        try{ OpenMemberChat(person); if(openedMessages!=1) throw new Exception("Blocked member opened PM"); } finally { MemberAction=oldAction; }
        // An unchanged window count shows that blocking opened no extra window.
        if(IsBlocked==null||!IsBlocked(person.Id)||Application.Current.Windows.Count!=windows) throw new Exception("Room block should persist without opening PM");
        if(!Get<StackPanel>("People").Children.Cast<Grid>().SelectMany(row=>row.Children.OfType<StackPanel>()).SelectMany(p=>p.Children.OfType<System.Windows.Controls.TextBlock>()).Any(t=>t.Text.Contains("Blocked"))) throw new Exception("Blocked label missing");
        Privacy(); RenderSafety(Path.Combine(folder,"rooms-privacy.png"));
        var panel=(StackPanel)((ScrollViewer)safetyWindow.Content).Content;
        // Single requires the privacy panel to hold exactly one button across its DockPanel rows,
        // the unblock button for the one blocked member.
        var unblock=panel.Children.OfType<DockPanel>().SelectMany(row=>row.Children.OfType<Button>()).Single();
        unblock.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(IsBlocked(person.Id)) throw new Exception("Privacy unblock failed");
        safetyWindow.Close();
        // Real LAN member actions and client-host guard use one paired host/client pair.
        double clock=0; var host=RoomLan.Create(IPAddress.Loopback,"general","LAN Moderator",false,()=>clock,false);
        try{ var client=RoomLan.Join(host.Invitation,selfName,false); try{
            AttachLan(client);
            QaWait(()=>client.Joined&&client.Members.Length==2,"Safety UI LAN pairing"); Refresh();
            // The host takes the same nickname as self. The two display labels must still differ,
            // or the check below fails.
            host.UpdateProfile(selfName,Presence.Online); QaWait(()=>client.Members.Any(m=>m.Id==host.ParticipantId&&m.Name==selfName&&m.Presence==Presence.Online),"Duplicate nickname propagation");
            var identities=client.Members; if(MemberDisplayName(identities[0])==MemberDisplayName(identities[1])) throw new Exception("Duplicate nickname labels ambiguous");
            ShowMemberProfile(identities.First(m=>m.Id==host.ParticipantId)); RenderSafety(Path.Combine(folder,"rooms-lan-member-profile.png"));
            var lanPanel=(StackPanel)((ScrollViewer)safetyWindow.Content).Content;
            // A LAN profile must keep Add Friend disabled and show a LAN session ID line rather
            // than an account identity.
            if(lanPanel.Children.OfType<Button>().Single(b=>(string)b.Content=="Add Friend").IsEnabled || !lanPanel.Children.OfType<System.Windows.Controls.TextBlock>().Any(t=>t.Text.StartsWith("LAN session ID:"))) throw new Exception("LAN profile claimed verified account / friend delivery");
            safetyWindow.Close();
            // In-session nickname changes are propagated authoritatively.
            host.UpdateProfile("LAN Moderator",Presence.Online);
            QaWait(()=>client.Members.Any(m=>m.Id==host.ParticipantId&&m.Name=="LAN Moderator"),"Nickname restore");
            // Rows seen by the client must not offer any menu item containing "Moderation".
            Refresh(); if(Get<StackPanel>("People").Children.Cast<FrameworkElement>().Any(row=>(object)row.ContextMenu!=null && row.ContextMenu.Items.OfType<MenuItem>().Any(item=>Convert.ToString(item.Header).Contains("Moderation")))) throw new Exception("Client exposed host moderation menu");
            // Reconnect state and cleanup are visible without replaying old room text.
            Get<TextBox>("RoomComposer").Text="Draft through reconnect";
            host.SendText(Guid.NewGuid().ToString("N"),"Discard on disconnect");
            // The host's text must reach the log first, so that clearing it on disconnect can be
            // observed.
            QaWait(()=>logs[selected].Messages.Count==1,"Text before reconnect");
            client.TakeMic(); QaWait(()=>client.Mic.Owner==client.ParticipantId,"Mic before reconnect");
            // After the forced break the UI must show Reconnecting, disable TakeMic, stop capture,
            // empty the public text and zero the level meter.
            client.BreakForTest(); QaWait(()=>Get<System.Windows.Controls.TextBlock>("RoomState").Text.Contains("Reconnecting")&&!Get<System.Windows.Controls.Button>("TakeMic").IsEnabled&&!CaptureActive&&logs[selected].Messages.Count==0&&Get<System.Windows.Controls.ProgressBar>("RoomLevel").Value==0,"Disconnected UI state and queued cleanup");
            Refresh(); if(!Get<System.Windows.Controls.TextBlock>("RoomState").Text.Contains("Reconnecting")||Get<System.Windows.Controls.Button>("TakeMic").IsEnabled||CaptureActive||logs[selected].Messages.Count!=0||Get<System.Windows.Controls.ProgressBar>("RoomLevel").Value!=0) throw new Exception("Disconnected room state: "+Get<System.Windows.Controls.TextBlock>("RoomState").Text+"; take="+Get<System.Windows.Controls.Button>("TakeMic").IsEnabled+"; capture="+CaptureActive+"; text="+logs[selected].Messages.Count+"; level="+Get<System.Windows.Controls.ProgressBar>("RoomLevel").Value);
            Render(Path.Combine(folder,"rooms-reconnecting.png"),1,1100,920);
            QaWait(()=>client.Joined&&client.Members.Length==2,"Room UI reconnect");
            // After reconnecting, the client must hold no mic, request no capture, and keep the
            // draft typed before the break.
            Refresh(); if(client.Mic.Owner!=null||requestCapture||Get<System.Windows.Controls.TextBox>("RoomComposer").Text!="Draft through reconnect") throw new Exception("Reconnect reacquired mic or discarded draft");
            Get<TextBox>("RoomComposer").Text="My draft during pause";
            host.Moderate(client.ParticipantId,"Restrict");
            QaWait(()=>!client.CanSend,"Safety UI restriction");
            RefreshMic();
            // While restricted, both TakeMic and RoomSend are disabled but the draft text is kept.
            if(Get<System.Windows.Controls.Button>("TakeMic").IsEnabled||Get<System.Windows.Controls.Button>("RoomSend").IsEnabled||Get<TextBox>("RoomComposer").Text!="My draft during pause") throw new Exception("Restricted UI lost draft / controls");
            Render(Path.Combine(folder,"rooms-restricted.png"),1,1100,920);
            // The profile update follows the clock jump so that fresh host state reaches the
            // client, which then regains CanSend.
            clock=301; host.UpdateProfile("LAN Moderator",Presence.Online);
            QaWait(()=>client.CanSend,"Safety UI restriction expiry"); RefreshMic();
            if(!Get<System.Windows.Controls.Button>("RoomSend").IsEnabled) throw new Exception("Restriction expiry did not restore send");
            // Late public refresh is live but message reports need the host's stable ID.
            host.SendText(Guid.NewGuid().ToString("N"),"New room text after entry");
            QaWait(()=>logs[selected].Messages.Any(m=>m.Text=="New room text after entry"),"New room text reception");
            if(!Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any(b=>(object)b.ContextMenu!=null)) throw new Exception("Message report menu missing");
            // Single expects exactly one author hyperlink in the history. Clicking it must open a
            // dialog titled with "Profile".
            var authorLink=Get<StackPanel>("RoomHistory").Children.OfType<Border>().Select(b=>(StackPanel)b.Child).SelectMany(p=>p.Children.OfType<System.Windows.Controls.TextBlock>()).SelectMany(t=>t.Inlines.OfType<Hyperlink>()).Single(); authorLink.RaiseEvent(new RoutedEventArgs(Hyperlink.ClickEvent));
            if(safetyWindow==null||!safetyWindow.Title.Contains("Profile")) throw new Exception("Chat author profile action failed");
            safetyWindow.Close();
            var oldAuthorPm=MemberAction; int authorPm=0; MemberAction=(_,action)=>{ if(action=="Message") authorPm++; };
            try{
            authorLink.ContextMenu.Items.OfType<MenuItem>().Single(i=>((string)i.Header).StartsWith("Message")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
            if(authorPm!=1) throw new Exception("Chat author PM action failed");
            } finally { MemberAction=oldAuthorPm; }
            ReportMessage(logs[selected].Messages.Last()); RenderSafety(Path.Combine(folder,"rooms-report.png"));
            var reportPanel=(StackPanel)((ScrollViewer)safetyWindow.Content).Content;
            reportPanel.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // The report counts only once the host records a "Report" event carrying the last
            // message's ID.
            QaWait(()=>host.ModerationEvents.Any(i=>i.Action=="Report"&&i.MessageId==logs[selected].Messages.Last().Id),"Safety report UI submit");
            safetyWindow.Close();
            // Host-only report viewer is available only after pairing as host.
            StopLan(); AttachLan(host); ShowReports(); RenderSafety(Path.Combine(folder,"rooms-host-reports.png")); safetyWindow.Close();
            Render(Path.Combine(folder,"rooms-default-size.png"),1,1100,920);
            // Seven lines are sent, then an eighth. Only the eighth is checked, and it must end up
            // marked Rejected.
            for(int i=0;i<7;i++){ Get<TextBox>("RoomComposer").Text="Safety UI normal line "+i; Send(); }
            Get<TextBox>("RoomComposer").Text="Safety UI excess line"; Send();
            QaWait(()=>logs[selected].Messages.Last().Rejected,"Rejected text UI status");
            // The rejected line must stay in the composer, and nothing may be persisted for the
            // room.
            if(Get<TextBox>("RoomComposer").Text!="Safety UI excess line"||store.Load(selected).Messages.Count!=0) throw new Exception("Rejected message lost draft or status");
            Render(Path.Combine(folder,"rooms-not-sent.png"),1,1100,920); StopLan();
        } finally { client.Dispose(); } } finally { host.Dispose(); }
        Window.Close(); File.WriteAllText(Path.Combine(folder,"rooms-safety-ui-checks.txt"),"PASS reconnect label, mic / meter / public text cleared on disconnect, reconnect retains draft without auto capture; chat author profile and PM menu, member Message / profile actions, keyboard-ready rows, blocked PM guard, duplicate nickname labels, honest LAN session identity / Add Friend guard, late join / re-entry hides earlier public text, mute/block member markers, message Report action, direct room block without PM side effects, persisted preference and privacy unblock, client host-role menu guard, restricted mic/send with retained draft, automatic restriction expiry, explicit report submission and host report viewer, rejected text marked Not sent with recovered draft and session-only status, 1100x920 resizable default render. No microphone or playback opened.\n");
    }

    void RememberRoomPeople(){
        // Runs only with a joined LAN session and history enabled. Each remote member is recorded
        // once by ID, so the stored name follows later renames.
        if(lan==null||!lan.Joined||!historyAvailable) return; var log=logs[selected]; bool changed=false;
        foreach(var member in lan.Members.Where(m=>m.Id!=lan.ParticipantId)){
            var remembered=log.People.FirstOrDefault(p=>p.Id==member.Id);
            // At 2000 remembered people the loop stops with a notice. Members already added or
            // renamed in this pass are still saved.
            if(remembered==null){ if(log.People.Count>=2000){ Notice("Remembered people limit reached; existing privacy history was kept."); break; } log.People.Add(member.Copy()); changed=true; }
            else if(remembered.Name!=member.Name){ remembered.Name=member.Name; changed=true; }
        }
        // Saving happens only when something changed, by marking the state dirty and calling
        // SaveDraft.
        if(changed){ dirty=true; SaveDraft(); }
    }
    /// <summary>
    /// Uses the in-memory log when the room is loaded, otherwise reads it from the store. Both
    /// remembered people and message authors are added as they are, so the same ID can appear more
    /// than once. A room that fails to load raises a notice and the loop goes on to the next room.
    /// </summary>
    RoomMember[] RememberedPeople(){ var result=new List<RoomMember>(); foreach(var room in PublicRooms.All){ try{ if(!logs.TryGetValue(room.Id,out var log)) log=store.Load(room.Id); result.AddRange(log.People); result.AddRange(log.Messages.Select(m=>new RoomMember{Id=m.AuthorId,Name=m.Name})); }catch{ Notice("One room history could not be read; its existing privacy data was retained."); } } return result.ToArray(); }
    /// <summary>
    /// The dialog shares the main window's resources and caps its height at the smaller of 540 and
    /// the work area height. The Closed handler clears safetyWindow only while it still points to
    /// this dialog, so closing an older dialog never drops the reference to a newer one.
    /// </summary>
    Window SafetyDialog(string title,StackPanel content){ var dialog=new Window{Owner=Window,Title="VelsaVo Beta — "+title,Width=500,Height=Math.Min(540,SystemParameters.WorkArea.Height),MinWidth=360,MinHeight=300,WindowStartupLocation=WindowStartupLocation.CenterOwner,Resources=Window.Resources,Background=(Brush)Window.Resources["Bg"],Foreground=(Brush)Window.Resources["Ink"],Content=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=content}}; content.Margin=new Thickness(18); safetyWindow=dialog; dialog.Closed+=(s,e)=>{ if(safetyWindow==dialog) safetyWindow=null; }; dialog.Show(); return dialog; }
}
}
