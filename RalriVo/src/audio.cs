/*
 * Wraps the Windows waveIn/waveOut API for 16-bit PCM voice capture and playback, plus helpers
 * that smooth, measure and order audio levels. VoiceAudio opens the devices, keeps four unmanaged
 * buffers per direction, and hands recorded frames to a callback in Poll. Outgoing frames pass
 * through a VoicePlaybackQueue and go to whichever output buffer the device has released.
 * PlaybackLevelOrder stores a level for each written buffer, so PlaybackLevel can report the level
 * of the buffer that is currently playing. Callers poll and pump this class; no winmm callback is
 * registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RalriVo {
  /// <summary>
  /// Smooths a 0–100 level toward a target with an exponential step scaled by the elapsed time.
  /// </summary>
  public sealed class VoiceLevelMeter {
    public double Value {get; private set;}
    /// <summary>
    /// Target is forced into 0..100, with NaN or infinity treated as 0. A non-positive or
    /// non-finite elapsed time leaves the value unchanged.
    /// </summary>
    public double Update(double target,double seconds){
      if(Double.IsNaN(target)||Double.IsInfinity(target))target=0;
      target=Math.Max(0,Math.Min(100,target));
      if(Double.IsNaN(seconds)||Double.IsInfinity(seconds)||seconds<=0)return Value;
      // Capping the step at 0.25 s keeps one late call from jumping straight to the target.
      seconds=Math.Min(seconds,.25);
      // Rising uses a 35 ms constant and falling uses 180 ms. For example, from 0 toward 100 over
      // 0.035 s the value becomes 100*(1-e^-1), about 63.2.
      double timeConstant=target>Value?.035:.18;
      Value+=(target-Value)*(1-Math.Exp(-seconds/timeConstant));
      // Snaps tiny residues to zero so the exponential decay actually reaches silence.
      if(Value<.05)Value=0;
      return Value;
    }
    public void Reset(){Value=0;}
  }
  public sealed class VoiceInputDevice {
    public uint Id;
    public string Name;
    /// <summary>
    /// Matching is case-insensitive, covering several loopback device names, including non-English
    /// ones. A null name is treated as empty.
    /// </summary>
    public static bool IsStereoMix(string name){string n=(name??"").ToLowerInvariant();return n.Contains("stereo mix")||n.Contains("what u hear")||n.Contains("what you hear")||n.Contains("wave out mix")||n.Contains("stereomix")||n.Contains("立体声混音")||n.Contains("立體聲混音");}
  }
  public sealed class VoiceSignal {
    public double Db, Peak, ClippedPercent; public DateTime Updated;
    /// <summary>
    /// Expects little-endian 16-bit samples. Null, empty or odd-length buffers leave the previous
    /// readings untouched.
    /// </summary>
    public void Inspect(byte[] pcm){ if(pcm==null||pcm.Length==0||(pcm.Length&1)!=0)return; double sum=0,peak=0; int clipped=0,n=pcm.Length/2;
      // A sample counts as near clipping when its magnitude is 32760 or more, just under the
      // 16-bit limit.
      for(int i=0;i<pcm.Length;i+=2){int v=(short)(pcm[i]|(pcm[i+1]<<8));double a=Math.Abs(v/32768.0);sum+=a*a;peak=Math.Max(peak,a);if(v>=32760||v<=-32760)clipped++;}
      // RMS is expressed in dBFS with a floor of -96, and digital silence reports -96 directly.
      // For example, an RMS of 0.1 gives -20 dBFS.
      Db=sum==0?-96:Math.Max(-96,20*Math.Log10(Math.Sqrt(sum/n))); Peak=peak; ClippedPercent=100.0*clipped/n; Updated=DateTime.UtcNow; }
    /// <summary>
    /// Readings older than two seconds, or never taken, are reported as stale instead of shown.
    /// </summary>
    public string Describe(){if(Updated==default(DateTime)||(DateTime.UtcNow-Updated).TotalSeconds>2)return "no recent samples";return Db.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+" dBFS; peak "+(100*Peak).ToString("F0",System.Globalization.CultureInfo.InvariantCulture)+"%; near clipping "+ClippedPercent.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)+"%";}
  }
  /// <summary>
  /// A FIFO of copied frames waiting for a free device buffer, bounded to four frames' worth of
  /// bytes.
  /// </summary>
  public sealed class VoicePlaybackQueue {
    int bytes; readonly int frameBytes; readonly int alignment;
    readonly System.Collections.Generic.Queue<byte[]> pending=new System.Collections.Generic.Queue<byte[]>();
    /// <summary>
    /// A frame is 40 ms of audio: 48000 Hz * 4 bytes * 0.04 = 7680, or 16000 Hz * 2 bytes * 0.04 =
    /// 1280. Alignment is one sample frame.
    /// </summary>
    public VoicePlaybackQueue(bool stereo48=false){frameBytes=stereo48?7680:1280;alignment=stereo48?4:2;}
    public int PendingBytes{get{return bytes;}}
    /// <summary>
    /// Rejects empty, oversized and misaligned frames, and any frame that would push the total past
    /// four frames. The mask test works because alignment is a power of two. The clone keeps later
    /// changes by the caller out of the queue.
    /// </summary>
    public bool Add(byte[] frame){if(frame==null||frame.Length==0||frame.Length>frameBytes||(frame.Length&(alignment-1))!=0||bytes+frame.Length>frameBytes*4)return false;pending.Enqueue((byte[])frame.Clone());bytes+=frame.Length;return true;}
    /// <summary>
    /// Frames leave in order, and only after write accepts them, so a refused frame stays at the
    /// head for the next pump.
    /// </summary>
    public void Pump(System.Func<byte[],bool> write){while(pending.Count>0){byte[] frame=pending.Peek();if(!write(frame))return;pending.Dequeue();bytes-=frame.Length;}}
    public void Clear(){pending.Clear();bytes=0;}
  }
  /// <summary>
  /// Tracks one level per device buffer slot, stamped with an increasing sequence, so the oldest
  /// still-queued slot can be identified.
  /// </summary>
  public sealed class PlaybackLevelOrder {
    readonly long[] sequence;
    readonly double[] levels;
    long next;
    public PlaybackLevelOrder(int slots) {
      if(slots<1) throw new ArgumentOutOfRangeException("slots");
      sequence=new long[slots];
      levels=new double[slots];
    }
    public void Submit(int slot,byte[] pcm) {
      // The loop bound skips a trailing odd byte.
      double sum=0;for(int i=0;i+1<pcm.Length;i+=2){double v=(short)(pcm[i]|(pcm[i+1]<<8))/32768.0;sum+=v*v;}
      // RMS is scaled by 350 and capped at 100. For example, an RMS of 0.1 gives a level of 35.
      levels[slot]=Math.Min(100,Math.Sqrt(sum/Math.Max(1,pcm.Length/2))*350);
      // Pre-increment keeps every stamp at 1 or more, so 0 marks a slot that has never been
      // submitted.
      sequence[slot]=++next;
    }
    /// <summary>
    /// Returns the level of the earliest-submitted slot that the predicate still reports as queued,
    /// which is the buffer the device plays first. With nothing queued it returns 0.
    /// </summary>
    public double Current(Func<int,bool> queued) {
      long best=Int64.MaxValue;
      double value=0;
      for(int i=0;i<sequence.Length;i++)
        if(sequence[i]>0 && sequence[i]<best && queued(i)) {
          best=sequence[i];
          value=levels[i];
        }
      return value;
    }
  }
  public sealed class VoiceAudio : IAudioCapture,IAudioOutput,IDisposable,IAudioLevelOutput {
    const string Library="winmm.dll"; static readonly uint HeaderSize=(uint)Marshal.SizeOf(typeof(Header));
    IntPtr input, output; bool disposed;
    readonly VoicePlaybackQueue pending; readonly int frameBytes;
    public readonly bool Stereo48;
    /// <summary>
    /// Mirrors WAVEFORMATEX, with Pack=2 matching its 2-byte packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=2)] struct Format { public ushort Tag,Channels;public uint Rate,Average;public ushort Align,Bits,Extra; }
    /// <summary>
    /// Mirrors WAVEHDR. In Flags, bit 1 is done, bit 2 is prepared and 0x10 is in queue.
    /// </summary>
    struct Header { public IntPtr Data; public uint Length,Recorded; public UIntPtr User; public uint Flags,Loops; public IntPtr Next; public UIntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct InputCaps { public ushort Manufacturer,Product;public uint Version;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Name;public uint Formats;public ushort Channels,Reserved; }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct OutputCaps { public ushort Manufacturer,Product;public uint Version;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Name;public uint Formats;public ushort Channels,Reserved;public uint Support; }
    [DllImport("winmm.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint waveInGetDevCapsW(UIntPtr device,out InputCaps caps,uint size);
    [DllImport("winmm.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint waveOutGetDevCapsW(UIntPtr device,out OutputCaps caps,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInOpen(out IntPtr handle,uint device,ref Format format,UIntPtr callback,UIntPtr instance,uint flags);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutOpen(out IntPtr handle,uint device,ref Format format,UIntPtr callback,UIntPtr instance,uint flags);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInPrepareHeader(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInUnprepareHeader(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInAddBuffer(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveInClose(IntPtr handle);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutPrepareHeader(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutUnprepareHeader(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutWrite(IntPtr handle,IntPtr header,uint size);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutReset(IntPtr handle);
    [DllImport("winmm.dll",SetLastError=true)] static extern uint waveOutClose(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] public static extern uint waveOutGetNumDevs();
    /// <summary>
    /// Output devices reuse the VoiceInputDevice type. Devices whose capability query fails are
    /// skipped, so Id is the winmm index, not the list position.
    /// </summary>
    public static VoiceInputDevice[] OutputDevices(){var list=new System.Collections.Generic.List<VoiceInputDevice>();for(uint i=0;i<waveOutGetNumDevs();i++){OutputCaps caps;if(waveOutGetDevCapsW(new UIntPtr(i),out caps,(uint)Marshal.SizeOf(typeof(OutputCaps)))==0)list.Add(new VoiceInputDevice{Id=i,Name=caps.Name});}return list.ToArray();}
    public static VoiceInputDevice[] InputDevices(){var list=new System.Collections.Generic.List<VoiceInputDevice>();for(uint i=0;i<waveInGetNumDevs();i++){InputCaps caps;if(waveInGetDevCapsW(new UIntPtr(i),out caps,(uint)Marshal.SizeOf(typeof(InputCaps)))==0)list.Add(new VoiceInputDevice{Id=i,Name=caps.Name});}return list.ToArray();}
    /// <summary>
    /// Averages and alignments are consistent with the format: 48000*4 = 192000 and 16000*2 =
    /// 32000.
    /// </summary>
    static Format Pcm(bool stereo48=false){return new Format{Tag=1,Channels=(ushort)(stereo48?2:1),Rate=(uint)(stereo48?48000:16000),Average=(uint)(stereo48?192000:32000),Align=(ushort)(stereo48?4:2),Bits=16};}
    static void Check(uint result,string operation){if(result!=0)throw new InvalidOperationException(operation+" unavailable (Windows audio error "+result+"). Check microphone permission and the default audio devices.");}
    /// <summary>
    /// Flag 1 is WAVE_FORMAT_QUERY on the wave mapper (uint.MaxValue), so the results only report
    /// whether 16 kHz mono is supported, and no handle is opened. A result of 0 means supported.
    /// </summary>
    public static string Probe(){var format=Pcm();IntPtr unused;uint inputResult=waveInOpen(out unused,uint.MaxValue,ref format,UIntPtr.Zero,UIntPtr.Zero,1);uint outputResult=waveOutOpen(out unused,uint.MaxValue,ref format,UIntPtr.Zero,UIntPtr.Zero,1);return "Input devices: "+waveInGetNumDevs()+"; output devices: "+waveOutGetNumDevs()+"; 16 kHz PCM format query input="+inputResult+", output="+outputResult+". No microphone opened.";}
    sealed class Buffer { public IntPtr Data,Header; }
    readonly List<Buffer> inputs=new List<Buffer>(), outputs=new List<Buffer>();
    readonly VoiceCaptureOrder captureOrder=new VoiceCaptureOrder(4);
    readonly PlaybackLevelOrder playbackLevels=new PlaybackLevelOrder(4);
    /// <summary>
    /// The header starts with zero flags and a full-frame length. It and the data block live in
    /// unmanaged memory so the device can keep using them between calls.
    /// </summary>
    Buffer Allocate(){Buffer b=new Buffer{Data=Marshal.AllocHGlobal(frameBytes),Header=Marshal.AllocHGlobal((int)HeaderSize)};Marshal.StructureToPtr(new Header{Data=b.Data,Length=(uint)frameBytes},b.Header,false);return b;}
    public VoiceAudio():this(true){}
    public VoiceAudio(bool capture):this(capture,uint.MaxValue,true,false,uint.MaxValue){}
    /// <summary>
    /// The output is opened before the input. Any failure disposes the partly built object before
    /// rethrowing, and Release copes with buffers that were allocated but never prepared.
    /// </summary>
    public VoiceAudio(bool capture,uint inputDevice,bool playback,bool stereo48=false,uint outputDevice=uint.MaxValue){Stereo48=stereo48;frameBytes=stereo48?7680:1280;pending=new VoicePlaybackQueue(stereo48);try{Format format=Pcm(stereo48);if(playback)Check(waveOutOpen(out output,outputDevice,ref format,UIntPtr.Zero,UIntPtr.Zero,0),"Speaker");if(capture)Check(waveInOpen(out input,inputDevice,ref format,UIntPtr.Zero,UIntPtr.Zero,0),"Audio input");
      // Input buffers are queued to the device at once so recording can start. Output buffers are
      // only prepared, and are filled later by TryWrite.
      for(int i=0;i<4;i++){if(capture){Buffer b=Allocate();inputs.Add(b);Check(waveInPrepareHeader(input,b.Header,HeaderSize),"Input buffer");Check(waveInAddBuffer(input,b.Header,HeaderSize),"Input queue");}if(playback){Buffer b=Allocate();outputs.Add(b);Check(waveOutPrepareHeader(output,b.Header,HeaderSize),"Playback buffer");}}
      if(capture)Check(waveInStart(input),"Input start");}catch{Dispose();throw;}}
    /// <summary>
    /// The callback passed to Drain reports true once a finished buffer is consumed and requeued,
    /// and false to stop the drain.
    /// </summary>
    public void Poll(Action<byte[]> frame){if(disposed||inputs.Count==0)return;
      captureOrder.Drain(delegate(int index){
        if(disposed) return false;
        Buffer b=inputs[index]; Header h=(Header)Marshal.PtrToStructure(b.Header,typeof(Header));
        // Without the done flag the device still owns this buffer.
        if((h.Flags&1)==0) return false;
        int n=(int)Math.Min(frameBytes,h.Recorded);
        // If frame disposed this object, the buffers are already freed, so the code returns before
        // touching the header again.
        if(n>0){byte[] data=new byte[n];Marshal.Copy(b.Data,data,0,n);frame(data);if(disposed)return false;}
        // Clearing every flag except prepared lets the header be requeued without another prepare
        // call.
        h.Recorded=0;h.Flags=h.Flags&2;h.Length=(uint)frameBytes;Marshal.StructureToPtr(h,b.Header,false);
        Check(waveInAddBuffer(input,b.Header,HeaderSize),"Microphone requeue");
        return true;
      });
    }
    /// <summary>
    /// Pumping before adding gives older queued frames the first free buffers. A full or invalid
    /// queue drops the frame and returns false.
    /// </summary>
    public bool Play(byte[] frame){if(disposed)return false;Pump();if(!pending.Add(frame))return false;Pump();return true;}
    public void Pump(){if(!disposed)pending.Pump(TryWrite);}
    /// <summary>
    /// A slot counts as playing only while its header carries the in-queue flag.
    /// </summary>
    public double PlaybackLevel{get{if(disposed)return 0;return playbackLevels.Current(i=>i<outputs.Count && (((Header)Marshal.PtrToStructure(outputs[i].Header,typeof(Header))).Flags&0x10)!=0);}}
    /// <summary>
    /// The count is queued device buffers plus pending bytes rounded up to whole frames. For
    /// example, 1281 pending bytes count as 2 frames.
    /// </summary>
    public int BufferedFrames{get{if(disposed)return 0;int queued=0;foreach(Buffer b in outputs){Header h=(Header)Marshal.PtrToStructure(b.Header,typeof(Header));if((h.Flags&0x10)!=0)queued++;}return queued+((pending.PendingBytes+frameBytes-1)/frameBytes);}}
    /// <summary>
    /// When nothing is pending and no buffer is queued, one frame of zeros (40 ms of silence) is
    /// written to keep the output fed.
    /// </summary>
    public void KeepAlive(){if(disposed)return;Pump();if(pending.PendingBytes!=0)return;foreach(Buffer b in outputs){Header h=(Header)Marshal.PtrToStructure(b.Header,typeof(Header));if((h.Flags&0x10)!=0)return;}TryWrite(new byte[frameBytes]);}
    /// <summary>
    /// Uses the first buffer the device is not holding. Add limits frames to frameBytes, so the
    /// copy fits. Returns false when all four buffers are queued.
    /// </summary>
    bool TryWrite(byte[] frame){foreach(Buffer b in outputs){Header h=(Header)Marshal.PtrToStructure(b.Header,typeof(Header));if((h.Flags&0x10)==0){Marshal.Copy(frame,0,b.Data,frame.Length);h.Length=(uint)frame.Length;h.Flags=h.Flags&2;Marshal.StructureToPtr(h,b.Header,false);Check(waveOutWrite(output,b.Header,HeaderSize),"Playback");playbackLevels.Submit(outputs.IndexOf(b),frame);return true;}}return false;}
    /// <summary>
    /// The resets come first so the device releases queued buffers, which lets unprepare succeed
    /// before memory is freed and handles are closed. The disposed flag makes repeat calls do
    /// nothing.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;pending.Clear();if(input!=IntPtr.Zero)waveInReset(input);if(output!=IntPtr.Zero)waveOutReset(output);Release(inputs,input,true);Release(outputs,output,false);if(input!=IntPtr.Zero)waveInClose(input);if(output!=IntPtr.Zero)waveOutClose(output);input=output=IntPtr.Zero;}
    /// <summary>
    /// Memory is freed only after a successful unprepare, or when the header was never prepared, so
    /// the device never keeps a pointer to freed memory.
    /// </summary>
    void Release(List<Buffer> buffers,IntPtr device,bool capture){foreach(Buffer b in buffers){Header h=(Header)Marshal.PtrToStructure(b.Header,typeof(Header));uint result=(h.Flags&2)!=0?(capture?waveInUnprepareHeader(device,b.Header,HeaderSize):waveOutUnprepareHeader(device,b.Header,HeaderSize)):0;if(result==0){Marshal.FreeHGlobal(b.Data);Marshal.FreeHGlobal(b.Header);}}buffers.Clear();}
  }
}
