/*
 * Builds themed support windows and sends a user's private report or feedback through the social
 * client. Dialog makes a window that shares the owner's resources and ties its colours to the
 * Panel and Ink keys, StyleGrid gives a data grid the same keys, and Label makes wrapped text.
 * Compose builds a non-modal form from these and keeps the attachment and a submission nonce in
 * closure state shared by its click handlers. On submit it packs the fields into a SocialPayload,
 * calls feedback-submit on a worker thread and shows the receipt it gets back.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using Microsoft.Win32; using Mouse = System.Windows.Input.Mouse;
namespace RalriVo {
 internal static class OnlineSupport {
  /// <summary>
  /// Returns the Vietnamese text when the current language code is "vi", and the English text for
  /// any other code.
  /// </summary>
  static string T(string en,string vi)=>Locale.Current.Language=="vi"?vi:en;
  /// <summary>
  /// The height is capped to the screen's work area: 620 stays 620 on a 700-high area but becomes
  /// 540 on a 540-high one.
  /// </summary>
  internal static Window Dialog(Window owner,string title,double width=480,double height=620){var w=new Window{Title="VelsaVo Beta — "+title,Owner=owner,Width=width,Height=Math.Min(height,SystemParameters.WorkArea.Height),
   WindowStartupLocation=WindowStartupLocation.CenterOwner,Resources=owner.Resources,FontFamily=new FontFamily("Segoe UI"),FontSize=14};
   w.SetResourceReference(Control.BackgroundProperty,"Panel");w.SetResourceReference(Control.ForegroundProperty,"Ink");return w;}
  internal static void StyleGrid(DataGrid grid){grid.SetResourceReference(Control.BackgroundProperty,"Panel");grid.SetResourceReference(Control.ForegroundProperty,"Ink");grid.SetResourceReference(DataGrid.RowBackgroundProperty,"Field");
   grid.HeadersVisibility=DataGridHeadersVisibility.Column;grid.GridLinesVisibility=DataGridGridLinesVisibility.Horizontal;
   var style=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));style.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("Field")));
   style.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("Ink")));style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8)));grid.ColumnHeaderStyle=style;}
  internal static TextBlock Label(string text)=>new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,6)};
  internal static void Compose(Window owner,OnlineSocialClient client,bool report,string room="",string target="",string context=""){
   var dlg=Dialog(owner,report?T("Report a problem","Báo cáo vấn đề"):T("Send feedback","Gửi góp ý"));NameScope.SetNameScope(dlg,new NameScope());
   var panel=new StackPanel{Margin=new Thickness(20)};dlg.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   panel.Children.Add(Label(T("Private to VelsaVo administrators","Chỉ gửi riêng đến quản trị VelsaVo")));
   // values and labels are parallel arrays of equal length and order, because the submit handler
   // uses the selected label's index to pick the value; a new category needs an entry at the same
   // position in both.
   var category=new ComboBox();var values=report?new[]{"app","chat","voice","room","account","security","privacy","crash","data-loss","abuse","other"}
    :new[]{"feature","improvement","room","ui","other"};
   var labels=report?new[]{T("App problem","Lỗi ứng dụng"),T("Chat problem","Lỗi chat"),T("Voice / microphone","Voice / microphone"),T("Room issue","Vấn đề trong phòng"),
    T("Account","Tài khoản"),T("Security","Bảo mật"),T("Privacy","Quyền riêng tư"),T("Crash","Ứng dụng bị văng"),
    T("Data loss","Mất dữ liệu"),T("Abuse / report user","Vi phạm / báo cáo người dùng"),T("Other","Khác")}:
    new[]{T("Feature suggestion","Tính năng mới"),T("Improvement","Cải tiến"),T("Room suggestion","Góp ý phòng"),T("UI / UX","Giao diện / trải nghiệm"),T("Other","Khác")};
   // When a target account is given, the selection starts at the position of "abuse" in values;
   // otherwise it starts at the first entry.
   foreach(var label in labels)category.Items.Add(label);category.SelectedIndex=string.IsNullOrEmpty(target)?0:Array.IndexOf(values,"abuse");panel.Children.Add(category);
   panel.Children.Add(Label(T("Title","Tiêu đề")));var title=new TextBox{Name="SupportTitle",MaxLength=100};dlg.RegisterName(title.Name,title);panel.Children.Add(title);
   panel.Children.Add(Label(T("Description","Nội dung")));var text=new TextBox{Name="SupportDescription",MaxLength=3000,MinHeight=150,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap};
   dlg.RegisterName(text.Name,text);panel.Children.Add(text);
   // Shown to the user so they see what goes with the submission; an empty room or target adds no
   // line.
   string diagnostics="Version: "+typeof(OnlineSupport).Assembly.GetName().Version+(room.Length>0?"\nRoom: "+room:"")+(target.Length>0?"\nReported account: @"+target:"");
   panel.Children.Add(Label(diagnostics));
   // The box is hidden when there is no context, and the context is sent only when the box is
   // ticked.
   var include=new CheckBox{Content=T("Include the recent visible room context below","Gửi kèm nội dung phòng đang thấy bên dưới"),IsChecked=false,
    Visibility=context.Length==0?Visibility.Collapsed:Visibility.Visible,Margin=new Thickness(0,8,0,8)};panel.Children.Add(include);
   if(context.Length>0)panel.Children.Add(new TextBox{Text=context,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MaxHeight=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
   SupportAttachment attachment=null;var attachmentLabel=Label(T("Optional: PNG, JPEG or text file, up to 250 KB. Review personal information before attaching.","Tùy chọn: ảnh PNG/JPEG hoặc file chữ, tối đa 250 KB. Kiểm tra thông tin riêng tư trước khi đính kèm."));
   panel.Children.Add(attachmentLabel);var attach=new Button{Content=T("Choose / replace attachment","Chọn / đổi file đính kèm")};panel.Children.Add(attach);
   attach.Click+=delegate{var dialog=new OpenFileDialog{Filter="Images / text|*.png;*.jpg;*.jpeg;*.txt",CheckFileExists=true};if(dialog.ShowDialog(dlg)!=true)return;
    // 256000 bytes is 250 × 1024, the stated limit. On any failure the previous attachment stays
    // in place and the error message replaces the label text.
    try{var info=new FileInfo(dialog.FileName);if(info.Length>256000)throw new IOException(T("Maximum 250 KB.","Tối đa 250 KB."));
     var extension=info.Extension.ToLowerInvariant();if(!new[]{".png",".jpg",".jpeg",".txt"}.Contains(extension))throw new IOException("Unsupported file.");
     // Only .png and .txt get their own types, so .jpg and .jpeg both become image/jpeg. The file
     // bytes are sent base64-encoded.
     attachment=new SupportAttachment{Name=info.Name,Type=extension==".png"?"image/png":extension==".txt"?"text/plain":"image/jpeg",
      Data=Convert.ToBase64String(File.ReadAllBytes(info.FullName))};attachmentLabel.Text=info.Name;}
    catch(Exception ex){attachmentLabel.Text=ex.Message;}};
   var remove=new Button{Content=T("Remove attachment","Bỏ file đính kèm")};remove.Click+=delegate{attachment=null;attachmentLabel.Text="";};panel.Children.Add(remove);
   var status=Label("");dlg.RegisterName("SupportStatus",status);panel.Children.Add(status);
   var submit=new Button{Name="SupportSubmit",Content=T("Submit privately","Gửi riêng"),Margin=new Thickness(0,10,0,0)};dlg.RegisterName(submit.Name,submit);panel.Children.Add(submit);
   // The nonce is kept across retries of unchanged content and replaced only when the fingerprint
   // differs from the last attempt. A failed send retried without edits reuses it, but editing the
   // title first gives a new one.
   string nonce=Guid.NewGuid().ToString("N");string last=null;
   // After trimming, a title under 3 characters or a description under 5 is rejected before
   // anything is sent.
   submit.Click+=async delegate{if(title.Text.Trim().Length<3||text.Text.Trim().Length<5){status.Text=T("Enter a title and description.","Nhập tiêu đề và nội dung nhé.");return;}
    // The attachment's base64 data and the checkbox state are part of the fingerprint, so changing
    // either one counts as new content.
    var fingerprint=title.Text+"\n"+text.Text+"\n"+category.SelectedIndex+"\n"+(attachment==null?"":attachment.Data)+include.IsChecked;
    if(last!=null&&last!=fingerprint)nonce=Guid.NewGuid().ToString("N");last=fingerprint;
    var payload=new SocialPayload{Kind=report?"report":"feedback",Category=values[category.SelectedIndex],Title=title.Text.Trim(),Text=text.Text.Trim(),Nonce=nonce,
     Version=typeof(OnlineSupport).Assembly.GetName().Version.ToString(),Room=room,Target=target,Context=include.IsChecked==true?context:"",Attachment=attachment};
    // The call runs on a worker thread and the await resumes on the dialog's thread. A result
    // without a receipt counts as a failure, so the user can retry.
    submit.IsEnabled=false;try{var result=await Task.Run(()=>client.Call("feedback-submit",payload));if(string.IsNullOrEmpty(result.Receipt))throw new IOException("Receipt missing. Please retry.");
     status.Text=T("Received. Thank you for helping improve VelsaVo.\nReceipt: ","Đã nhận. Cảm ơn bạn giúp VelsaVo tốt hơn.\nMã: ")+result.Receipt;
     // After a success the inputs stay disabled and submit is not turned back on. Only a failure
     // turns submit back on for another try.
     title.IsEnabled=text.IsEnabled=category.IsEnabled=attach.IsEnabled=remove.IsEnabled=false;}catch(Exception ex){status.Text=ex.Message;submit.IsEnabled=true;}};
   dlg.Show();}
 }}
