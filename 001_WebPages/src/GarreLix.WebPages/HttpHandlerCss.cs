/*
 * Serves stylesheet files over ASP.NET with conditional-GET support. The requested physical file
 * is swapped for a copy in a zh-cn subfolder when the first Accept-Language entry is a Simplified
 * Chinese tag and that copy exists. The file's bytes are then hashed with MD5 to form the ETag. A
 * 304 is sent only when both the date and the tag sent by the client match; otherwise caching
 * headers are set and the file is streamed as text/css.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Web;

namespace GarreLix.WebPages
{
  [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
  public class HttpHandlerCss : IHttpHandler, System.Web.SessionState.IRequiresSessionState
  {
    /// <summary>
    /// Shared across requests because IsReusable is true, so the hash computation below locks on
    /// it.
    /// </summary>
    private MD5 md5;

    public bool IsReusable
    {
      get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
      if (this.md5 == null) { this.md5 = new MD5CryptoServiceProvider(); }
      var path = context.Request.PhysicalPath;
      if (!File.Exists(path))
      {
        context.Response.StatusCode = 404;
        return;
      }

      DateTime modifiedSince;
      // A missing or unparsable header leaves MinValue, which only a file dated MinValue could
      // satisfy, so such requests always get the full body.
      if (!DateTime.TryParse(context.Request.Headers["If-Modified-Since"], out modifiedSince))
      {
        modifiedSince = DateTime.MinValue;
      }
      else
      {
        modifiedSince = modifiedSince.ToUniversalTime();
      }

      // An empty If-None-Match counts as absent, which blocks the 304 path below.
      var ifNoneMatch = string.IsNullOrEmpty(context.Request.Headers["If-None-Match"]) ? null : context.Request.Headers["If-None-Match"];

      string langCode = GetLangCode(context);
      string fileName = Path.GetFileName(path);
      // Matches zh-cn, zh-hans or zh-chs in any letter case, but only as the first listed
      // language.
      if (langCode != null && (langCode.ToLower() == "zh-cn" || langCode.ToLower() == "zh-hans" || langCode.ToLower() == "zh-chs"))
      {
        // The directory is everything before the last separator, so for a file at css/site.css the
        // candidate is css/zh-cn/site.css.
        string dir = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
        if (File.Exists(Path.Combine(dir, "zh-cn", fileName)))
        {
          path = Path.Combine(dir, "zh-cn", fileName);
        }
      }

      DateTime lastWriteTime = new FileInfo(path).LastWriteTimeUtc;
      // Round-tripping through the RFC1123 "r" format drops sub-second ticks, so a write time of
      // 10:15:30.750 becomes 10:15:30 and can equal the whole-second value a client echoes back.
      // Parse returns local time, which the next line converts back to UTC.
      lastWriteTime = DateTime.Parse(lastWriteTime.ToString("r"));
      var lastModified = lastWriteTime.ToUniversalTime();
      string md5hash;
      using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        lock (this.md5)
        {
          md5hash = Convert.ToBase64String(this.md5.ComputeHash(stream));
        }
      }

      // Both validators must agree: the file must be no newer than If-Modified-Since and its hash
      // must equal If-None-Match.
      if (lastModified <= modifiedSince && ifNoneMatch != null && ifNoneMatch == md5hash)
      {
        context.Response.StatusCode = 304;
        return;
      }

      var cache = context.Response.Cache;
      cache.AppendCacheExtension("max-age=3600");
      cache.AppendCacheExtension("must-revalidate");
      cache.AppendCacheExtension("proxy-revalidate");
      cache.SetCacheability(HttpCacheability.ServerAndPrivate);
      cache.SetOmitVaryStar(true);
      cache.SetLastModified(lastModified);
      cache.SetExpires(DateTime.UtcNow.AddSeconds(3600));
      cache.SetETag(md5hash);

      context.Response.ContentType = "text/css";
      context.Response.TransmitFile(path);
    }

    private string GetLangCode(HttpContext context)
    {
      System.Web.HttpRequest Request = context.Request;
      string acceptLanguage = Request.Headers["Accept-Language"];
      if (string.IsNullOrEmpty(acceptLanguage)) return null;
      string[] userLanguages = acceptLanguage.Split(',');
      // Only the first comma-separated entry is used; any ";q=" weight is cut off, so
      // "zh-CN;q=0.9,en" yields "zh-CN".
      string lang = userLanguages[0];
      int idx = lang.IndexOf(';');
      if (idx != -1) lang = lang.Substring(0, idx).Trim();
      return lang;
    }
  }
}
