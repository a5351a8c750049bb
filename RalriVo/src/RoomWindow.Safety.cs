/*
 * Builds the room window's safety and formatting UI: member and author context menus, private-chat
 * gating, profile and report dialogs, LAN host moderation, the blocked-people list, and text
 * styling for the composer and rendered messages. Mode follows lan: null means a local demo keyed
 * by selfId, otherwise a LAN session keyed by lan.ParticipantId, and only a LAN host gets
 * moderation and reports. Most actions go through delegate hooks (IsBlocked, CanPrivateMessage,
 * MemberAction, FriendRequest) that may be null; a null check hook counts as allowed, while a null
 * action hook means the action is not called. After a successful privacy change the history and
 * room view are redrawn with RenderHistory(false) and Refresh().
 */
using System; using System.Globalization; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Documents; using Media=System.Windows.Media; using Shapes=System.Windows.Shapes;
namespace RalriVo { public sealed partial class RoomWindow {
 /// <summary>
 /// Shared paragraph factory for every dialog here: wrapped text with a 12-unit bottom gap so
 /// stacked blocks stay separated.
 /// </summary>
 TextBlock SafetyText(string text){ return new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)}; }
 public void ShowRoomHelp(){ var p=new StackPanel(); p.Children.Add(SafetyText("Alratra Bot · Quiet room assistant")); p.Children.Add(SafetyText(Rules)); p.Children.Add(SafetyText("Type /rules or /help in a LAN room for a private reminder. Obvious flooding gets a warning, then a 5-minute text/mic pause. Reports alone never cause an automatic ban.")); SafetyDialog("Room rules",p); }
 /// <summary>
 /// Menu entries depend on mode: rules and privacy always, the reports entry only for a LAN host
 /// (its header shows the current report count), and demo controls only when there is no LAN
 /// session.
 /// </summary>
 void RoomMenu(){ var m=new ContextMenu(); var rules=new MenuItem{Header="Room rules / Alratra Bot"}; rules.Click+=delegate{ShowRoomHelp();}; m.Items.Add(rules);
  var privacy=new MenuItem{Header="Privacy / Blocked users"}; privacy.Click+=delegate{Privacy();}; m.Items.Add(privacy); if(lan!=null&&lan.Host){var reports=new MenuItem{Header="Room reports · "+lan.Reports.Length}; reports.Click+=delegate{ShowReports();};m.Items.Add(reports);}
  if(lan==null){ var demo=new MenuItem{Header="Local demo controls"}; demo.Click+=delegate{DemoMenu();}; m.Items.Add(demo); }
  // Anchored to the DemoMenu button and opened immediately; the menu is rebuilt on each call, so
  // host status and report count are read fresh every time.
  m.PlacementTarget=Get<Button>("DemoMenu"); m.IsOpen=true; }
 // Visible, non-hidden entrance to person-specific actions; profile preview remains local, private messages need trusted targets.
 void AddAuthorActions(Hyperlink author,RoomMessage message){ Func<RoomMember> person=delegate { var known=SelectedSnapshot().Members.FirstOrDefault(m=>m.Id==message.AuthorId); return known ?? new RoomMember{Id=message.AuthorId,Name=message.Name,Presence=Presence.Offline}; };
  author.ToolTip="View profile · right-click for private chat";
  // The chat item's enabled state is fixed when the message is rendered: disabled for your own
  // messages (selfId in demo, ParticipantId on LAN) and for authors blocked at that moment.
  author.Click+=delegate{ShowMemberProfile(person());}; var menu=new ContextMenu(); var profile=new MenuItem{Header=Locale.T("View profile")}; profile.Click+=delegate{ShowMemberProfile(person());}; menu.Items.Add(profile); var chat=new MenuItem{Header=Locale.T("Message · local preview"),IsEnabled=message.AuthorId!=(lan==null?selfId:lan.ParticipantId)&&(IsBlocked==null||!IsBlocked(message.AuthorId))}; chat.Click+=delegate{OpenMemberChat(person());}; menu.Items.Add(chat); author.ContextMenu=menu; }
 /// <summary>
 /// Disambiguates duplicate names: members whose names match ignoring case are sorted by Id
 /// ordinally and numbered from 1. Example: two "Sam" entries with Ids "a2" and "b1" show as "Sam ·
 /// #1" and "Sam · #2"; a unique name, or a member missing from the snapshot (index -1), gets no
 /// suffix.
 /// </summary>
 string MemberDisplayName(RoomMember member){ var same=SelectedSnapshot().Members.Where(m=>string.Equals(m.Name,member.Name,StringComparison.OrdinalIgnoreCase)).OrderBy(m=>m.Id,StringComparer.Ordinal).ToArray(); int i=Array.FindIndex(same,m=>m.Id==member.Id); return member.Name+(same.Length>1&&i>=0?" · #"+(i+1):""); }
 /// <summary>
 /// Guards run in order: self, blocked, then the friends-only privacy rule, each returning early
 /// with its own notice; a missing MemberAction ends silently, and an exception from it is reported
 /// instead of propagating.
 /// </summary>
 void OpenMemberChat(RoomMember member){ if(member.Id==(lan==null?selfId:lan.ParticipantId))return; if(IsBlocked!=null&&IsBlocked(member.Id)){Notice("This person is blocked. Unblock them before opening private chat.");return;} if(CanPrivateMessage!=null&&!CanPrivateMessage(member.Id)){Notice(Locale.T("Private chat is limited to friends. Change this in Settings → Privacy."));return;} if(MemberAction==null)return; try{MemberAction(member,"Message"); Notice("Private chat opened · local preview; no LAN private delivery yet.");}catch{Notice("Could not open private chat. Existing history was retained.");} }
 /// <summary>
 /// Invisible presence is shown as Offline, so the profile does not reveal that a member is hiding.
 /// </summary>
 void ShowMemberProfile(RoomMember member){ var p=new StackPanel(); var name=SafetyText(MemberDisplayName(member)+ModeratorLabel(member.Id));name.FontSize=22;name.FontWeight=FontWeights.SemiBold;p.Children.Add(name); p.Children.Add(SafetyText((member.Presence==Presence.Invisible?Presence.Offline:member.Presence).ToString())); p.Children.Add(SafetyText(lan==null?"VelsaVo ID: "+member.Id:"LAN session ID: "+member.Id)); p.Children.Add(SafetyText(lan==null?"Local demo profile":"LAN test participant · this is a session identity, not a verified Alratra account."));
  // Action buttons appear only for other people. Add Friend is enabled only in demo mode with a
  // FriendRequest hook, and the string that hook returns replaces the feedback line under the
  // buttons.
  if(member.Id!=(lan==null?selfId:lan.ParticipantId)){var message=new Button{Content=Locale.T("Message"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8)}; message.IsEnabled=(IsBlocked==null||!IsBlocked(member.Id))&&(CanPrivateMessage==null||CanPrivateMessage(member.Id)); message.Click+=delegate{OpenMemberChat(member);}; p.Children.Add(message); var feedback=SafetyText(lan==null?"Friend requests are local demo previews.":"Add Friend becomes available with verified accounts."); var add=new Button{Content=Locale.T("Add Friend"),IsEnabled=lan==null&&FriendRequest!=null,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8)}; add.Click+=delegate{try{feedback.Text=FriendRequest(member.Id);}catch{feedback.Text="Could not create the friend request. Please retry.";}}; p.Children.Add(add); p.Children.Add(feedback);}
  var window=SafetyDialog("Profile",p); window.Width=400;window.Height=340;window.MinHeight=280; }
 /// <summary>
 /// Your own row gets no menu at all. Mention is enabled or disabled from Joined at the moment the
 /// menu is built.
 /// </summary>
 void AddMemberMenu(FrameworkElement row,RoomMember member){ if(member.Id==(lan==null?selfId:lan.ParticipantId))return; var menu=new ContextMenu(); var profile=new MenuItem{Header=Locale.T("View profile")}; profile.Click+=delegate{ShowMemberProfile(member);}; menu.Items.Add(profile); var friend=new MenuItem{Header=Locale.T("Add Friend"),IsEnabled=lan==null&&FriendRequest!=null,ToolTip=lan==null?"Local demo request":"Requires a verified Alratra account; LAN identities are session-only"}; friend.Click+=delegate{try{Notice(FriendRequest(member.Id));}catch{Notice("Could not create the friend request. Please retry.");}}; menu.Items.Add(friend); var mention=new MenuItem{Header=Locale.T("Mention"),IsEnabled=Joined}; mention.Click+=delegate{MentionMember(member);}; menu.Items.Add(mention);
// The foreach variable is a fresh copy per pass, so each click handler below sees its own action
// string. The Block label reflects the block state when the menu is built, and the same "Block"
// action is sent for both Block and Unblock.
foreach(string action in new[]{"Message","Block","Report"}){string label=action=="Block"?(IsBlocked!=null&&IsBlocked(member.Id)?"Unblock user":"Block user"):action=="Message"?"Message · local preview":"Report user";
  // Message always goes through OpenMemberChat's guards; Report opens the host report dialog on
  // LAN and otherwise goes to MemberAction as a local report. The Message item re-checks block and
  // privacy state each time the menu opens, because those can change after the row is built.
  var item=new MenuItem{Header=label}; item.Click+=delegate{ if(action=="Message"){OpenMemberChat(member);return;} if(action=="Report"&&lan!=null){ReportMember(member);return;} if(MemberAction!=null){try{MemberAction(member,action);}catch{Notice("Could not save the privacy preference. Existing data was retained.");return;} Notice(action=="Message"?"Private messages are local previews; no LAN private delivery yet.":action=="Report"?"Local report saved on this PC; no moderator service connected.":"Privacy preference updated on this PC.");RenderHistory(false);Refresh();}}; if(action=="Message")menu.Opened+=delegate{item.IsEnabled=(IsBlocked==null||!IsBlocked(member.Id))&&(CanPrivateMessage==null||CanPrivateMessage(member.Id));}; menu.Items.Add(item);}
 // Host-only submenu; every entry passes its raw action name to ModerateMember, while the headers
 // for Restrict and Ban show friendlier text.
 if(lan!=null&&lan.Host){var moderation=new MenuItem{Header="Moderation · LAN host"}; foreach(string action in new[]{"Warn","Restrict","Lift restriction","Remove","Ban"}){var item=new MenuItem{Header=action=="Restrict"?"Pause text / mic · 5 min":action=="Ban"?"Ban from this LAN session":action}; item.Click+=delegate{ModerateMember(member,action);}; moderation.Items.Add(item);} menu.Items.Add(new Separator());menu.Items.Add(moderation);}
 // Focusable is needed so the PreviewKeyDown handler below can receive Return on this row.
 row.ContextMenu=menu;row.Focusable=true;row.Cursor=Cursors.Hand;row.ToolTip=MemberDisplayName(member)+" · double-click to message";
 System.Windows.Automation.AutomationProperties.SetName(row,"Room member "+MemberDisplayName(member));
 // Only the second click of a double-click opens chat; marking it handled stops the row from
 // processing that click further.
 row.MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){if(e.ClickCount==2){e.Handled=true;OpenMemberChat(member);}};
 row.PreviewKeyDown+=delegate(object s,KeyEventArgs e){if(e.Key==Key.Return){e.Handled=true;OpenMemberChat(member);}}; }
 /// <summary>
 /// Re-checks host status because it can be reached from a menu built earlier. Only Remove and Ban
 /// ask for confirmation; a false result from lan.Moderate means the participant has already left,
 /// and the room view is refreshed either way.
 /// </summary>
 void ModerateMember(RoomMember member,string action){if(lan==null||!lan.Host)return; if((action=="Remove"||action=="Ban")&&MessageBox.Show(Window,action+" "+member.Name+" from this LAN room?",action,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return; Notice(lan.Moderate(member.Id,action)?"Moderation applied: "+action+" · "+member.Name:"That participant is no longer in this room."); Refresh(); }
 /// <summary>
 /// The submit button is disabled only after the host accepts the report, so one dialog cannot send
 /// it twice; on failure the dialog stays open with the chosen reason still selected for a retry.
 /// </summary>
 void ReportMember(RoomMember member){var p=new StackPanel();p.Children.Add(SafetyText("Report "+member.Name));p.Children.Add(SafetyText("Only the reason and participant names go to this LAN room's host. No private messages or audio recordings are attached."));var reasons=new ComboBox{ItemsSource=new[]{"Spam / flooding","Harassment","Disruptive voice","Other rule violation"},SelectedIndex=0,Margin=new Thickness(0,0,0,12)};p.Children.Add(reasons);var feedback=SafetyText("");var send=new Button{Content="Submit report",HorizontalAlignment=HorizontalAlignment.Left};send.Click+=delegate{if(lan!=null&&lan.Joined&&lan.ReportUser(member.Id,(string)reasons.SelectedItem)){send.IsEnabled=false;feedback.Text="Report submitted to LAN host. Watch the room notice for acknowledgement.";}else feedback.Text="Not connected. Your selected reason is kept; retry when connected.";};p.Children.Add(send);p.Children.Add(feedback);SafetyDialog("Report user",p);}
 void Privacy(){var p=new StackPanel(); p.Children.Add(SafetyText("Privacy / Blocked users")); p.Children.Add(SafetyText("Block hides text and voice locally and prevents private messages to that person. Mute room affects only the voice you hear. These preferences are saved on this PC. LAN participants have session identities, not verified online accounts."));
 var knownProfiles=(KnownPeople==null?new RoomMember[0]:KnownPeople());
 // Gathers every person known on this PC: known profiles, remembered people, authors across all
 // logs and current members, excluding your demo and LAN ids. Grouping by Id keeps the first
 // occurrence, so a known-profile name wins over a name taken from an old message.
 var people=knownProfiles.Concat(RememberedPeople()).Concat(logs.Values.SelectMany(l=>l.Messages).Where(m=>m.AuthorId!=selfId).Select(m=>new RoomMember{Id=m.AuthorId,Name=m.Name})).Concat(SelectedSnapshot().Members).Where(m=>m.Id!=selfId&&(lan==null||m.Id!=lan.ParticipantId)).GroupBy(m=>m.Id).Select(g=>g.First()).ToArray();
 var blocked=people.Where(m=>IsBlocked!=null&&IsBlocked(m.Id)).ToArray(); p.Children.Add(SafetyText("Blocked people known on this PC · "+blocked.Length));
 // Unblocking sends the "Block" action, the same one the member menu uses for Unblock. On success
 // the row is disabled rather than removed, so the open dialog keeps its layout.
 foreach(var person in blocked){var row=new DockPanel{Margin=new Thickness(0,4,0,4)};var unblock=new Button{Content="Unblock",HorizontalAlignment=HorizontalAlignment.Right};unblock.Click+=delegate{if(MemberAction!=null)try{MemberAction(person,"Block");}catch{Notice("Could not update blocked-user preference. Existing data was retained.");return;} row.IsEnabled=false;RenderHistory(false);Refresh();};DockPanel.SetDock(unblock,Dock.Right);row.Children.Add(unblock);row.Children.Add(SafetyText(person.Name));p.Children.Add(row);}
 if(blocked.Length==0)p.Children.Add(SafetyText("No blocked people in the known friends / room participant list."));
 SafetyDialog("Privacy",p);}
 /// <summary>
 /// Reports are listed in reverse of their stored order, each with its local time in short "g"
 /// format, reporter, target and reason on a second line.
 /// </summary>
 void ShowReports(){if(lan==null||!lan.Host)return;var p=new StackPanel();p.Children.Add(SafetyText("Room reports · host only"));p.Children.Add(SafetyText("Reports remain in memory for this LAN session (latest 100). Review context before acting; reports do not automatically punish people."));foreach(var r in lan.Reports.Reverse())p.Children.Add(SafetyText(r.Utc.ToLocalTime().ToString("g")+" · "+r.ReporterName+" reported "+r.TargetName+"\n"+r.Reason));if(lan.Reports.Length==0)p.Children.Add(SafetyText("No reports yet. Use a member's context menu for moderator actions."));SafetyDialog("Room reports",p);}
 /// <summary>
 /// The color button opens the same formatting entry point with true; the current composer format
 /// is applied at startup so the swatch and composer match.
 /// </summary>
 void InitTextFormat(){Get<Button>("RoomTextFormat").Click+=delegate{OpenTextFormat(false);};Get<Button>("RoomTextColor").Click+=delegate{OpenTextFormat(true);};ApplyComposerFormat();}
 /// <summary>
 /// Default uses the theme Ink brush; Blue and Purple use the theme accents unless the Gold
 /// resource is present and true. Otherwise ink brightness picks a hex pair: white ink sums to 765
 /// &gt; 384, so the first value of each pair is used. Any name other than Blue, Purple, Green or
 /// Orange falls through to the last pair.
 /// </summary>
 Brush FormatBrush(string color){ if(color=="Default")return (Brush)Window.Resources["Ink"]; if((color=="Blue"||color=="Purple")&&(!Window.Resources.Contains("Gold")||!(bool)Window.Resources["Gold"]))return (Brush)Window.Resources[color=="Blue"?"AccentBlue":"AccentPurple"]; bool dark=Window.Resources["Ink"] is SolidColorBrush ink&&ink.Color.R+ink.Color.G+ink.Color.B>384; string hex=color=="Blue"?(dark?"#8ABFFF":"#185B9E"):color=="Purple"?(dark?"#C6ADFF":"#7041B4"):color=="Green"?(dark?"#82D8AC":"#206A49"):color=="Orange"?(dark?"#FFC080":"#94500E"):(dark?"#FF9C9C":"#B53232"); return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));}
 /// <summary>
 /// Normalizes first, so the font, size and color applied to the run are always the normalized
 /// values.
 /// </summary>
 void ApplyTextFormat(Run run,RoomTextFormat format){var normalized=RoomTextFormat.Normalize(format);run.FontFamily=new Media.FontFamily(normalized.Font);run.FontSize=normalized.Size;run.Foreground=FormatBrush(normalized.Color);}
 /// <summary>
 /// ContentTemplate is cleared so the Ellipse swatch shows as the button content directly, filled
 /// with the same brush as the composer text.
 /// </summary>
 void ApplyComposerFormat(){var format=RoomTextFormat.Normalize(composerFormat);var composer=Get<TextBox>("RoomComposer");composer.FontFamily=new Media.FontFamily(format.Font);composer.FontSize=format.Size;composer.Foreground=FormatBrush(format.Color);var button=Get<Button>("RoomTextColor");button.ContentTemplate=null;button.Content=new Shapes.Ellipse{Width=14,Height=14,Fill=FormatBrush(format.Color)};button.ToolTip=Locale.T("Text color")+": "+Locale.T(format.Color);}
 /// <summary>
 /// Self-check of formatting: it keeps the draft, selects characters 4–6 of a preview text, drives
 /// the menus through routed click events, and throws on any mismatch. It expects a seven-item
 /// color palette and, after the menu picks, Verdana at size 18 with draft and selection unchanged.
 /// A probe message is rendered and its last Run is checked, two screenshots are written to the
 /// folder, then the probe, composer format and draft are restored before the pass file is written.
 /// </summary>
 void QaTextFormat(string folder){ var composer=Get<TextBox>("RoomComposer");var originalText=composer.Text;composer.Text="Font preview";composer.Select(4,3);OpenTextFormat(false);var menu=activeTextMenu;Get<Button>("RoomTextColor").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));var picker=activeTextMenu;if(picker.Items.OfType<MenuItem>().Count()!=7)throw new Exception("Direct text color palette missing");((MenuItem)picker.Items[2]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));if(((Shapes.Ellipse)Get<Button>("RoomTextColor").Content).Fill.ToString()!=composer.Foreground.ToString())throw new Exception("Selected color swatch mismatch");picker.IsOpen=false;menu.IsOpen=true;var font=(MenuItem)menu.Items[0];((MenuItem)font.Items[3]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));var size=(MenuItem)menu.Items[1];((MenuItem)size.Items[3]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));var color=(MenuItem)menu.Items[2];((MenuItem)color.Items[2]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));menu.IsOpen=false;if(composer.FontFamily.Source!="Verdana"||composer.FontSize!=18||composer.SelectionStart!=4||composer.SelectionLength!=3||composer.Text!="Font preview")throw new Exception("Room formatting menu changed draft or selection");var probe=new RoomMessage{AuthorId=selfId,Name=selfName,Text="Font and color preview",Format=RoomTextFormat.Normalize(composerFormat)};logs[selected].Messages.Add(probe);visibleRoomMessages.Add(probe.Id);RenderHistory(true);var bubble=Get<StackPanel>("RoomHistory").Children.OfType<Border>().Last();var run=((TextBlock)((StackPanel)bubble.Child).Children[0]).Inlines.OfType<Run>().Last();if(run.FontFamily.Source!="Verdana"||run.FontSize!=18||run.Text!=probe.Text)throw new Exception("Room message style rendering failed");Render(Path.Combine(folder,"room-text-style.png"),1,1100,920);Render(Path.Combine(folder,"room-text-style-minimum.png"),1,940,620);logs[selected].Messages.Remove(probe);visibleRoomMessages.Remove(probe.Id);composerFormat=new RoomTextFormat();ApplyComposerFormat();composer.Text=originalText;RenderHistory(false);File.WriteAllText(Path.Combine(folder,"room-text-style-checks.txt"),"PASS font/size/color menu routed actions, literal message rendering, composer selection and draft preserved, default/minimum renders. Style is bounded metadata; public history remains ephemeral.");}
} }
