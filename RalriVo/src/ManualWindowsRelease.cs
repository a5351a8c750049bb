/*
 * Downloads a release catalog page, extracts a JSON block from a marked script tag, validates it
 * and returns the newest Windows release version; DownloadUrl turns that version into the zip
 * address. The work runs on a thread-pool task, so any failure reaches callers as an exception
 * from the task.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RalriVo { internal static class ManualWindowsRelease {
  private static Func<Version> acq;
  /// <summary>
  /// The catalog page is the appSettings key "UpdateCatalog" in RalriVo.exe.config.
  /// </summary>
  internal static string CatalogAddress = ConfigurationManager.AppSettings["UpdateCatalog"] ?? "https://downloads.example/updates/windows-release.html";
  /// <summary>
  /// A version from LatestVersionAsync always has four parts, so this gives a name like
  /// VelsaVo-Beta-1.2.3.4.zip, the same name the catalog's file field is checked against.
  /// </summary>
  internal static string DownloadUrl(Version version) { return "https://downloads.example/updates/VelsaVo-Beta-" + version + ".zip"; }
  internal static Task<Version> LatestVersionAsync() {
    return Task.Run(() => {
      // The OR adds TLS 1.2 to the protocols the process already allows rather than replacing
      // them.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CatalogAddress);
      // With redirects off, a 3xx reply reaches the status check below and is rejected there.
      request.AllowAutoRedirect = false;
      request.Timeout = request.ReadWriteTimeout = 15000;
      request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      using (Stream stream = response.GetResponseStream())
      using (MemoryStream body = new MemoryStream()) {
        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
        byte[] buffer = new byte[2048];
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
          // This caps the body at 8192 bytes: with 2048-byte reads, a fifth full chunk would bring
          // the total to 10240 and throw before it is stored.
          if (body.Length + count > 8192) throw new InvalidDataException();
          body.Write(buffer, 0, count);
        }
        body.Position = 0;
        string content = Encoding.UTF8.GetString(body.ToArray());
        const string open = "<script type=\"application/json\" id=\"windows-release\">",
            close = "</script>";
        // The closing tag is searched for only after the opening tag, so the JSON is the text up
        // to the next </script>.
        int start = content.IndexOf(open, StringComparison.Ordinal),
            end = start < 0
                ? -1
                : content.IndexOf(close, start + open.Length, StringComparison.Ordinal);
        if (start < 0 || end < 0) throw new InvalidDataException("Missing Windows release catalog");
        Catalog item;
        using (MemoryStream json = new MemoryStream(Encoding.UTF8.GetBytes(
            content.Substring(start + open.Length, end - start - open.Length))))
          item = (Catalog)new DataContractJsonSerializer(typeof(Catalog)).ReadObject(json);
        Version parsed;
        // Version.TryParse leaves Build and Revision at -1 when they are absent, so "1.2" fails
        // and only four-part versions pass. Size must be 1 to 25,000,000, and the hash must be 64
        // lowercase hex characters.
        if (item == null || !Version.TryParse(item.Version, out parsed) || parsed.Build < 0 ||
            parsed.Revision < 0 || item.File != "VelsaVo-Beta-" + parsed + ".zip" ||
            item.Size < 1 || item.Size > 25000000 || !Regex.IsMatch(item.Hash ?? "", "^[a-f0-9]{64}$"))
          throw new InvalidDataException("Invalid Windows release catalog");
        return parsed;
      }
    });
  }
  [DataContract]
  private sealed class Catalog {
    [DataMember(Name = "version")] public string Version;
    [DataMember(Name = "file")] public string File;
    [DataMember(Name = "size")] public long Size;
    [DataMember(Name = "sha256")] public string Hash;
  }
} }
