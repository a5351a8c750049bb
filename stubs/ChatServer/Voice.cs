// Stands in for the product's voice relay, which cannot be had: the WebSocket /rooms/voice-connect on its
// own loopback port (Mono's HttpListener cannot accept WebSockets, so a TcpListener answers the upgrade and
// WebSocketProtocol runs the socket). A room member connects with the ticket that voice-ticket issued; one
// mic per room with a waiting queue, state frames filled for each member, and the mic owner's audio
// forwarded unchanged to the rest of the room.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed partial class ChatServer
    {
        const int AcceptSeconds=15;
        sealed class Voice { internal string Session,Room,Account; internal WebSocket Socket; internal readonly object Writing=new object(); }
        sealed class Mic
        {
            internal Voice Owner,Offered; internal Guid Turn; internal bool Music; internal DateTime OfferEnds;
            internal readonly List<Voice> Queue=new List<Voice>();
        }
        readonly List<Voice> voices=new List<Voice>();
        readonly Dictionary<string,Mic> mics=new Dictionary<string,Mic>();
        TcpListener relay; Timer offers;
        /// <summary>The ws:// address of the voice relay, for RalriVo's VoiceServer setting.</summary>
        public string VoiceAddress { get; private set; }

        void StartVoice(int port)
        {
            relay=new TcpListener(IPAddress.Loopback,port);relay.Start();
            VoiceAddress="ws://127.0.0.1:"+((IPEndPoint)relay.LocalEndpoint).Port+"/rooms/voice-connect";
            new Thread(()=>{while(true){TcpClient tcp;try{tcp=relay.AcceptTcpClient();}catch{return;}new Thread(()=>Connect(tcp)){IsBackground=true}.Start();}}){IsBackground=true,Name="ChatServer voice"}.Start();
            offers=new Timer(delegate{lock(gate)foreach(var room in mics.Where(m=>m.Value.Offered!=null).Select(m=>m.Key).ToArray())Expire(room);},null,1000,1000);
        }
        void StopVoice()
        {
            if(relay==null)return;
            relay.Stop();offers.Dispose();
            lock(gate)foreach(var voice in voices.ToArray())voice.Socket.Abort();
        }

        void Connect(TcpClient tcp)
        {
            Voice voice=null;
            try
            {
                var stream=tcp.GetStream();
                string[] head=Head(stream);
                var headers=head.Skip(1).Select(h=>h.Split(new[]{':'},2)).Where(h=>h.Length==2).ToDictionary(h=>h[0].Trim(),h=>h[1].Trim(),StringComparer.OrdinalIgnoreCase);
                string key,ticket;
                if(!head[0].StartsWith("GET /rooms/voice-connect ")||!headers.TryGetValue("Sec-WebSocket-Key",out key)){Answer(stream,"404 Not Found");return;}
                lock(gate)
                {
                    Session session=headers.TryGetValue("X-Voice-Ticket",out ticket)&&ticket.Length==64?sessions.Values.FirstOrDefault(s=>s.Ticket==ticket):null;
                    if(session==null){Answer(stream,"401 Unauthorized");return;}
                    // A ticket opens one connection.
                    session.Ticket=null;
                    string accept;using(var sha=SHA1.Create())accept=Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    Answer(stream,"101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept);
                    voice=new Voice{Session=session.Id,Room=session.Room,Account=session.Account,Socket=WebSocketProtocol.CreateFromStream(stream,true,null,TimeSpan.FromSeconds(30))};
                    EndVoice(session.Id);
                    voices.Add(voice);
                    if(!mics.ContainsKey(voice.Room))mics[voice.Room]=new Mic();
                    Broadcast(voice.Room);
                }
                var buffer=new byte[8192];
                while(true)
                {
                    int length=0;WebSocketReceiveResult result;
                    do
                    {
                        if(length==buffer.Length)throw new IOException("Frame too large.");
                        result=voice.Socket.ReceiveAsync(new ArraySegment<byte>(buffer,length,buffer.Length-length),CancellationToken.None).Result;
                        length+=result.Count;
                    }
                    while(!result.EndOfMessage&&result.MessageType!=WebSocketMessageType.Close);
                    if(result.MessageType==WebSocketMessageType.Close)break;
                    lock(gate)
                    {
                        if(!voices.Contains(voice))break;
                        if(result.MessageType==WebSocketMessageType.Text)Act(voice,Read<VoiceAction>(Encoding.UTF8.GetString(buffer,0,length)));
                        else if(mics[voice.Room].Owner==voice&&length>41)
                        {
                            var packet=new byte[length];Buffer.BlockCopy(buffer,0,packet,0,length);
                            foreach(var other in voices.Where(v=>v.Room==voice.Room&&v!=voice))Send(other,packet,WebSocketMessageType.Binary);
                        }
                    }
                }
            }
            catch{}
            finally
            {
                if(voice!=null)lock(gate)Leave(voice);
                tcp.Close();
            }
        }
        static string[] Head(Stream stream)
        {
            var head=new List<byte>();
            while(head.Count<8192&&!(head.Count>=4&&head[head.Count-4]=='\r'&&head[head.Count-3]=='\n'&&head[head.Count-2]=='\r'&&head[head.Count-1]=='\n'))
            {int b=stream.ReadByte();if(b<0)throw new IOException("Closed.");head.Add((byte)b);}
            return Encoding.ASCII.GetString(head.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
        }
        static void Answer(Stream stream,string status){byte[] bytes=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+"\r\n"+(status.StartsWith("101")?"":"Content-Length: 0\r\n")+"\r\n");stream.Write(bytes,0,bytes.Length);}

        /// <summary>take: the free mic (or the one offered to this member), else a place in the queue; release: gives up the mic or the place.</summary>
        void Act(Voice voice,VoiceAction action)
        {
            Mic mic=mics[voice.Room];
            if(action.Action=="take")
            {
                if(mic.Owner==voice)return;
                if(mic.Owner==null&&(mic.Offered==null||mic.Offered==voice)){mic.Owner=voice;mic.Turn=Guid.NewGuid();mic.Music=action.Music;mic.Offered=null;mic.Queue.Remove(voice);}
                else if(mic.Offered!=voice&&!mic.Queue.Contains(voice))mic.Queue.Add(voice);
            }
            else if(action.Action=="release")Free(mic,voice);
            else return;
            Offer(mic);Broadcast(voice.Room);
        }
        void Free(Mic mic,Voice voice)
        {
            if(mic.Owner==voice)mic.Owner=null;
            if(mic.Offered==voice)mic.Offered=null;
            mic.Queue.Remove(voice);
        }
        /// <summary>The free mic is offered to the first in the queue, who must take it within AcceptSeconds.</summary>
        void Offer(Mic mic)
        {
            if(mic.Owner!=null||mic.Offered!=null||mic.Queue.Count==0)return;
            mic.Offered=mic.Queue[0];mic.Queue.RemoveAt(0);mic.OfferEnds=DateTime.UtcNow.AddSeconds(AcceptSeconds);
        }
        /// <summary>Runs every second while an offer stands: a lapsed offer passes on, else the countdown goes out.</summary>
        void Expire(string room)
        {
            Mic mic=mics[room];
            if(DateTime.UtcNow>=mic.OfferEnds){mic.Offered=null;Offer(mic);}
            Broadcast(room);
        }
        /// <summary>A member who disconnects, leaves the room or is removed gives up the mic and its place.</summary>
        void Leave(Voice voice)
        {
            if(!voices.Remove(voice))return;
            Mic mic=mics[voice.Room];Free(mic,voice);Offer(mic);Broadcast(voice.Room);
        }
        /// <summary>Ends the voice connection of a room session that ended or connected again.</summary>
        void EndVoice(string session){foreach(var voice in voices.Where(v=>v.Session==session).ToArray()){Leave(voice);voice.Socket.Abort();}}
        void Broadcast(string room)
        {
            Mic mic=mics[room];
            string owner=mic.Owner==null?"":mic.Owner.Account;
            var waiting=(mic.Offered==null?mic.Queue:new[]{mic.Offered}.Concat(mic.Queue)).ToList();
            foreach(var voice in voices.Where(v=>v.Room==room))
            {
                var state=new VoiceState{Type="state",Owner=owner,Name=mic.Owner==null?"":accounts[owner].Nickname,Turn=mic.Owner==null?"":mic.Turn.ToString(),Music=mic.Owner!=null&&mic.Music,
                    Queue=waiting.Select(v=>v.Account).ToArray(),Position=waiting.IndexOf(voice)+1,UpNext=mic.Offered==voice,
                    AcceptSeconds=mic.Offered==voice?Math.Max(0,(int)Math.Ceiling((mic.OfferEnds-DateTime.UtcNow).TotalSeconds)):0,Remaining=-1};
                Send(voice,Encoding.UTF8.GetBytes(Write(state)),WebSocketMessageType.Text);
            }
        }
        static void Send(Voice to,byte[] data,WebSocketMessageType type)
        {
            try{lock(to.Writing)if(!to.Socket.SendAsync(new ArraySegment<byte>(data),type,true,CancellationToken.None).Wait(5000))to.Socket.Abort();}
            catch{to.Socket.Abort();}
        }
    }
}
