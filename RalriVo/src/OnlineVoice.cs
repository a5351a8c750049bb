/*
 * Streams room voice over a WebSocket relay, where each state message from the relay names the
 * owner of the current turn. Captured PCM comes in through Encode, is cut into 40 ms Opus frames
 * tagged with the turn GUID and a sequence number, and is queued in a bounded queue shared with
 * JSON control messages. WriteLoop paces and sends that queue. ReadLoop applies state messages
 * under gate and decodes binary packets for the current turn into RoomStereoAudio. Connect must
 * finish before Take or Release send anything, and any transport failure goes through Fail, which
 * ends the session.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
namespace RalriVo {
 internal sealed class OnlineVoice:IDisposable{
  /// <summary>
  /// The voice relay is the appSettings key "VoiceServer" in RalriVo.exe.config.
  /// </summary>
  internal static string RelayAddress=ConfigurationManager.AppSettings["VoiceServer"]??"wss://voice.example/rooms/voice-connect";
  readonly ClientWebSocket socket=new ClientWebSocket();
  readonly string self;readonly Action<OnlineVoiceState> changed;readonly Action ended;
  readonly CancellationTokenSource stop=new CancellationTokenSource();
  /// <summary>
  /// Holds at most 8 items, shared by control messages and audio. When it is full, TryAdd refuses
  /// the item: audio frames are then dropped silently, while a refused control message triggers
  /// Fail.
  /// </summary>
  readonly BlockingCollection<Outgoing> queue=new BlockingCollection<Outgoing>(8);
  readonly object gate=new object();
  readonly RoomStereoAudio audio;
  OpusEncoder encoder;OpusDecoder decoder;
  /// <summary>
  /// turn is the current turn from the relay. encodedTurn and decodedTurn record which turn the
  /// encoder and decoder were built for, so a new turn resets codec state and sequence numbers.
  /// </summary>
  Guid encodedTurn,decodedTurn,turn;
  bool music,own,requested,muted,connected;
  uint seq,lastSeq;uint selectedOutput=uint.MaxValue;
  uint device=uint.MaxValue;int disposed;string transportError="";
  /// <summary>
  /// Sized for the largest frame, 7680 bytes (1920 stereo 16-bit samples per channel). It carries a
  /// partial frame across Encode calls.
  /// </summary>
  byte[] pending=new byte[7680];int pendingCount;
  public bool Connected{get{lock(gate)return connected;}}
  public bool OwnsMic{get{lock(gate)return own;}}
  public double Level{get{return audio.Level;}}
  public string Error{get{return string.IsNullOrEmpty(transportError)?audio.Error:transportError;}}
  public OnlineVoice(string id,Action<OnlineVoiceState> state,Action disconnected){self=id;changed=state;ended=disconnected;
   OpusCodecFactory.AttemptToUseNativeLibrary=false;
   // Picks the capture source: music mode or an explicit input device gets a VoiceAudio capture,
   // and the default device (uint.MaxValue) gets SpeechCapture.
   audio=new RoomStereoAudio(CanCapture,CanPlay,Encode,input=>{
     if(music)return new VoiceAudio(true,input,false,true,uint.MaxValue);
     if(input!=uint.MaxValue)return new VoiceAudio(true,input,false,false,uint.MaxValue);
     return new SpeechCapture();},null,
    format=>new VoiceAudio(false,uint.MaxValue,true,format,selectedOutput));}
  /// <summary>
  /// Capture is allowed only while connected and undisposed, when this client owns the turn, has
  /// requested it, and the token matches the live turn.
  /// </summary>
  bool CanCapture(Guid token){lock(gate)return connected&&own&&requested&&turn==token&&disposed==0;}
  /// <summary>
  /// Playback needs a real turn that this client does not own and is not muted, so a speaker never
  /// hears its own stream.
  /// </summary>
  bool CanPlay(Guid token){lock(gate)return connected&&!own&&!muted&&turn==token&&turn!=Guid.Empty&&disposed==0;}
  public async Task Connect(string ticket){if(ticket==null||ticket.Length!=64)throw new IOException("Invalid voice ticket");
   socket.Options.SetRequestHeader("X-Voice-Ticket",ticket);socket.Options.SetRequestHeader("X-VelsaVo-Version",typeof(OnlineVoice).Assembly.GetName().Version.ToString());socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);
   // The connect gets a 10 second timeout linked to stop. Both loops start only after connected is
   // set, because they depend on it through CanCapture and CanPlay.
   using(var c=CancellationTokenSource.CreateLinkedTokenSource(stop.Token)){c.CancelAfter(10000);await socket.ConnectAsync(new Uri(RelayAddress),c.Token);}lock(gate)connected=true;Task.Run(WriteLoop);Task.Run(ReadLoop);}
  bool QueueControl(string json){return disposed==0&&queue.TryAdd(new Outgoing{Bytes=Encoding.UTF8.GetBytes(json),At=DateTime.UtcNow});}
  /// <summary>
  /// A Take while this client already owns and has requested the turn is ignored. The device and
  /// stereo choice are stored for StartGrantedCapture.
  /// </summary>
  public void Take(uint input,bool stereo){lock(gate){if(!connected||(own&&requested))return;requested=true;device=input;music=stereo;}
   if(!QueueControl("{\"action\":\"take\",\"music\":"+(stereo?"true":"false")+"}"))Fail();}
  public void Release(){lock(gate)requested=false;try{audio.StopCapture();}catch{}
   if(Connected&&!QueueControl("{\"action\":\"release\"}")) Fail();}
  /// <summary>
  /// The playback policy is recomputed straight away, so muting takes effect without waiting for
  /// the next state message.
  /// </summary>
  public void Mute(bool value){lock(gate)muted=value;Guid t;lock(gate)t=turn;audio.SetPlaybackPolicy(t,CanPlay(t));if(value)audio.StopPlayback();}
  public void SelectOutput(uint value){selectedOutput=value;audio.StopPlayback();}
  /// <summary>
  /// Unless the user adjusted it, Volume is pinned to 100 and only VoiceVolume follows value.
  /// </summary>
  public void Volume(int value,bool userAdjusted=false){audio.Volume=userAdjusted?value:100;audio.VoiceVolume=value;}
  public void StartGrantedCapture(){Guid t;uint input;lock(gate){t=turn;input=device;}if(CanCapture(t)&&!audio.CaptureActive)
   try{audio.StartCapture(input,t);}catch{Release();throw;}}
  /// <summary>
  /// Encode always returns true. PCM that arrives outside a capturable turn is discarded.
  /// </summary>
  bool Encode(byte[] pcm){lock(gate){if(!CanCapture(turn))return true;
   // Both modes use 40 ms frames. Music is 1920 samples per channel at 48 kHz stereo (7680 bytes),
   // and speech is 640 samples at 16 kHz mono (1280 bytes).
   int frameBytes=music?7680:1280;int spf=music?1920:640;
   if(encodedTurn!=turn){encodedTurn=turn;seq=0;pendingCount=0;
    encoder=(OpusEncoder)OpusCodecFactory.CreateEncoder(music?48000:16000,music?2:1,music?OpusApplication.OPUS_APPLICATION_AUDIO:OpusApplication.OPUS_APPLICATION_VOIP);
    encoder.Bitrate=music?128000:48000;encoder.UseVBR=false;}
   // Fills pending up to one frame. For example, 1000 bytes of speech leaves 1000 pending, and a
   // further 1000 bytes completes the 1280-byte frame with 720 bytes left over for the next frame.
   for(int offset=0;offset<pcm.Length;){int count=Math.Min(frameBytes-pendingCount,pcm.Length-offset);Buffer.BlockCopy(pcm,offset,pending,pendingCount,count);
    offset+=count;pendingCount+=count;
    if(pendingCount<frameBytes)continue;
    var samples=new short[frameBytes/2];Buffer.BlockCopy(pending,0,samples,0,frameBytes);var data=new byte[1275];
    int encoded=encoder.Encode(samples,0,spf,data,0,data.Length);
    // The packet is 1 mode byte (1 for music), then the 36-character turn GUID as ASCII, then a
    // 4-byte sequence number, then up to 1275 bytes of Opus data. ReadLoop checks this same
    // layout.
    var packet=new byte[41+encoded];packet[0]=(byte)(music?1:0);Buffer.BlockCopy(Encoding.ASCII.GetBytes(turn.ToString()),0,packet,1,36);
    Buffer.BlockCopy(BitConverter.GetBytes(seq++),0,packet,37,4);Buffer.BlockCopy(data,0,packet,41,encoded);
    pendingCount=0;
    queue.TryAdd(new Outgoing{Bytes=packet,Audio=true,Turn=turn,At=DateTime.UtcNow});}
   return true;}}
  async Task WriteLoop(){DateTime deadline=DateTime.MinValue;
   try{while(!stop.IsCancellationRequested){Outgoing item;try{item=await Task.Run(()=>queue.Take(stop.Token));}catch(OperationCanceledException){break;}
    // Audio waits for its pacing deadline. It is skipped if its turn is no longer capturable or it
    // is more than 200 ms old, so a queue backlog cannot turn into added latency.
    if(item.Audio){var delay=deadline-DateTime.UtcNow;if(delay.TotalMilliseconds>0)await Task.Delay(delay,stop.Token);
     if(!CanCapture(item.Turn)||(DateTime.UtcNow-item.At).TotalMilliseconds>200)continue;
     deadline=NextAudioDeadline(deadline,DateTime.UtcNow);}
    // Each send has its own 5 second timeout. Any exception ends the loop through Fail("send").
    using(var c=CancellationTokenSource.CreateLinkedTokenSource(stop.Token)){c.CancelAfter(5000);await socket.SendAsync(new ArraySegment<byte>(item.Bytes),item.Audio?WebSocketMessageType.Binary:WebSocketMessageType.Text,true,c.Token);}
   }}catch{Fail("send");}}
  internal static DateTime NextAudioDeadline(DateTime previous,DateTime now){
   if(previous==DateTime.MinValue)return now.AddMilliseconds(40);
   // Spaces frames 40 ms apart and never schedules closer than 20 ms from now. For example, with
   // previous at T and now at T+30, the next deadline T+40 is earlier than T+50, so T+50 is
   // returned.
   var next=previous.AddMilliseconds(40);return next<now.AddMilliseconds(20)?now.AddMilliseconds(20):next;}
  async Task ReadLoop(){var chunk=new byte[8192];
   while(!stop.IsCancellationRequested){try{int length=0;WebSocketReceiveResult result;while(true){if(length==chunk.Length)throw new IOException();
     result=await socket.ReceiveAsync(new ArraySegment<byte>(chunk,length,chunk.Length-length),stop.Token);
     if(result.MessageType==WebSocketMessageType.Close){Fail("close-"+(result.CloseStatus.HasValue?((int)result.CloseStatus.Value).ToString():"none"));return;}
     length+=result.Count;if(result.EndOfMessage)break;}
    if(result.MessageType==WebSocketMessageType.Text){OnlineVoiceState state;using(var stream=new MemoryStream(chunk,0,length))state=(OnlineVoiceState)new DataContractJsonSerializer(typeof(OnlineVoiceState)).ReadObject(stream);
     Guid parsedTurn;
     // Owner and Name must be present and at most 20 characters long, and Turn must be empty or a
     // GUID. Any other text message fails the connection.
     if(state==null||state.Type!="state"||state.Owner==null||state.Owner.Length>20||state.Name==null||state.Name.Length>20||
      (!string.IsNullOrEmpty(state.Turn)&&!Guid.TryParse(state.Turn,out parsedTurn)))throw new IOException();
     var parsed=string.IsNullOrEmpty(state.Turn)?Guid.Empty:new Guid(state.Turn);
     // Reconnecting suppresses ownership even when this client is the named owner. Losing
     // ownership also clears requested, so a later Take is not ignored.
     lock(gate){turn=parsed;own=state.Owner==self&&!state.Reconnecting;music=state.Music;if(!own)requested=false;}
     if(!own)audio.StopCapture();
     audio.SetPlaybackPolicy(parsed,CanPlay(parsed));
     changed(state);continue;}
    // Enforces the packet layout written by Encode: at least 1 byte of Opus data after the 41-byte
    // header, at most 1275 bytes of Opus data, and a mode byte of 0 or 1.
    if(length<42||length>41+1275||chunk[0]>1)throw new IOException();
    Guid token;if(!Guid.TryParse(Encoding.ASCII.GetString(chunk,1,36),out token)||!CanPlay(token))continue;
    bool stereo=chunk[0]==1;uint packetSeq=BitConverter.ToUInt32(chunk,37);
    // The first packet of a new turn rebuilds the decoder and accepts whatever sequence number it
    // carries. After that, packets that are repeated or older than the last one are dropped.
    if(decodedTurn!=token){decodedTurn=token;lastSeq=0;decoder=(OpusDecoder)OpusCodecFactory.CreateDecoder(stereo?48000:16000,stereo?2:1);}
    else if(packetSeq<=lastSeq)continue;
    lastSeq=packetSeq;
    var samples=new short[stereo?3840:640];
    int decoded=decoder.Decode(chunk,41,length-41,samples,0,stereo?1920:640,false);
    // Each packet must decode to exactly one 40 ms frame.
    if(decoded!=(stereo?1920:640))throw new IOException();
    var pcm=new byte[samples.Length*2];Buffer.BlockCopy(samples,0,pcm,0,pcm.Length);
    audio.Receive(token,pcm,stereo);
   }catch{Fail("receive");break;}}}
  /// <summary>
  /// Only the caller that finds connected still true invokes ended, so a failure in both loops
  /// reports the disconnect once.
  /// </summary>
  void Fail(string reason = "queue"){transportError="Voice: "+reason;bool wasConnected;lock(gate){wasConnected=connected;connected=own=requested=false;}stop.Cancel();socket.Abort();audio.SetPlaybackPolicy(Guid.Empty,false);if(wasConnected)ended();}
  /// <summary>
  /// The Interlocked exchange makes a second Dispose a no-op. Errors while disposing audio are
  /// swallowed so that the socket is still disposed.
  /// </summary>
  public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;lock(gate)connected=own=requested=false;stop.Cancel();socket.Abort();try{audio.Dispose();}catch{}socket.Dispose();}
  sealed class Outgoing{public byte[] Bytes;public bool Audio;public Guid Turn;public DateTime At;}
  sealed class SpeechCapture:IAudioCapture,IDisposable{
   readonly VoiceDsp dsp;readonly VoiceAudio reference;
   /// <summary>
   /// If creating the VoiceDsp throws, the reference stream is disposed before the exception
   /// propagates.
   /// </summary>
   public SpeechCapture(){reference=new VoiceAudio(false);try{reference.KeepAlive();dsp=new VoiceDsp(true);}catch{reference.Dispose();throw;}}
   /// <summary>
   /// Keeps the reference stream alive on every poll, while VoiceDsp delivers the captured frames.
   /// </summary>
   public void Poll(Action<byte[]> frame){reference.KeepAlive();dsp.Poll(frame);}
   public void Dispose(){dsp.Dispose();reference.Dispose();}}
 }
}
