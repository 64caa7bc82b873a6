/*
 * Calls the app's validators directly with JSON and XML text. Valid answers must pass, and each
 * broken rule must throw InvalidDataException with its own message. Quote and News are valid
 * samples. Each theory row gives a fragment of a sample, a replacement that breaks one rule and
 * the expected message. The last two facts cover RSS and Atom parsing and the shared time and
 * number checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Dalnono.Tests {
/// <summary>The checks that every quote and news answer goes through before the page sees it.</summary>
public class RuleTests {
 /// <summary>
 /// A round trip through the serializer turns returned objects of any shape into dictionaries that
 /// can be read by field name.
 /// </summary>
 static IDictionary<string,object> Plain(object o){return (IDictionary<string,object>)Data.Json.DeserializeObject(Data.Json.Serialize(o));}
 /// <summary>
 /// The quote's asOf uses +08:00, which is the same instant as the top-level 00:00Z, to show that
 /// non-Z offsets are accepted.
 /// </summary>
 const string Quote="{\"schemaVersion\":1,\"source\":\"S\",\"asOf\":\"2026-01-01T00:00:00Z\",\"delayMinutes\":15,\"quotes\":[{\"symbol\":\"600519\",\"price\":100,\"previousClose\":90,\"asOf\":\"2026-01-01T08:00:00+08:00\",\"series\":[90,100]}],"
  +"\"news\":[{\"title\":\"T\",\"source\":\"S\",\"publishedAt\":\"2026-01-01T00:00:00Z\",\"url\":\"https://n.example/1\"}],\"events\":[{\"title\":\"E\",\"source\":\"S\",\"date\":\"2026-01-02\"}]}";
 /// <summary>
 /// The id is news- followed by 24 hex characters, the form that FeedServer's Id produces.
 /// </summary>
 const string News="{\"schemaVersion\":1,\"generatedAt\":\"2026-01-01T00:00:00Z\",\"events\":[{\"id\":\"news-0123456789abcdef01234567\",\"title\":\"T\",\"source\":\"S\",\"date\":\"2026-01-01\",\"publishedAt\":\"2026-01-01T00:00:00Z\","
  +"\"region\":\"asia\",\"category\":\"政策\",\"url\":\"https://n.example/1\",\"sources\":[{\"name\":\"S\",\"url\":\"https://n.example/1\"}]}],\"sources\":[]}";

 [Fact] public void ValidAnswersAreAcceptedAndSymbolsNormalized(){
  // The bare code 600519 comes back as SH600519.
  Assert.Equal("SH600519",((IDictionary<string,object>)((object[])Data.Snapshot(Quote)["quotes"])[0])["symbol"]);
  Assert.Single((object[])Data.NewsSnapshot(News)["events"]);
  // An event may replace publishedAt with period precision and a measurement. Here periodEnd
  // equals the event date, whereas a differing periodEnd is refused below.
  Assert.NotNull(Data.NewsSnapshot(News.Replace("\"publishedAt\":\"2026-01-01T00:00:00Z\",","\"precision\":\"period\",\"measurement\":{\"unit\":\"千桶\",\"periodEnd\":\"2026-01-01\",\"value\":5},")));
 }

 /// <summary>
 /// The rows break these rules: a wrong version or blank source, a missing delayMinutes, a quote
 /// time without a zone, a zero series point, a NaN string previousClose, the same stock listed
 /// bare and prefixed (a duplicate once normalized), an HTTP news link, and an event date not in
 /// yyyy-MM-dd form.
 /// </summary>
 [Theory]
 [InlineData("\"schemaVersion\":1","\"schemaVersion\":2","接口未返回schemaVersion=1和有效来源")]
 [InlineData("\"source\":\"S\",\"asOf\"","\"source\":\" \",\"asOf\"","接口未返回schemaVersion=1和有效来源")]
 [InlineData("\"delayMinutes\":15,","","接口未注明数据延时")]
 [InlineData("08:00:00+08:00","08:00:00","缺少有效的数据时间或时区")]
 [InlineData("\"series\":[90,100]","\"series\":[90,0]","无效行情数值：point")]
 [InlineData("\"previousClose\":90","\"previousClose\":\"NaN\"","无效行情数值：previousClose")]
 [InlineData("\"symbol\":\"600519\",\"price\":100,\"previousClose\":90,\"asOf\":\"2026-01-01T08:00:00+08:00\",\"series\":[90,100]}","\"symbol\":\"600519\",\"price\":100,\"previousClose\":90,\"asOf\":\"2026-01-01T00:00:00Z\"},{\"symbol\":\"SH600519\",\"price\":1,\"previousClose\":1,\"asOf\":\"2026-01-01T00:00:00Z\"}","重复行情")]
 [InlineData("https://n.example/1","http://n.example/1","资讯链接必须使用HTTPS")]
 [InlineData("2026-01-02","2026/01/02","事件缺少有效标题、日期或来源")]
 public void QuoteAnswersBreakingARuleAreRefused(string find,string replace,string message){
  // Checking that the fragment occurs first means a row with a stale fragment fails there, not as
  // a missing exception.
  Assert.Contains(find,Quote);Assert.Equal(message,Assert.Throws<InvalidDataException>(()=>Data.Snapshot(Quote.Replace(find,replace))).Message);
 }

 /// <summary>
 /// The rows break these rules: version 0, an id not in the news-plus-hex form, a second event
 /// repeating the id, periodEnd differing from date, a non-ISO date, an unknown region or category,
 /// an HTTP url (even on loopback), and a source with an empty name.
 /// </summary>
 [Theory]
 [InlineData("\"schemaVersion\":1","\"schemaVersion\":0","资讯版本无效")]
 [InlineData("news-0123456789abcdef01234567","news-XYZ","资讯缺少有效标题、来源或唯一标识")]
 [InlineData("\"events\":[{","\"events\":[{\"id\":\"news-0123456789abcdef01234567\",\"title\":\"T\",\"source\":\"S\",\"date\":\"2026-01-01\",\"publishedAt\":\"2026-01-01T00:00:00Z\",\"region\":\"asia\",\"category\":\"政策\",\"url\":\"https://n.example/1\"},{","资讯缺少有效标题、来源或唯一标识")]
 [InlineData("\"publishedAt\":\"2026-01-01T00:00:00Z\",","\"precision\":\"period\",\"measurement\":{\"unit\":\"千桶\",\"periodEnd\":\"2025-12-31\",\"value\":5},","能源统计字段无效")]
 [InlineData("\"date\":\"2026-01-01\"","\"date\":\"01/01/2026\"","资讯日期无效")]
 [InlineData("\"region\":\"asia\"","\"region\":\"mars\"","资讯分类无效")]
 [InlineData("\"category\":\"政策\"","\"category\":\"体育\"","资讯分类无效")]
 [InlineData("\"url\":\"https://n.example/1\",\"sources\"","\"url\":\"http://127.0.0.1/1\",\"sources\"","资讯原文必须使用HTTPS")]
 [InlineData("\"sources\":[{\"name\":\"S\"","\"sources\":[{\"name\":\"\"","资讯原文来源无效")]
 public void NewsAnswersBreakingARuleAreRefused(string find,string replace,string message){
  Assert.Contains(find,News);Assert.Equal(message,Assert.Throws<InvalidDataException>(()=>Data.NewsSnapshot(News.Replace(find,replace))).Message);
 }

 [Fact] public void RssKeepsOnlyDatedHttpsItemsOnceAndFilesThemByChinaDay(){
  // An item an hour ahead must be dropped, since times may lie only a few minutes ahead (see the
  // last fact).
  string future=DateTimeOffset.UtcNow.AddHours(1).ToString("r");
  // Of six items only Kept survives. Again repeats its link, Plain is HTTP, No zone lacks an
  // offset, Future is ahead, and the last has an empty title. The channel title becomes each
  // event's source.
  var rss=(IDictionary<string,object>)CustomSources.Parse("<rss version=\"2.0\"><channel><title>Feed</title>"
   +"<item><title>Kept</title><link>https://n.example/a</link><pubDate>Fri, 01 Mar 2024 20:00:00 GMT</pubDate></item>"
   +"<item><title>Again</title><link>https://n.example/a</link><pubDate>Fri, 01 Mar 2024 21:00:00 GMT</pubDate></item>"
   +"<item><title>Plain</title><link>http://n.example/b</link><pubDate>Fri, 01 Mar 2024 20:00:00 GMT</pubDate></item>"
   +"<item><title>No zone</title><link>https://n.example/c</link><pubDate>2024-03-01T20:00:00</pubDate></item>"
   +"<item><title>Future</title><link>https://n.example/d</link><pubDate>"+future+"</pubDate></item>"
   +"<item><title></title><link>https://n.example/e</link><pubDate>Fri, 01 Mar 2024 20:00:00 GMT</pubDate></item></channel></rss>","rss");
  var item=Plain(((object[])rss["events"]).Single());
  // 20:00 GMT on 1 March is 04:00 on 2 March in UTC+8, which gives the reportDate. The id is fixed
  // by the link.
  Assert.Equal("Kept",item["title"]);Assert.Equal("Feed",item["source"]);Assert.Equal("2024-03-02",item["reportDate"]);Assert.Equal("news-0fffb8f15558e718014003bc",item["id"]);
  // Atom feeds are read too, and the url comes from the link without rel=self.
  var atom=Plain(((object[])CustomSources.Rss("<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>A</title><entry><title>E</title><link rel=\"self\" href=\"https://n.example/self\"/>"
   +"<link href=\"https://n.example/x\"/><updated>2024-03-01T10:00:00+08:00</updated></entry></feed>")["events"])[0]);
  // 10:00 at +08:00 is 02:00Z, still 1 March in China.
  Assert.Equal("https://n.example/x",atom["url"]);Assert.Equal("2024-03-01",atom["reportDate"]);
  // A feed whose only item is HTTP is refused as a whole rather than yielding an empty list.
  Assert.Throws<InvalidDataException>(()=>CustomSources.Rss("<rss><channel><title>F</title><item><title>T</title><link>http://n.example/</link><pubDate>Fri, 01 Mar 2024 20:00:00 GMT</pubDate></item></channel></rss>"));
  // A DOCTYPE declaring an entity makes parsing throw XmlException, so DTDs are refused.
  Assert.Throws<System.Xml.XmlException>(()=>CustomSources.Rss("<!DOCTYPE rss [<!ENTITY x \"y\">]><rss/>"));
 }

 [Fact] public void TimesNeedAZoneAndNoFutureAndNumbersMustBePositiveAndFinite(){
  // The +08:00 time equals 00:00Z, and a time four minutes ahead is accepted.
  Assert.Equal(DateTimeOffset.Parse("2026-01-01T00:00:00Z"),Data.Time("2026-01-01T08:00:00+08:00"));Data.Time(DateTimeOffset.UtcNow.AddMinutes(4).ToString("o"));
  // A time without a zone, six minutes ahead, empty or null is refused, so the allowed lead lies
  // between four and six minutes.
  foreach(var t in new[]{"2026-01-01 00:00:00",DateTimeOffset.UtcNow.AddMinutes(6).ToString("o"),"",null})Assert.Throws<InvalidDataException>(()=>Data.Time(t));
  // Numbers may arrive as strings, and 1e9 is the largest accepted.
  Assert.Equal(12.5,Data.Number(new Dictionary<string,object>{{"v","12.5"}},"v"));Assert.Equal(1e9,Data.Number(new Dictionary<string,object>{{"v",1e9}},"v"));
  // Zero, negatives, just over 1e9, NaN and Infinity as strings, other text and null are all
  // refused.
  foreach(var v in new object[]{0,-1,1e9+1,"NaN","Infinity","abc",null})Assert.Throws<InvalidDataException>(()=>Data.Number(new Dictionary<string,object>{{"v",v}},"v"));
 }
}
}
