// Stand-in for the user's quote service (GET /v1/feed) and news service (GET /v1/news and the RSS
// 2.0 /v1/news.rss), which can't be had here. Listens on 127.0.0.1 only and answers each request from
// feed-data.json beside it, read anew every time. Usage: FeedServer.exe [port, 8765] [token].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

static class FeedServer {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  static void Main(string[] args) {
    int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
    string token = args.Length > 1 ? args[1] : null;
    var listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    Console.WriteLine("Serving http://127.0.0.1:" + port + "/v1/feed, /v1/news and /v1/news.rss" + (token == null ? "" : " (Bearer token required)"));
    while (true) {
      var context = listener.GetContext();
      try { Answer(context, token); }
      catch (Exception e) { Console.WriteLine(e.Message); Send(context, 500, "text/plain", "server error"); }
    }
  }

  static void Answer(HttpListenerContext context, string token) {
    var request = context.Request;
    string path = request.Url.AbsolutePath, now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " X-Device-Id=" + request.Headers["X-Device-Id"]);
    if (token != null && request.Headers["Authorization"] != "Bearer " + token) { Send(context, 401, "text/plain", "unauthorized"); return; }
    if (request.HttpMethod != "GET" || (path != "/v1/feed" && path != "/v1/news" && path != "/v1/news.rss")) { Send(context, 404, "text/plain", "not found"); return; }
    var data = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "feed-data.json")));
    var news = ((object[])data["news"]).Cast<Dictionary<string, object>>().ToList();
    if (path == "/v1/feed") {
      var wanted = new HashSet<string>((request.QueryString["symbols"] ?? "").Split(','), StringComparer.OrdinalIgnoreCase);
      var quotes = ((object[])data["quotes"]).Cast<Dictionary<string, object>>().Where(q => wanted.Contains((string)q["symbol"]))
        .Select(q => new Dictionary<string, object>(q) { ["asOf"] = now }).ToList();
      Send(context, 200, "application/json", Json.Serialize(new {
        schemaVersion = 1, source = data["source"], asOf = now, delayMinutes = data["delayMinutes"], quotes,
        news = news.Select(n => new { title = n["title"], source = n["source"], publishedAt = n["publishedAt"], url = n["url"] }), events = data["events"]
      }));
    } else if (path == "/v1/news") {
      var events = news.Select(n => new {
        id = Id((string)n["url"]), title = n["title"], date = ChinaDate((string)n["publishedAt"]), publishedAt = n["publishedAt"], region = n["region"],
        category = n["category"], source = n["source"], url = n["url"], sources = new[] { new { name = n["source"], url = n["url"] } }
      });
      Send(context, 200, "application/json", Json.Serialize(new {
        schemaVersion = 1, generatedAt = now, events, sources = news.Select(n => (string)n["source"]).Distinct().Select(name => new { name, status = "ok" })
      }));
    } else {
      var channel = new XElement("channel", new XElement("title", data["source"]), new XElement("link", request.Url.GetLeftPart(UriPartial.Authority) + "/"), new XElement("description", data["source"]),
        news.Select(n => new XElement("item", new XElement("title", n["title"]), new XElement("link", n["url"]), new XElement("guid", n["url"]),
          new XElement("pubDate", DateTimeOffset.Parse((string)n["publishedAt"]).UtcDateTime.ToString("r")))));
      Send(context, 200, "application/rss+xml", new XDocument(new XElement("rss", new XAttribute("version", "2.0"), channel)).ToString());
    }
  }

  /// <summary>"news-" and the first 24 hex characters of the SHA-256 of the item's URL.</summary>
  static string Id(string url) {
    using (var sha = SHA256.Create())
      return "news-" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(new Uri(url).AbsoluteUri)).Select(b => b.ToString("x2"))).Substring(0, 24);
  }

  /// <summary>The publication day in China (UTC+8), as yyyy-MM-dd.</summary>
  static string ChinaDate(string time) { return DateTimeOffset.Parse(time).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd"); }

  static void Send(HttpListenerContext context, int status, string type, string body) {
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = type + "; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
  }
}
