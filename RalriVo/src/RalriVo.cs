/*
 * Provides a WPF converter for chat bubble widths, a per-user encrypted store for a single session
 * token, and a tracker that compares successive room member lists to log who entered and who left.
 * The token store and the tracker share no state. The tracker needs the full member list on every
 * update, and its first update after a reset only records a starting list.
 */
using Concentus;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Security.Principal;
using System.Reflection.Emit;





namespace RalriVo {
public sealed class BubbleWidth : IValueConverter {
 /// <summary>
 /// Takes 78% of the bound width with a floor of 160, so 300 gives 234 and 150 gives 160; the value
 /// must be a boxed double or the cast throws.
 /// </summary>
 public object Convert(object value, Type type, object parameter, CultureInfo culture) { return Math.Max(160, (double)value * 0.78); }
 public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
}

// 再起動を跨ぐ認証状態は、他のWindowsユーザーから容易に読めない範囲へ暗号化する。
internal sealed class RememberedSession {
 internal RememberedSession(string file) { path = file; }
 /// <summary>
 /// Any of these clears the stored file and returns null: a size outside 1 to 16384 bytes, a
 /// decryption failure, invalid UTF-8 (the throwing encoder rejects it), or text outside 1 to 4096
 /// characters. The decrypted bytes are zeroed after decoding.
 /// </summary>
 internal string Load() { try { if (!File.Exists(path)) return null; var fi=new FileInfo(path); if(fi.Length<1||fi.Length>16384){Clear();return null;} var cipher=File.ReadAllBytes(path); byte[] plain=ProtectedData.Unprotect(cipher,Entropy,DataProtectionScope.CurrentUser); try { var t=new UTF8Encoding(false,true).GetString(plain); if(t.Length<1||t.Length>4096){Clear();return null;} return t; } finally { Array.Clear(plain,0,plain.Length); } } catch { Clear(); return null; } }
 /// <summary>
 /// Ciphertext is written to a .tmp sibling and then replaces or is moved over the target. The
 /// finally block zeroes the plaintext and deletes any leftover .tmp.
 /// </summary>
 internal void Save(string token) { if(string.IsNullOrEmpty(token)||token.Length>4096) throw new InvalidDataException(); var plain=Encoding.UTF8.GetBytes(token); var tmp=path+".tmp"; try { var cipher=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(tmp,cipher); if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); } finally { Array.Clear(plain,0,plain.Length); if(File.Exists(tmp)) File.Delete(tmp); } }
 internal void Clear() { if(File.Exists(path)) File.Delete(path); if(File.Exists(path+".tmp")) File.Delete(path+".tmp"); }
 /// <summary>
 /// Save and Load must use the same entropy; with a different value, saved tokens fail to decrypt
 /// and get cleared.
 /// </summary>
 readonly string path; static readonly byte[] Entropy=Encoding.UTF8.GetBytes("VelsaVo.RememberedSession.v1");
}

public sealed class RoomPresenceActivity {
 public DateTime Utc = DateTime.UtcNow;
 public bool Entered;
 public RoomMember[] Members;
}

public sealed class RoomActivityTracker {
 readonly Dictionary<string,RoomMember> previous=new Dictionary<string,RoomMember>();
 public readonly List<RoomPresenceActivity> Events=new List<RoomPresenceActivity>();
 string room; bool initialized;
 public void Clear() { previous.Clear(); Events.Clear(); room=null; initialized=false; }
 public bool Update(string roomId,bool joined,RoomMember[] members,string self) {
  // Leaving returns whether any events existed before clearing them; a different room id resets
  // the starting list.
  if(!joined){bool had=Events.Count>0;Clear();return had;} if(room!=roomId) Clear(); room=roomId;
  // Duplicate ids collapse to the first entry, and a Copy() of it is stored.
  var current=members.GroupBy(m=>m.Id).ToDictionary(g=>g.Key,g=>g.First().Copy());
  // The first update only seeds the starting list and reports no change.
  if(!initialized){initialized=true;foreach(var kv in current)previous[kv.Key]=kv.Value;return false;}
  var entered=current.Values.Where(m=>!previous.ContainsKey(m.Id)&&m.Id!=self).ToArray();
  var left=previous.Values.Where(m=>!current.ContainsKey(m.Id)&&m.Id!=self).ToArray();
  // Departures are logged before arrivals, and self is never logged.
  Add(left,false);Add(entered,true);previous.Clear();foreach(var kv in current)previous[kv.Key]=kv.Value;
  return entered.Length>0||left.Length>0;
 }
 void Add(RoomMember[] people,bool entered) {
  if(people.Length==0)return;
  // More than three people moving in one direction become one grouped event; otherwise each person
  // gets an event. Only the newest 60 events are kept.
  if(people.Length>3) Events.Add(new RoomPresenceActivity{Entered=entered,Members=people});
  else foreach(var p in people) Events.Add(new RoomPresenceActivity{Entered=entered,Members=new[]{p}});
  while(Events.Count>60)Events.RemoveAt(0);
 }
}
}
