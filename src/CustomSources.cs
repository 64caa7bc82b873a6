/*
 * Turns a fetched source body into a snapshot object: the "rss" format is parsed here as an RSS,
 * RDF or Atom feed, and any other format goes to Data.NewsSnapshot. The feed parser keeps at most
 * 100 items that have a usable title, a zoned timestamp no later than five minutes ahead, and a
 * unique absolute https link, and wraps them as events with one source entry named after the feed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dalnono
{
    /// <summary>结构化数据之外的自定义源类型解析。</summary>
    public static class CustomSources
    {
        public static object Parse(string body, string format)
        {
            // The match is exact and case-sensitive, so "RSS" or null takes the Data.NewsSnapshot
            // path.
            return format == "rss" ? Rss(body) : Data.NewsSnapshot(body);
        }

        public static IDictionary<string, object> Rss(string body)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024
            })) document.Load(reader);
            if (document.DocumentElement == null ||
                !new[] { "rss", "RDF", "feed" }.Contains(document.DocumentElement.LocalName))
                throw new InvalidDataException("不是 RSS / Atom 订阅源");
            // Matches children by local name only, so namespaced Atom and RDF elements are found;
            // a missing child yields an empty string.
            Func<XmlNode, string, string> value = (n, key) =>
            {
                XmlNode c = n.SelectSingleNode("*[local-name()='" + key + "']");
                return c == null ? "" : c.InnerText.Trim();
            };
            string feedTitle = value(document.DocumentElement, "title");
            if (feedTitle.Length == 0)
            {
                // Atom and RDF carry the title on the root element, while RSS 2.0 keeps it under
                // channel.
                XmlNode c = document.DocumentElement.SelectSingleNode("*[local-name()='channel']");
                feedTitle = c == null ? "自定义订阅" : value(c, "title");
            }
            if (feedTitle.Length == 0) feedTitle = "自定义订阅";
            List<object> events = new List<object>();
            HashSet<string> seen = new HashSet<string>();
            // The descendant search also reaches RSS items nested inside channel.
            foreach (XmlNode item in document.SelectNodes(
                "//*[local-name()='item' or local-name()='entry']"))
            {
                // Only accepted events count toward the cap, so skipped items do not use it up.
                if (events.Count >= 100) break;
                string title = value(item, "title"), link = value(item, "link"),
                    published = value(item, "pubDate");
                if (link.Length == 0)
                {
                    // Atom links are empty elements with the URL in href, preferring the alternate
                    // or rel-less one.
                    XmlNode l = item.SelectSingleNode(
                        "*[local-name()='link'][not(@rel) or @rel='alternate']/@href");
                    if (l != null) link = l.Value;
                }
                if (published.Length == 0) published = value(item, "published");
                if (published.Length == 0) published = value(item, "updated");
                if (published.Length == 0) published = value(item, "date");
                if (title.Length == 0 || title.Length > 500) continue;
                // Requires an explicit zone, such as a trailing GMT or +0800, so that TryParse
                // never falls back to local time.
                if (!Regex.IsMatch(published, "(Z|GMT|UTC|[+-]\\d{2}:?\\d{2})$")) continue;
                DateTimeOffset time;
                if (!DateTimeOffset.TryParse(published, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out time)) continue;
                // Allows five minutes of clock skew.
                if (time.ToUniversalTime() > DateTimeOffset.UtcNow.AddMinutes(5)) continue;
                Uri uri;
                if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                    uri.UserInfo.Length > 0 || !seen.Add(uri.AbsoluteUri)) continue;
                string id;
                // The first 24 hex characters of the URL's SHA-256 give an id that stays the same
                // across refetches of the same link.
                using (SHA256 sha = SHA256.Create())
                    id = "news-" + BitConverter.ToString(
                        sha.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).Replace("-", "")
                        .ToLowerInvariant().Substring(0, 24);
                events.Add(new
                {
                    id, title, source = feedTitle, url = uri.AbsoluteUri,
                    publishedAt = time.ToString("o"),
                    reportDate = time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd"),
                    impact = "unknown", category = "产业", eventType = "time"
                });
            }
            if (events.Count == 0) throw new InvalidDataException("订阅源没有可显示的条目：需有效标题、时间及 HTTPS 原文链接");
            return new Dictionary<string, object>
            {
                { "schemaVersion", 1 }, { "generatedAt", DateTimeOffset.UtcNow.ToString("o") },
                { "events", events.ToArray() },
                { "sources", new object[] { new { name = feedTitle, status = "ok" , generatedAt=DateTimeOffset.UtcNow.ToString("o") } } }
            };
        }
    }
}
