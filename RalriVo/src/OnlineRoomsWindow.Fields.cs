/*
 * Builds the online rooms window's controls, timers and shared state as instance fields, so they
 * all exist before any constructor body runs. The controls carry fixed sizes, margins and starting
 * visibility here. Two case-insensitive sets hold names muted for audio and for text. A
 * single-slot semaphore lets only one holder in at a time. Three dispatcher timers tick at four
 * seconds, one tenth of a second and fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RalriVo {
 internal sealed partial class OnlineRoomsWindow:Window {
  /// <summary>
  /// Starts collapsed, so the queue area takes no layout space until its visibility is changed.
  /// </summary>
  StackPanel micQueuePanel=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,10)};
  TextBlock micQueueTitle=new TextBlock{FontSize=12,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,4)};
  TextBlock micQueuePosition=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,3)};
  StackPanel micQueueNames=new StackPanel();
  /// <summary>
  /// Ordinal ignore-case comparison makes "Alice" and "alice" one entry, and adding a name that is
  /// already present leaves the set unchanged.
  /// </summary>
  HashSet<string> mutedAudio=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// An initial and maximum count of one means the first wait succeeds at once and any later wait
  /// blocks until that holder releases.
  /// </summary>
  SemaphoreSlim calls=new SemaphoreSlim(1,1);
  /// <summary>
  /// A DispatcherTimer raises Tick on the UI thread and does not tick until it is started.
  /// </summary>
  DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4)};
  /// <summary>
  /// MaxValue is later than any real clock reading, so a check against this value never finds it
  /// reached.
  /// </summary>
  DateTime nextVoiceRetry=DateTime.MaxValue;
  ComboBox rooms=new ComboBox{Width=220};
  CheckBox adult=new CheckBox();
  Button enter=new Button(),leave=new Button(),send=new Button();
  /// <summary>
  /// With AcceptsReturn false, Enter does not insert a line break, and MaxLength stops typed input
  /// at 500 characters.
  /// </summary>
  TextBox draft=new TextBox{MaxLength=500,AcceptsReturn=false,TextWrapping=TextWrapping.NoWrap,MinHeight=38,Height=38};
  TextBlock status=new TextBlock{TextWrapping=TextWrapping.Wrap};
  TextBlock serviceAnnouncement=new TextBlock{TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0),Visibility=Visibility.Collapsed};
  StackPanel messages=new StackPanel();
  ListBox people=new ListBox();
  Grid conversation=new Grid();
  Grid body=new Grid();
  StackPanel lobby=new StackPanel{MaxWidth=460};
  TextBlock roomTitle=new TextBlock{FontSize=24,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
  TextBlock roomDescription=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};
  TextBlock peopleLabel=new TextBlock{Margin=new Thickness(0,0,0,10),FontWeight=FontWeights.SemiBold};
  TextBlock empty=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(16),HorizontalAlignment=HorizontalAlignment.Center};
  Button mic=new Button(),mute=new Button(),audioMenu=new Button(),retryVoice=new Button();
  TextBlock voiceStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
  /// <summary>
  /// The meter's range is 0 to 100, so a value of 50 fills half the bar.
  /// </summary>
  ProgressBar meter=new ProgressBar{Minimum=0,Maximum=100,Height=5,Margin=new Thickness(0,0,0,10)};
  /// <summary>
  /// 100 milliseconds gives ten ticks per second.
  /// </summary>
  DispatcherTimer audioTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
  int listeningVolume=125;
  /// <summary>
  /// Kept apart from mutedAudio, so a name can be muted for text without being muted for audio,
  /// with the same ignore-case matching.
  /// </summary>
  HashSet<string> mutedText=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  TextBlock entryTransitionText=new TextBlock{FontSize=22,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap};
  /// <summary>
  /// With hit testing and focus both off, clicks and keyboard focus pass over this button.
  /// </summary>
  Button bannerIcon=new Button{Width=52,Height=52,ContentTemplate=null,IsHitTestVisible=false,Focusable=false,Padding=new Thickness(10),Margin=new Thickness(0,0,14,0)};
  StackPanel roomNavigation=new StackPanel();
  TextBox roomSearch=new TextBox{MaxLength=80};
  TextBox peopleSearch=new TextBox{MaxLength=80};
  /// <summary>
  /// Starts as an empty array rather than null, so it can be enumerated before any people are
  /// loaded.
  /// </summary>
  OnlineRoomPerson[] roster=new OnlineRoomPerson[0];
  /// <summary>
  /// Uses the default comparer, so keys are matched case-sensitively, unlike the muted-name sets.
  /// </summary>
  Dictionary<string,int> roomCounts=new Dictionary<string,int>();
  DispatcherTimer countTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
  TextBlock roomSearchLabel=new TextBlock{FontSize=11,Margin=new Thickness(0,0,0,5)};
  TextBlock voiceHeading=new TextBlock{FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};
  /// <summary>
  /// The ellipse centered at (22,22) with radius 22 fits the 44 by 44 image exactly, so the picture
  /// shows as a circle.
  /// </summary>
  Image voiceAvatar=new Image{Width=44,Height=44,Stretch=Stretch.UniformToFill,Clip=new EllipseGeometry(new Point(22,22),22,22)};
  TextBlock bannerCount=new TextBlock{FontSize=12,Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center};
  List<Rectangle> voiceBars=new List<Rectangle>();
  ContentControl voiceMicIcon=new ContentControl();
  string speakerId="";
  Button notificationBell=new Button{Width=34,Height=34,Padding=new Thickness(7),ContentTemplate=null};
  TextBlock heading=new TextBlock{FontSize=25,FontWeight=FontWeights.SemiBold};
  TextBlock subtitle=new TextBlock{FontSize=12,Margin=new Thickness(0,5,0,0)};
  TextBlock footer=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)};
  string roomRole="",activeRules="",activeRulesVersion="";
  List<string> reportContext=new List<string>();
  RoomTextFormat composerStyle=new RoomTextFormat();
  Button textFont=new Button{Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Content="Aa",Padding=new Thickness(0)};
  Button textColor=new Button{Width=38,Height=38,VerticalAlignment=VerticalAlignment.Center,ContentTemplate=null,Padding=new Thickness(0)};
 }}
