using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace RalriVo
{
    /// <summary>
    /// One answer of the online service: the HTTP status and the raw JSON body. The room and social
    /// clients check both.
    /// </summary>
    public sealed class OnlineAuthResponse
    {
        public OnlineAuthResponse(int status,string json){Status=status;Json=json;}
        public int Status { get; }
        public string Json { get; }
    }

    /// <summary>
    /// The online account. Every social and room call goes through it, so the access token never
    /// leaves this class. The transport takes the route ("/auth/login", "/social/&lt;action&gt;",
    /// "/rooms/&lt;action&gt;"), the JSON body and the token.
    /// </summary>
    public sealed class OnlineAuthService
    {
        readonly Func<string,string,string,OnlineAuthResponse> transport;
        readonly RememberedSession remembered;
        string token;
        public OnlineAuthService(Func<string,string,string,OnlineAuthResponse> transport){this.transport=transport;}
        /// <summary>
        /// The real transport: a JSON POST to the server address plus the route, with the access
        /// token as a Bearer header. Remember Me keeps the refresh token in session.
        /// </summary>
        internal OnlineAuthService(string server,RememberedSession session)
        {
            Uri root=new Uri(server);remembered=session;
            transport=(route,json,bearer)=>Post(new Uri(root,route.TrimStart('/')),json,bearer);
        }
        /// <summary>
        /// The server address is the appSettings key "OnlineServer" in RalriVo.exe.config. An empty
        /// value leaves only the demo accounts.
        /// </summary>
        internal static OnlineAuthService FromSettings()
        {
            string server=ConfigurationManager.AppSettings["OnlineServer"];
            if(string.IsNullOrWhiteSpace(server))return null;
            return new OnlineAuthService(server,new RememberedSession(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelsaVo","session.bin")));
        }

        public bool SignedIn { get { return token!=null; } }
        public string SignedInId { get; private set; }
        public string SignedInNickname { get; private set; }
        /// <summary>Raw JPEG base64, or "" for the built-in picture.</summary>
        public string SignedInAvatar { get; private set; }
        public string SignedInStatus { get; private set; }

        /// <summary>
        /// The id may also be the account's email. A refused password gives false; an unreachable
        /// or failing service throws, and Friendly turns that into the text to show.
        /// </summary>
        public bool Login(string id,string password,bool remember=false)
        {
            if(!Accept(transport("/auth/login",Write(new LoginRequest{Login=id,Password=password}),null)))return false;
            if(remembered!=null){if(remember)remembered.Save(refresh);else remembered.Clear();}
            return true;
        }
        /// <summary>
        /// Signs in again with the remembered session. A refused session is forgotten; a service
        /// that cannot be reached keeps it for the next start.
        /// </summary>
        internal bool Resume()
        {
            string saved=remembered==null?null:remembered.Load();
            if(saved==null)return false;
            try
            {
                if(Accept(transport("/auth/login",Write(new LoginRequest{RefreshToken=saved}),null))){remembered.Save(refresh);return true;}
                remembered.Clear();return false;
            }
            catch{return false;}
        }
        /// <summary>
        /// Forgets the token and the remembered session. Returns whether an account was signed in.
        /// </summary>
        public bool SignOut()
        {
            bool was=token!=null;token=refresh=null;
            if(remembered!=null)remembered.Clear();
            return was;
        }

        public OnlineAuthResponse SocialRequest(string action,string json){return transport("/social/"+action,json,token);}
        public OnlineAuthResponse RoomRequest(string action,string json){return transport("/rooms/"+action,json,token);}

        /// <summary>
        /// Saves name, personal status and photo on the server; the signed-in values change only
        /// after it accepts them. Throws on failure.
        /// </summary>
        public void UpdateProfile(string nickname,string status,string photo)
        {
            OnlineAuthResponse response=SocialRequest("profile",Write(new ProfileUpdate{Name=nickname,Status=status,Avatar=photo}));
            if(response==null)throw new IOException();
            if(response.Status<200||response.Status>=300)throw new IOException(Error(response));
            SignedInNickname=nickname;SignedInStatus=status;SignedInAvatar=photo??"";
        }

        public static string Friendly(Exception error)
        {
            if(error is WebException)return "Could not reach the VelsaVo service. Check your connection and try again.";
            if(error is IOException&&!string.IsNullOrEmpty(error.Message)&&error.Message.Length<=200)return error.Message;
            return "Sign-in could not finish. Please try again.";
        }

        string refresh;
        bool Accept(OnlineAuthResponse response)
        {
            if(response==null||response.Json==null)throw new IOException("Invalid sign-in response.");
            // A refused password or session is an answer, not a failure.
            if(response.Status==400||response.Status==401||response.Status==403)return false;
            if(response.Status<200||response.Status>=300)throw new IOException(Error(response));
            LoginReply reply;
            using(MemoryStream i=new MemoryStream(Encoding.UTF8.GetBytes(response.Json)))reply=(LoginReply)new DataContractJsonSerializer(typeof(LoginReply)).ReadObject(i);
            if(reply==null||string.IsNullOrEmpty(reply.AccessToken)||string.IsNullOrEmpty(reply.Id))throw new IOException("Invalid sign-in response.");
            token=reply.AccessToken;refresh=reply.RefreshToken;SignedInId=reply.Id;
            SignedInNickname=string.IsNullOrWhiteSpace(reply.Nickname)?reply.Id:reply.Nickname;
            SignedInAvatar=reply.Avatar??"";SignedInStatus=reply.Status??"";
            return true;
        }
        static string Error(OnlineAuthResponse response)
        {
            // Server text is used only when it is non-empty and at most 200 characters.
            try{using(MemoryStream i=new MemoryStream(Encoding.UTF8.GetBytes(response.Json))){var r=(LoginReply)new DataContractJsonSerializer(typeof(LoginReply)).ReadObject(i);if(!string.IsNullOrEmpty(r.Error)&&r.Error.Length<=200)return r.Error;}}catch{}
            return response.Status==429?"Please wait before trying again.":"The VelsaVo service could not finish. Please try again.";
        }
        static string Write<T>(T body)
        {
            using(MemoryStream o=new MemoryStream()){new DataContractJsonSerializer(typeof(T)).WriteObject(o,body);return Encoding.UTF8.GetString(o.ToArray());}
        }
        static OnlineAuthResponse Post(Uri address,string json,string bearer)
        {
            byte[] body=Encoding.UTF8.GetBytes(json??"{}");
            var request=(HttpWebRequest)WebRequest.Create(address);
            request.Method="POST";request.ContentType="application/json";request.AllowAutoRedirect=false;
            request.Timeout=request.ReadWriteTimeout=15000;request.ContentLength=body.Length;
            if(!string.IsNullOrEmpty(bearer))request.Headers[HttpRequestHeader.Authorization]="Bearer "+bearer;
            using(Stream writer=request.GetRequestStream())writer.Write(body,0,body.Length);
            HttpWebResponse response;
            // An error status still carries the server's JSON, which the callers read.
            try{response=(HttpWebResponse)request.GetResponse();}
            catch(WebException failure) when(failure.Response is HttpWebResponse){response=(HttpWebResponse)failure.Response;}
            using(response)using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))return new OnlineAuthResponse((int)response.StatusCode,reader.ReadToEnd());
        }

        [DataContract]
        sealed class LoginRequest
        {
            [DataMember(Name="login",EmitDefaultValue=false)] public string Login;
            [DataMember(Name="password",EmitDefaultValue=false)] public string Password;
            [DataMember(Name="refreshToken",EmitDefaultValue=false)] public string RefreshToken;
        }
        [DataContract]
        sealed class LoginReply
        {
            [DataMember(Name="accessToken")] public string AccessToken;
            [DataMember(Name="refreshToken")] public string RefreshToken;
            [DataMember(Name="id")] public string Id;
            [DataMember(Name="nickname")] public string Nickname;
            [DataMember(Name="avatar")] public string Avatar;
            [DataMember(Name="status")] public string Status;
            [DataMember(Name="error")] public string Error;
        }
        [DataContract]
        sealed class ProfileUpdate
        {
            [DataMember(Name="name")] public string Name;
            [DataMember(Name="status")] public string Status;
            [DataMember(Name="avatar")] public string Avatar;
        }
    }
}
