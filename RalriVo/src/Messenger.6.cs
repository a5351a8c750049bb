/*
 * Wires click handlers for a messenger window: paging and editing of support topics in a grid, a
 * check-for-updates dialog, and a profile editor. The paging handlers change the shared offset and
 * then call load, while the support handlers build a SocialPayload and send it through
 * onlineService.UpdateSupport on a worker thread, then reload or show the error text in hint. The
 * two dialogs are built in code, and their nested handlers share state through captured local
 * variables.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalriVo
{
 public sealed partial class Messenger {
	/// <summary>
	/// Steps offset back by 100 and clamps at zero before reloading, so 150 becomes 50 and 50
	/// becomes 0.
	/// </summary>
	async void LogisticsSubmitted(object sender,RoutedEventArgs e){offset=Math.Max(0,offset-100);await load();}
	async void LogisticsUpdated(object sender,RoutedEventArgs e){offset=offset+100;await load();}
	async void LogisticsCleared(object sender,RoutedEventArgs e){offset=0;await load();}
	async void LogisticsRefreshed(object sender,RoutedEventArgs e){await load();}
	/// <summary>
	/// Severity is the combo box index plus one, so the first entry sends 1. The grid reloads only
	/// after the update succeeds, and a failure leaves the grid as it was and puts the error
	/// message in hint.
	/// </summary>
	async void UpdateSupportIssue(object sender,RoutedEventArgs e){var group=grid.SelectedItem as SupportGroup;if(group==null)return;var payload=new SocialPayload{Group=group.Id,Status=(string)state.SelectedItem,Severity=severity.SelectedIndex+1};try{var result=await Task.Run(()=>onlineService.UpdateSupport(payload));await load();}catch(Exception error){hint.Text=error.Message;}}
	/// <summary>
	/// Exactly two topics must be selected. The first item in SelectedItems is sent as Source and
	/// the second as Target, so the selection order decides which one is merged into the other.
	/// </summary>
	async void MergeSelectedTopics(object sender,RoutedEventArgs e){var selected=grid.SelectedItems.Cast<SupportGroup>().ToArray();if(selected.Length!=2){hint.Text="Select two similar topics to merge; unique users will be deduplicated.";return;}try{var result=await Task.Run(()=>onlineService.UpdateSupport(new SocialPayload{Source=selected[0].Id,Target=selected[1].Id}));await load();}catch(Exception error){hint.Text=error.Message;}}
	/// <summary>
	/// Requests the topic with only Group set and lists each report, treating null Reports as an
	/// empty list. The attachment is fetched to a local file when the button is clicked. That file
	/// is deleted if the save dialog is cancelled, after the background copy finishes or fails, or
	/// when an earlier step throws.
	/// </summary>
	async void SupportDetail(object sender,RoutedEventArgs e){var group=grid.SelectedItem as SupportGroup;if(group==null)return;try{var result=await Task.Run(()=>onlineService.UpdateSupport(new SocialPayload{Group=group.Id}));var view=OnlineSupport.Dialog(dialog,group.Title,640,620);var body=new StackPanel{Margin=new Thickness(16)};foreach(var report in result.Reports??new SupportReport[0]){body.Children.Add(OnlineSupport.Label(report.Utc+" · @"+report.Author+" · "+report.Version+"\n"+report.Text+"\nRoom: "+report.Room+" · Target: "+report.Target+"\nUser-supplied context:\n"+report.Context));if(!string.IsNullOrEmpty(report.AttachmentName)){var button=new Button{Content="Save attachment: "+report.AttachmentName};button.Click+=delegate{string file=null;try{file=onlineService.SupportReportAttachment(group.Id,report.Id,report.AttachmentName);var save=new Microsoft.Win32.SaveFileDialog{FileName=report.AttachmentName,InitialDirectory=Path.Combine(Dirs.Data,"Support Attachments")};if(save.ShowDialog(view)!=true){OnlineSupport.DeleteQuietly(file);return;}var destination=save.FileName;Task.Run(()=>{try{File.Copy(file,destination,true);}finally{OnlineSupport.DeleteQuietly(file);}});}catch(Exception copyError){OnlineSupport.DeleteQuietly(file);MessageBox.Show(copyError.Message);}};body.Children.Add(button);}}view.Content=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};view.Show();}catch(Exception error){hint.Text=error.Message;}}
	void CheckUpdates(object sender,RoutedEventArgs e)
	{
		// state drives the hint text: 0 is idle, 1 is checking, 2 is a version fetched, 3 is a
		// failed check, and 4 is a download link that could not be opened. closed is set when the
		// window closes, so the pending check does not update a closed dialog.
		var dialog=new Window().Window(window,1);Version current=Update.Current;Func<Task<Version>> fetchVersion=()=>Task.Run(()=>Update.Latest());var versionText=new TextBlock{Text="Installed version: "+current,Margin=new Thickness(0,0,0,10)};var hint=new TextBlock{Text="Check for a new version whenever you need. Your current chat stays open.",TextWrapping=TextWrapping.Wrap};var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,16,0,0)};var check=new Button().Button();var download=new Button{Content="Download",Padding=new Thickness(16,6,16,6),Visibility=Visibility.Collapsed};actions.Children.Add(check);actions.Children.Add(download);var layout=new StackPanel{Margin=new Thickness(16)};layout.Children.Add(versionText);layout.Children.Add(hint);layout.Children.Add(actions);dialog.Content=layout;var closed=false;var state=0;dialog.Closed+=delegate{closed=true;};Version latest=null;
		// Rebuilds every visible text from state, passing each as an English and Vietnamese pair
		// to OnlineLabel. In state 2 it compares latest with current: a higher latest offers the
		// download, an equal one reports up to date, and a lower one reports that this build is
		// newer.
		Action refresh=delegate{dialog.Title="VelsaVo Beta — "+OnlineLabel("Updates","Cập nhật");versionText.Text=OnlineLabel("Installed version: ","Phiên bản đang dùng: ")+current;check.Content=OnlineLabel("Check for Updates","Kiểm tra cập nhật");download.Content=OnlineLabel("Download","Tải bản mới");hint.Text=state==1?OnlineLabel("Checking securely…","Đang kiểm tra…"):state==3?OnlineLabel("Could not check for updates. Check your connection, then try again.","Chưa kiểm tra được cập nhật. Kiểm tra kết nối rồi thử lại."):state==4?OnlineLabel("Open downloads.example to download the update.","Mở downloads.example để tải bản cập nhật."):state==2?(latest>current?OnlineLabel("A new version is available: ","Có phiên bản mới: ")+latest+OnlineLabel(". Download the official installer when you are ready.",". Tải bộ cài chính thức khi bạn sẵn sàng."):latest==current?OnlineLabel("You are using the latest version.","Bạn đang dùng phiên bản mới nhất."):OnlineLabel("This build is newer than the published version.","Bản này mới hơn phiên bản đang phát hành.")):OnlineLabel("Check for a new version whenever you need. Your current chat stays open.","Kiểm tra phiên bản mới khi cần. Cuộc trò chuyện hiện tại vẫn mở.");};
		// Disables the button and hides Download while the check runs. If the dialog closes during
		// the await, the handler returns without touching the controls. Download becomes visible
		// only when latest is greater than current.
		check.Click+=async delegate{check.IsEnabled=false;download.Visibility=Visibility.Collapsed;state=1;refresh();try{latest=await fetchVersion();if(closed)return;state=2;download.Visibility=latest>current?Visibility.Visible:Visibility.Collapsed;}catch{if(!closed)state=3;}finally{if(!closed){check.IsEnabled=true;refresh();}}};
		// Opens the link through the shell, using the release URL for latest when it is known and
		// the general page otherwise. If the process cannot start, the dialog switches to state 4
		// and shows the manual instruction.
		download.Click+=delegate{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(latest==null?"https://downloads.example/":ManualWindowsRelease.DownloadUrl(latest)){UseShellExecute=true});}catch{state=4;refresh();}};
		refresh();dialog.Show();
	}
	void EditProfile(object sender,RoutedEventArgs e)
	{
		var dialog=new Window().Window(window,2);dialog.Title="VelsaVo Beta — "+OnlineLabel("Edit Profile","Sửa hồ sơ");
		var preview=new Image{Width=72,Height=72,HorizontalAlignment=HorizontalAlignment.Center};
		var change=new Button{Content=OnlineLabel("Choose Photo","Chọn ảnh"),Margin=new Thickness(0,14,0,0)};var remove=new Button{Content=OnlineLabel("Remove Photo","Xóa ảnh"),Margin=new Thickness(0,8,0,0)};var name=new TextBox{Text=UserName.Text,Margin=new Thickness(0,14,0,0)};var status=new TextBox{Text=StatusText.Text,Margin=new Thickness(0,8,0,0)};var result=new TextBlock{Text=OnlineLabel("Choose an image to preview. Save to apply.","Chọn ảnh để xem trước. Bấm Lưu để áp dụng."),Margin=new Thickness(0,12,0,0),TextWrapping=TextWrapping.Wrap};
		// photo is the working copy that Choose and Remove edit. profilePhoto is not changed here,
		// and nothing is sent until Save is clicked.
		string photo=profilePhoto;preview.Source=ProfilePhoto.Decode(photo,(ImageSource)window.Resources["Avatar"]);
		// photo is replaced only when Encode succeeds. On any exception the previous photo and
		// preview stay, and only the message changes.
		change.Click+=(clickSender,clickArgs)=>{var open=new Microsoft.Win32.OpenFileDialog{Filter="Images|*.png;*.jpg;*.jpeg;*.bmp",CheckFileExists=true};if(open.ShowDialog(dialog)!=true)return;try{photo=ProfilePhoto.Encode(open.FileName);preview.Source=ProfilePhoto.Decode(photo,(ImageSource)window.Resources["Avatar"]);result.Text=OnlineLabel("Photo ready. Save to apply.","Ảnh đã sẵn sàng. Bấm Lưu để áp dụng.");}catch{result.Text=OnlineLabel("Choose a valid image smaller than 5 MB.","Chọn ảnh hợp lệ nhỏ hơn 5 MB.");}};
		// Sets photo to an empty string and shows the window's default Avatar resource in the
		// preview.
		remove.Click+=(clickSender,clickArgs)=>{photo="";preview.Source=(ImageSource)window.Resources["Avatar"];};
		// The text and photo are read on the UI thread before Task.Run, because the worker thread
		// must not touch the controls. The buttons stay disabled while the save runs to block a
		// second submit, and they are re-enabled only on failure. Success refreshes the messenger,
		// closes the dialog and shows a notice.
		var save=new Button().Button();save.Click+=async delegate{save.IsEnabled=change.IsEnabled=remove.IsEnabled=false;var nickname=name.Text.Trim();var message=status.Text.Trim();var selected=photo;try{await Task.Run(()=>onlineService.UpdateProfile(nickname,message,selected));RefreshOnlineMessenger(null);dialog.Close();Notice(OnlineLabel("Profile saved.","Đã lưu hồ sơ."));}catch{result.Text=OnlineLabel("Could not save your profile. Check the name and connection, then try again.","Chưa lưu được hồ sơ. Kiểm tra tên và kết nối rồi thử lại.");save.IsEnabled=change.IsEnabled=remove.IsEnabled=true;}};
		var actions=new StackPanel{Margin=new Thickness(0,16,0,0)};var photoActions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0)};photoActions.Children.Add(change);photoActions.Children.Add(remove);actions.Children.Add(OnlineSupport.Label(OnlineLabel("Avatar","Ảnh đại diện")));actions.Children.Add(preview);actions.Children.Add(photoActions);actions.Children.Add(OnlineSupport.Label(OnlineLabel("Nickname","Biệt danh")));actions.Children.Add(name);actions.Children.Add(OnlineSupport.Label(OnlineLabel("Status message","Tin nhắn trạng thái")));actions.Children.Add(status);actions.Children.Add(result);actions.Children.Add(save);save.Content=OnlineLabel("Save","Lưu");dialog.Content=actions;dialog.Show();
	}
 }
}
