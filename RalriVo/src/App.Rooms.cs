/*
 * Drives the room screen from shared window state: the selected room id, the optional LAN session,
 * the Joined and entering flags, per-room message logs and the room service. Refresh rebuilds the
 * header, buttons and member list from the selected room's snapshot, while RenderHistory rebuilds
 * the message list and merges presence rows into it by time. Qa clicks through a whole join, send,
 * leave and switch sequence, throws on the first check that fails, saves PNG renders and writes a
 * pass file last. Render draws the window content off screen at a chosen scale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrawBrushes = System.Drawing.Brushes;
using DrawColor = System.Drawing.Color;
using DrawPen = System.Drawing.Pen;
using NetTcpClient = System.Net.Sockets.TcpClient;
using NetTcpListener = System.Net.Sockets.TcpListener;
namespace RalriVo
{
    public sealed partial class RoomWindow
    {
        /// <summary>
        /// Joined alone switches the composer, history, sidebar, the 225-wide member column and the
        /// right margin on or off, so a preview shows only the entry panel.
        /// </summary>
        void Refresh() {
            ApplyRoomSkin();
            RefreshList();
            Get<Border>("RoomComposerPanel").Visibility=Joined?Visibility.Visible:Visibility.Collapsed;
            Get<ScrollViewer>("RoomScroll").Visibility=Joined?Visibility.Visible:Visibility.Collapsed;
            Get<Grid>("RoomSidebar").Visibility=Joined?Visibility.Visible:Visibility.Collapsed;
            Get<ColumnDefinition>("MemberColumn").Width=new GridLength(Joined?225:0);
            Get<Border>("RoomConversationPanel").Margin=new Thickness(0,0,Joined?14:0,0);
            var snap=SelectedSnapshot();
            Get<TextBlock>("EntryPreviewName").Text=PublicRooms.Find(selected).Name;
            Get<TextBlock>("RoomTitle").Text=snap.Room.Name;
            // Builds the count out of a cap of 50 plus a state phrase; LAN and local-demo wording
            // differ, and the LAN branch checks a terminal reason before the reconnecting state.
            Get<TextBlock>("RoomState").Text=snap.Members.Length+Locale.T(" / 50 people · ")+(lan != null
                ? (Joined ? Locale.T("Joined · LAN test")
                    : lan.TerminalReason != null ? Locale.T("Removed · mic off")
                    : roomEverConnected ? Locale.T("Reconnecting · microphone off")
                    : Locale.T("Connecting · LAN test"))
                : (Joined ? Locale.T("Joined · local demo") : Locale.T("Room preview · local demo")));
            // For a LAN session that is not joined, this replaces the text set just above,
            // checking in order: removal, exhausted reconnects, a past connection, then first
            // connect.
            if(lan != null && !Joined)Get<TextBlock>("RoomState").Text=
                lan.TerminalReason != null ? Locale.T("Removed · microphone off")
                : lan.ReconnectExhausted ? Locale.T("Disconnected · join again")
                : roomEverConnected ? Locale.T("Reconnecting · microphone off")
                : Locale.T("Connecting · microphone off");
            Get<TextBlock>("Description").Text=snap.Room.Description;
            Get<Border>("Guidance").Visibility=Joined || lan != null ? Visibility.Collapsed:Visibility.Visible;
            Get<CheckBox>("AdultConfirmation").Visibility=snap.Room.AdultsOnly?Visibility.Visible:Visibility.Collapsed;
            // When the user is in some room but not joined to the selected one, the hint names the
            // room that entering would leave.
            Get<TextBlock>("SwitchHint").Text=service.CurrentRoomId!=null && !Joined ? "Entering will leave "+PublicRooms.Find(service.CurrentRoomId).Name+"." : "Use LAN room above to connect voice with invited PCs.";
            Get<Button>("LeaveRoom").Visibility=Joined?Visibility.Visible:Visibility.Collapsed;
            Get<Button>("EnterRoom").Visibility=lan == null ? Visibility.Visible : Visibility.Collapsed;
            // Entry needs no entry in progress, available history and fewer than 50 members; for
            // example, 49 members enables the button and 50 disables it and shows "Room full".
            Get<Button>("EnterRoom").IsEnabled=!entering && historyAvailable && snap.Members.Length<50;
            Get<Button>("EnterRoom").Content=snap.Members.Length>=50?"Room full":"Enter room";
            Get<TextBox>("RoomComposer").IsEnabled=Get<Button>("RoomSend").IsEnabled=Get<Button>("RoomEmoji").IsEnabled=Joined&&historyAvailable;
            // Under Vietnamese, two fixed English activity suffixes are swapped by string
            // replacement; other activity text is shown as stored.
            Get<TextBlock>("RoomActivity").Text=Joined?string.Join(" · ",snap.Activity.Select(a=>Locale.Current.Language=="vi"?a.Replace(" joined · local demo", " đã vào phòng · thử cục bộ").Replace(" left · local demo", " đã rời phòng · thử cục bộ"):a)):"";
            // The speaker is the member whose Id matches SpeakerId; with no match, or when not
            // joined, it is null and the panel reads as an open mic.
            var speaker=Joined?snap.Members.FirstOrDefault(m=>m.Id==snap.SpeakerId):null;
            Get<Image>("SpeakerAvatar").Visibility=speaker==null?Visibility.Collapsed:Visibility.Visible;
            Get<TextBlock>("SpeakerName").Text=speaker==null?Locale.T("Mic available"):speaker.Name;
            Get<TextBlock>("SpeakerState").Text=Locale.T(speaker==null?"Listening · microphone off":"Speaker preview · no audio");
            // While a LAN session exists but is not joined, the count area shows the connection
            // label instead of a number.
            Get<TextBlock>("PeopleCount").Text=Locale.T("People in Room · ")+(lan != null && !Joined ? ConnectionLabel : snap.Members.Length.ToString());
            var people=Get<StackPanel>("People");people.Children.Clear();
            // Members are listed only when joined, Available first and then by name, so an
            // Available "Zoe" sorts above an Away "Ann".
            foreach(var member in (Joined ? snap.Members : new RoomMember[0]).OrderBy(m=>m.Presence==Presence.Available?0:1).ThenBy(m=>m.Name)){
                var row=new Grid{Tag=member,Margin=new Thickness(0,0,0,12)};
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(new Image{Source=(ImageSource)Window.Resources["Avatar"],Width=28,Height=28,Margin=new Thickness(0,0,8,0)});
                var text=new StackPanel();
                // Marks the current user by comparing with selfId in local mode and with the LAN
                // participant id when a session exists.
                text.Children.Add(new TextBlock{Text=MemberDisplayName(member)+ModeratorLabel(member.Id)+MemberPrivacyLabel(member.Id)+(member.Id==(lan == null ? selfId : lan.ParticipantId) ? Locale.T(" (You)") : ""),TextTrimming=TextTrimming.CharacterEllipsis,FontSize=12,ToolTip=member.Name+" · "+(lan == null ? "VelsaVo ID: " : "LAN session: ")+member.Id});
                // Invisible members are shown as Offline, so hidden presence is not revealed.
                text.Children.Add(new TextBlock{Text=Locale.T((member.Presence==Presence.Invisible?Presence.Offline:member.Presence).ToString()),FontSize=10,Foreground=(Brush)Window.Resources["Muted"]});
                Grid.SetColumn(text,1);row.Children.Add(text);AddMemberMenu(row,member);people.Children.Add(row);
            }
            // These follow-up refreshes run only after the People rows have been rebuilt.
            FilterPeople();RefreshTyping();RefreshMic();RefreshRoomPresence();
        }
        /// <summary>
        /// With bottom true the view jumps to the newest entry; otherwise the earlier scroll offset
        /// is restored after rebuilding.
        /// </summary>
        void RenderHistory(bool bottom){
            // With no history the panel stays empty and nothing else runs, not even the
            // placeholder text.
            var history=Get<StackPanel>("RoomHistory");history.Children.Clear();if(!historyAvailable)return;TrackRoomPresence();
            var offset=Get<ScrollViewer>("RoomScroll").VerticalOffset;
            // Presence rows are built in a temporary panel and then detached so they can be
            // re-parented into the history. The merge relies on times[i] being the timestamp of
            // presenceRows[i]. An event counts when any of its members is unblocked.
            var activityHost=new StackPanel();RenderPresenceActivity(activityHost);var presenceRows=activityHost.Children.Cast<TextBlock>().ToArray();activityHost.Children.Clear();var next=0;var times=presenceActivity.Events.Where(a=>a.Members.Any(m=>IsBlocked==null||!IsBlocked(m.Id))).Select(a=>a.Utc).ToArray();
            // Each message first flushes every pending presence row at or before its time. For
            // example, with rows at 10:00 and 10:05 and a message at 10:03, the order is the 10:00
            // row, the message, then the 10:05 row, which the loop after this one appends.
            // Messages from blocked authors are skipped, and only ids in visibleRoomMessages
            // appear.
            foreach (var message in logs[selected].Messages.Where(m=>Joined && visibleRoomMessages.Contains(m.Id))){if(IsBlocked!=null&&IsBlocked(message.AuthorId))continue;
                while(next<presenceRows.Length && times[next]<=message.Utc)history.Children.Add(presenceRows[next++]);
                var text=new TextBlock{TextWrapping=TextWrapping.Wrap};
                var author=new Hyperlink(new Run(message.Name+": ")){FontWeight=FontWeights.SemiBold,TextDecorations=null};
                // A resource reference rather than a fixed brush lets the author colour follow
                // theme changes.
                author.SetResourceReference(Hyperlink.ForegroundProperty,OwnMessage(message)?"AccentPurple":"AccentBlue");
                AddAuthorActions(author,message);text.Inlines.Add(author);var bodyRun=new Run(message.Text);ApplyTextFormat(bodyRun,message.Format);text.Inlines.Add(bodyRun);
                var content=new StackPanel();content.Children.Add(text);
                var meta=new DockPanel{Margin=new Thickness(0,4,0,0)};
                // Times are shown in local time as HH:mm, and rejected messages get a "Not sent"
                // suffix.
                meta.Children.Add(new TextBlock{Text=message.Utc.ToLocalTime().ToString("HH:mm")+(message.Rejected?" · Not sent":""),FontSize=10,Foreground=(Brush)Window.Resources["Muted"],VerticalAlignment=VerticalAlignment.Center});
                content.Children.Add(meta);
                var bubble=new Border{Child=content,Background=(Brush)Window.Resources["Field"],CornerRadius=new CornerRadius(8),Padding=new Thickness(10,8,10,8),Margin=new Thickness(0,0,0,8)};
                // A message that mentions the user's own name, and is not their own, gets a
                // 2-pixel purple border.
                if(RoomMentions.Contains(message.Text,selfName)&&!OwnMessage(message)){bubble.BorderBrush=(Brush)Window.Resources["AccentPurple"];bubble.BorderThickness=new Thickness(2);}
                AddMessageReport(bubble,meta,message);
                history.Children.Add(bubble);
            }
            while(next<presenceRows.Length)history.Children.Add(presenceRows[next++]);
            // The placeholder appears only when neither messages nor presence rows were added.
            if(history.Children.Count==0)history.Children.Add(new TextBlock{Text=Locale.T(lan == null ? "Start the conversation · local room demo" : "Start the conversation · LAN room"),Foreground=(Brush)Window.Resources["Muted"],TextWrapping=TextWrapping.Wrap});
            // Layout is forced first so the scroll extent includes the new children before
            // scrolling to the end or the saved offset.
            Get<ScrollViewer>("RoomScroll").UpdateLayout();
            if(bottom)Get<ScrollViewer>("RoomScroll").ScrollToEnd();else Get<ScrollViewer>("RoomScroll").ScrollToVerticalOffset(offset);
        }
        /// <summary>
        /// Builds a fresh menu each time. Capacity items work only before joining and the speaker
        /// item only after; clearing the preview is always enabled.
        /// </summary>
        void DemoMenu(){var menu=new ContextMenu();
            // Only the service's count changes, as the notice to the user states.
            var full=new MenuItem{Header="Demo: make preview room full (50)" };full.IsEnabled=!Joined;full.Click+=(s,e)=>{service.SetDemoCount(selected,50);Notice("Simulated capacity: 50 members. No real users were added.");};menu.Items.Add(full);
            var reset=new MenuItem{Header="Demo: reset preview room to 3 members",IsEnabled=!Joined};reset.Click+=(s,e)=>service.SetDemoCount(selected,3);menu.Items.Add(reset);
            // Previews the first member of the current snapshot as the speaker.
            var speak=new MenuItem{Header="Demo: preview one speaker",IsEnabled=Joined};speak.Click+=(s,e)=>service.SpeakerPreview(selected,SelectedSnapshot().Members.First().Id);menu.Items.Add(speak);
            var clear=new MenuItem{Header="Demo: clear speaker preview"};clear.Click+=(s,e)=>service.SpeakerPreview(selected,null);menu.Items.Add(clear);
            menu.PlacementTarget=Get<Button>("DemoMenu");menu.IsOpen=true;
        }
        public void Show(){Window.Show();}
        /// <summary>
        /// A minimized window is restored first, because activating it alone would leave it
        /// minimized.
        /// </summary>
        public void Activate(){if(Window.WindowState==WindowState.Minimized)Window.WindowState=WindowState.Normal;Window.Activate();}
        /// <summary>
        /// The new profile goes to the local service and, when present, to the LAN session, so both
        /// member lists stay in step.
        /// </summary>
        public void UpdateProfile(string name,Presence presence){selfName=name;service.UpdateSelf(name,presence);if(lan!=null)lan.UpdateProfile(name,presence);}
        /// <summary>
        /// Skin and composer format are applied before Refresh, and history is rebuilt at the
        /// current scroll offset rather than jumping to the bottom.
        /// </summary>
        public void RefreshAppearance(){ApplyRoomSkin();ApplyComposerFormat();Refresh();RenderHistory(false);}
        /// <summary>
        /// Each step depends on state left by the one before, so the order matters; any failed
        /// check throws an Exception with a description and stops the run before the pass file is
        /// written.
        /// </summary>
        public void Qa(string folder,Action lightTheme,Action darkTheme){
            // The starting state must show 10 rooms, with the mic and send buttons disabled before
            // entry.
            Show();if(Get<ListBox>("RoomList").Items.Count!=10 || Get<Button>("TakeMic").IsEnabled || Get<Button>("RoomSend").IsEnabled)throw new Exception("Room initial layout/listening guard failed");
            Render(Path.Combine(folder,"rooms-guidance.png"),1,1100,920);
            Render(Path.Combine(folder,"rooms-guidance-minimum.png"),1,940,620);
            var entryWatch=Stopwatch.StartNew();
            Get<Button>("EnterRoom").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // With entry motion on, the overlay must be visible and not yet joined, which proves
            // the transition runs before membership changes.
            if(EntryMotion){
                if(Joined || Get<Border>("RoomEntryOverlay").Visibility!=Visibility.Visible)throw new Exception("Room transition not visible before entry");
                Render(Path.Combine(folder,"rooms-entering.png"),1,1100,920);
                RequestEnter();
            }
            QaWait(()=> Joined && !entering,"Room entrance did not finish");
            QaWait(()=> Get<FrameworkElement>("RoomScroll").Opacity>.99,"Room fade did not finish");
            // With motion on, an entry shorter than 3.8 seconds counts as a failure.
            if(EntryMotion && entryWatch.Elapsed.TotalSeconds<3.8)throw new Exception("Room entrance finished before the requested four seconds");
            if(!Joined || Get<Border>("Guidance").Visibility!=Visibility.Collapsed)throw new Exception("Room join UI failed");
            Get<TextBox>("RoomComposer").Text="Hello everyone! This room message is saved locally.";
            Send();
            if(logs[selected].Messages.Count!=1 || Get<TextBox>("RoomComposer").Text!="")throw new Exception("Room message send failed");
            Get<TextBox>("RoomComposer").Text="Room draft kept";
            // Checks that the draft survives a save followed by a reload from the store.
            if(!SaveDraft() || store.Load(selected).Draft!="Room draft kept")throw new Exception("Room draft persistence failed");
            service.SpeakerPreview(selected,SelectedSnapshot().Members[0].Id);
            if(Get<TextBlock>("SpeakerState").Text!="Speaker preview · no audio")throw new Exception("Single speaker treatment failed");
            Render(Path.Combine(folder,"rooms-joined.png"),1,1160,740);Render(Path.Combine(folder,"rooms-minimum.png"),1,940,620);Render(Path.Combine(folder,"rooms-high-dpi.png"),2,1160,740);
            lightTheme();Render(Path.Combine(folder,"rooms-light.png"),1,1160,740);Render(Path.Combine(folder,"rooms-light-minimum.png"),1,940,620);darkTheme();
            Get<Button>("LeaveRoom").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // After leaving, no message may remain in any in-memory log or in the stored room.
            if(Joined || logs.Values.Any(l=>l.Messages.Count>0) || store.Load(selected).Messages.Count>0) throw new Exception("Leaving retained public text");
            Enter();
            if(Get<StackPanel>("RoomHistory").Children.OfType<Border>().Any())throw new Exception("Re-entry exposed left-room text");
            // The "gaming" room is forced full, so the Enter call must fail and the earlier
            // membership must stay in place.
            var joinedRoom=selected;service.SetDemoCount("gaming",50);selected="gaming";SelectRoom();
            if(Get<Button>("LeaveRoom").Visibility!=Visibility.Collapsed)throw new Exception("Preview displayed Leave for another room");
            if(Get<Button>("EnterRoom").IsEnabled)throw new Exception("Full room entry enabled");Enter();if(service.CurrentRoomId!=joinedRoom)throw new Exception("Failed room switch lost membership");
            Render(Path.Combine(folder,"rooms-full.png"),1,1160,740);
            // Entering the 18+ room without the confirmation box must fail, keep the old room and
            // show a notice containing "18".
            selected="unfiltered";SelectRoom();Enter();if(service.CurrentRoomId!=joinedRoom || !Get<TextBlock>("RoomNotice").Text.Contains("18"))throw new Exception("18+ confirmation failed");
            Get<CheckBox>("AdultConfirmation").IsChecked=true;Enter();
            // After confirming, the switch must succeed and the old room must no longer list the
            // user.
            if(service.CurrentRoomId!="unfiltered" || service.Snapshot(joinedRoom).Members.Any(m=>m.Id==selfId))throw new Exception("Room switch cleanup failed");
            UpdateProfile("Review Room User",Presence.Away);
            if(service.Snapshot("unfiltered").Members.Single(m=>m.Id==selfId).Presence!=Presence.Away)throw new Exception("Room presence synchronization failed");
            // Closing the window must leave the service with no current room.
            service.Leave();if(Get<Button>("RoomSend").IsEnabled)throw new Exception("Leave composer guard failed");Window.Close();if(service.CurrentRoomId!=null)throw new Exception("Room close cleanup failed");
            File.WriteAllText(Path.Combine(folder,"rooms-ui-checks.txt"),"PASS ten locked rooms, pre-entry guidance, joined text/retained draft, listening with public audio disabled, single-speaker preview, full-room guard preserves old membership, 18+ confirmation, room switching/leave, profile/presence synchronization and close cleanup. Default/minimum/high-DPI renders. All room members/text are local demo; no public microphone opened.\n");
        }
        /// <summary>
        /// The content is detached from the window before being hosted, because a WPF element can
        /// have only one logical parent; the host height is the requested height minus 40.
        /// </summary>
        void Render(string path,double scale,double width,double height){ApplyRoomSkin();var content=(FrameworkElement)Window.Content;Window.Content=null;var host=new Border{Resources=Window.Resources,Child=content,Background=Window.Background,Width=width,Height=height-40};
            TextElement.SetForeground(host,(Brush)Window.Resources["Ink"]);TextElement.SetFontFamily(host,Window.FontFamily);TextElement.SetFontSize(host,Window.FontSize);
            // Pixel size and DPI both scale, so scale 2 at 1160x740 gives a 2320x1400 bitmap at
            // 192 DPI.
            host.Measure(new Size(width,height-40));host.Arrange(new Rect(0,0,width,height-40));host.UpdateLayout();var bitmap=new RenderTargetBitmap((int)(width*scale),(int)((height-40)*scale),96*scale,96*scale,PixelFormats.Pbgra32);bitmap.Render(host);
            // After saving, the content leaves the host and goes back into the window so the live
            // UI keeps working.
            var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);host.Child=null;Window.Content=content;}
        sealed class IncomingAudio{public byte[]Pcm;public Guid Turn;public bool Music;}
        /// <summary>
        /// An audio output that records a copy of every frame under a lock and always accepts it.
        /// It reports 2 buffered frames, a playback level of 23 once any frame has arrived, and
        /// counts Dispose calls atomically.
        /// </summary>
        sealed class QaStereoOutput:IAudioOutput,IDisposable,IAudioLevelOutput{public readonly List<byte[]>Frames=new List<byte[]>();public int Disposed;public bool Play(byte[]pcm){lock(Frames)Frames.Add((byte[])pcm.Clone());return true;}public void Pump(){}public int BufferedFrames{get{return 2;}}public void Dispose(){Interlocked.Increment(ref Disposed);}public double PlaybackLevel{get{return Count>0?23:0;}}public int Count{get{lock(Frames)return Frames.Count;}}}
    }
}
