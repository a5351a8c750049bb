/*
 * Fetches camera ids for a session in two steps: it gets a ticket through the auth service's room
 * request, then POSTs that ticket to the camera roster endpoint and parses the JSON reply. The
 * ticket text is capped at 16384 characters and the reply at 16384 bytes, and the roster may hold
 * at most 50 entries, each with an id that passes ValidId. A malformed session returns an empty
 * array; the checked failures throw IOException.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace RalriVo
{
    internal static class CameraRosterClient
    {
        /// <summary>
        /// Requires a letter first, then 5 to 19 letters, digits or underscores, so 6 to 20
        /// characters in all. For example, "cam_01" passes and "1cam01" fails; null is treated as
        /// empty and fails.
        /// </summary>
        internal static bool ValidId(string id)
        {
            return Regex.IsMatch(id ?? "", "^[A-Za-z][A-Za-z0-9_]{5,19}$");
        }

        internal static string[] Read(OnlineAuthService service, string session)
        {
            // Requires exactly 36 lowercase hex digits or hyphens. The pattern admits no quotes or
            // backslashes, so the session can be spliced straight into the JSON literal below.
            if (!Regex.IsMatch(session ?? "", "^[0-9a-f-]{36}$")) return new string[0];
            var ticket = service.RoomRequest("camera/home-ticket", "{\"session\":\"" + session + "\"}");
            if (ticket == null || ticket.Status != 200 || ticket.Json == null || ticket.Json.Length > 16384)
                throw new IOException();
            // The ticket's JSON is embedded as-is as the value of "ticket".
            var body = Encoding.UTF8.GetBytes("{\"ticket\":" + ticket.Json + "}");
            var request = (HttpWebRequest)WebRequest.Create("https://camera.chatservice.example:18447/camera/roster");
            request.Method = "POST"; request.ContentType = "application/json";
            request.Headers["Origin"] = "https://chatservice.example"; request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 5000;
            request.ContentLength = body.Length; request.Headers["Cache-Control"] = "no-store";
            using (var writer = request.GetRequestStream()) writer.Write(body, 0, body.Length);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception)
            {
                // Disposes the error response to release its connection before throwing.
                if (exception.Response != null) exception.Response.Dispose();
                throw new IOException("Camera roster unavailable.");
            }
            using (response)
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[2048]; int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so 16000 buffered bytes plus a 2048-byte read
                    // (18048) throws.
                    if (memory.Length + n > 16384) throw new IOException();
                    memory.Write(buffer, 0, n);
                }
                // Rewinds the stream, since the writes left it at the end.
                memory.Position = 0;
                var serializer = new DataContractJsonSerializer(typeof(Roster));
                var result = (Roster)serializer.ReadObject(memory);
                if (result.Cameras == null || result.Cameras.Length > 50 ||
                    result.Cameras.Any(p => p == null || !ValidId(p.Id))) throw new IOException();
                // Collapses ids that differ only in case, such as "CamOne" and "camone", into one
                // entry.
                return result.Cameras.Select(p => p.Id).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        [DataContract] private sealed class Roster
        {
            [DataMember(Name = "cameras")] public Person[] Cameras;
        }
        [DataContract] private sealed class Person
        {
            [DataMember(Name = "id")] public string Id;
        }
    }
}
