/*
 * Sends the composer's draft to the online room and matches the outcome to the window's connection
 * state. A busy flag allows one send at a time, and the session, text and epoch are captured first
 * so a reply arriving after the window closes or the epoch changes is ignored. On failure the
 * draft is kept and the code shows maintenance, a server message or a reconnect notice.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Web.WebView2.Core;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Ocr;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RalriVo {
 internal sealed partial class OnlineRoomsWindow : Window {
  async Task Send(){
   if(busy||session==null||roomRestricted||rulesPending||string.IsNullOrWhiteSpace(draft.Text))return;
   busy=true;send.IsEnabled=false;
   // If epoch differs after the await, the reply belongs to an earlier connection and is dropped.
   string s=session,t=draft.Text;int e=epoch;
   try{
    var r=await Request("send",new OnlineRoomPayload{Session=s,Text=t,Style=OnlineTextStyle.From(composerStyle),Nonce=Guid.NewGuid().ToString("N")});
    if(closed||e!=epoch)return;
    // A reply without Sent goes to the generic catch, which reconnects.
    if(!r.Sent)throw new IOException();
    // The draft is cleared only if it was not edited during the await, so newer typing survives.
    if(draft.Text==t)draft.Clear();
    // Poll runs inside the try, so if it fails the message is also reported as unconfirmed.
    await Poll();
   }
   catch(OnlineRoomRequestException x){
    if(!closed&&e==epoch){
     // Statuses 400, 403, 428 and 429 show the server's message without reconnecting; any other
     // status reconnects.
     if(x.Maintenance)Maintenance();
     else if(x.Status==400||x.Status==403||x.Status==428||x.Status==429)status.Text=x.Message;
     else{Reconnecting();status.Text=T("Message not confirmed. Draft kept; reconnecting. Check before sending again.","Chưa xác nhận gửi. Giữ nội dung và tự nối lại; kiểm tra trước khi gửi lại.");}
    }
   }
   catch{
    if(!closed&&e==epoch){
     Reconnecting();
     status.Text=T("Message not confirmed. Draft kept; reconnecting. Check before sending again.","Chưa xác nhận gửi. Giữ nội dung và tự nối lại; kiểm tra trước khi gửi lại.");
    }
   }
   finally{busy=false;if(!closed)send.IsEnabled=reconnectFailures==0&&!roomRestricted&&!rulesPending;}
  }
 }
}
