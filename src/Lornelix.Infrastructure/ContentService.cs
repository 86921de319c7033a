/*
 * Loads catalogs, episode lists, details, playback addresses and program guides for a profile,
 * using either a playlist (a local file or an HTTP address) or a server that answers JSON at
 * player_api.php. Server calls go through Api, which builds the query, and Json, which fetches and
 * parses it. Results are cached in Storage under keys that start with the profile id, with a
 * different lifetime for each kind of data. A playlist catalog load stores the guide address that
 * GetEpgAsync later falls back to, so that fallback only works after a persisted GetCatalogAsync.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Lornelix.Core;
namespace Lornelix.Infrastructure;
public sealed class ContentService : IContentProvider
{
 HttpClient client; Storage store; SafeLog logger;
 public ContentService(HttpClient http, Storage storage, SafeLog log) {client=http;store=storage;logger=log;}
 /// <summary>
 /// Returns the raw text of any non-null value, so numbers come back as their digits: {"auth":1}
 /// yields "1". A missing or null property yields the fallback.
 /// </summary>
 static string Text(JsonElement e,string name,string fallback="") { return e.TryGetProperty(name,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():fallback; }
 /// <summary>
 /// Username and password are always sent, and action only when it is non-empty. The extra text is
 /// appended unescaped, so callers must escape it and start it with '&amp;'.
 /// </summary>
 public static Uri Api(AccessProfile p,string action="",string extra="")
 { string q="username="+Uri.EscapeDataString(p.Username)+"&password="+Uri.EscapeDataString(p.Password); if(action.Length>0)q+="&action="+Uri.EscapeDataString(action); return new Uri(SourceValidation.Server(p.Address),"player_api.php?"+q+extra); }
 /// <summary>
 /// Throws on a non-success status. The caller owns and disposes the returned document.
 /// </summary>
 async Task<JsonDocument> Json(AccessProfile p,string action,CancellationToken ct,string extra="")
 { using var r=await client.GetAsync(Api(p,action,extra),ct); r.EnsureSuccessStatusCode(); return JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct)); }
 public Task<IReadOnlyList<MediaItem>> GetCatalogAsync(AccessProfile p,CancellationToken ct) => GetCatalogAsync(p,ct,null);
 /// <summary>
 /// With persist false, nothing is written to Storage: no sync state, no catalog and no guide
 /// address.
 /// </summary>
 public async Task<IReadOnlyList<MediaItem>> GetCatalogAsync(AccessProfile p,CancellationToken ct,IProgress<CatalogLoadProgress> progress,bool persist=true)
 {
  try
  {
  IReadOnlyList<MediaItem> items;
  if (p.Kind==SourceKind.Playlist)
  {
   // A single parse yields all three kinds, so all are reported as started together.
   foreach(var k in new[]{ContentKind.Live,ContentKind.Movie,ContentKind.Series})progress?.Report(new CatalogLoadProgress(k,false,0));
   string text; Uri source;
   if(File.Exists(p.Address)){text=await File.ReadAllTextAsync(p.Address,ct);source=new Uri(Path.GetFullPath(p.Address));}
   else{source=SourceValidation.Http(p.Address);text=await client.GetStringAsync(source,ct);}
   // Text with these HLS tags is a stream manifest, not a channel list, so the whole source
   // becomes one live item that points at the source itself.
   items=text.Contains("#EXT-X-TARGETDURATION")||text.Contains("#EXT-X-STREAM-INF")?new[]{new MediaItem("manifest",p.Name,ContentKind.Live,"HLS",source.AbsoluteUri,"","mp4","","","","")}:PlaylistParser.Parse(text,source);
   // The guide address is resolved relative to the source and kept for a day for GetEpgAsync.
   var epg=PlaylistParser.EpgAddress(text); if(persist&&epg!=null)store.Cache(p.Id+":epg-address",new Uri(source,epg).AbsoluteUri,TimeSpan.FromDays(1));
   foreach(var k in new[]{ContentKind.Live,ContentKind.Movie,ContentKind.Series}) progress?.Report(new CatalogLoadProgress(k,true,items.Count(x=>x.Kind==k)));
  }
  else
  {
   // An empty action is the login call. Anything other than user_info.auth equal to "1" throws,
   // and the catch below logs it.
   using var auth=await Json(p,"",ct);
   if(!auth.RootElement.TryGetProperty("user_info",out var u)||Text(u,"auth","")!="1")throw new UnauthorizedAccessException();
   var list=new List<MediaItem>();
   // Each tuple holds the kind, the category action, the stream action, the id field and the name
   // field.
   var feeds=new[]{(ContentKind.Live,"get_live_categories","get_live_streams","stream_id","name"),(ContentKind.Movie,"get_vod_categories","get_vod_streams","stream_id","name"),(ContentKind.Series,"get_series_categories","get_series","series_id","name")};
   foreach(var f in feeds)
    {
    progress?.Report(new CatalogLoadProgress(f.Item1,false,0));
    // The count reported for a kind is the list growth since this point.
    var before=list.Count;
    using(var cats=await Json(p,f.Item2,ct))
     {
     // When category ids repeat, the last name wins. A non-array reply leaves the map empty, so
     // every item falls back to "Sem categoria".
     var categories=new Dictionary<string,string>(); if(cats.RootElement.ValueKind==JsonValueKind.Array)foreach(var c in cats.RootElement.EnumerateArray())categories[Text(c,"category_id")]=Text(c,"category_name");
     using var doc=await Json(p,f.Item3,ct);
     // A non-array stream reply is reported as that kind finished with zero items, and loading
     // moves on to the next kind.
     if(doc.RootElement.ValueKind!=JsonValueKind.Array)
      {
      progress?.Report(new CatalogLoadProgress(f.Item1,true,0));
      continue;
      }
     foreach(var it in doc.RootElement.EnumerateArray())
      {
      string id=Text(it,f.Item4); if(id.Length==0) continue;
      string artwork=Text(it,f.Item1==ContentKind.Series?"cover":"stream_icon");
      // Relative artwork paths are resolved against the server. An absolute URL stays as it is.
      if(artwork.Length>0&&Uri.TryCreate(SourceValidation.Server(p.Address),artwork,out var artworkUri))artwork=artworkUri.AbsoluteUri;
      string backdrop="";
      // backdrop_path may be a single string or an array, and the first string in the array is
      // used.
      if(it.TryGetProperty("backdrop_path",out var backdrops))
       {
       if(backdrops.ValueKind==JsonValueKind.String)backdrop=backdrops.GetString()??"";
       else if(backdrops.ValueKind==JsonValueKind.Array)foreach(var v in backdrops.EnumerateArray())
        if(v.ValueKind==JsonValueKind.String){backdrop=v.GetString()??"";break;}
       }
      if(backdrop.Length>0&&Uri.TryCreate(SourceValidation.Server(p.Address),backdrop,out var backdropUri))backdrop=backdropUri.AbsoluteUri;
      // Id joins kind and server id, as in "Movie:42", while Url keeps the bare id that the
      // playback and detail calls send back. The TMDB id is read from tmdb_id, then from tmdb.
      list.Add(new MediaItem(f.Item1+":"+id,Text(it,f.Item5),f.Item1,categories.GetValueOrDefault(Text(it,"category_id"),"Sem categoria"),id,Text(it,"epg_channel_id"),Text(it,"container_extension","mp4"),"",artwork,backdrop,Text(it,"plot",Text(it,"description"))){ImdbId=Text(it,"imdb_id"),TmdbId=Text(it,"tmdb_id",Text(it,"tmdb"))});
      }
     }
    progress?.Report(new CatalogLoadProgress(f.Item1,true,list.Count-before));
    }
   items=list;
  }
  if(persist)
   {
   // Sync time and cache are written only after every feed has loaded without an exception.
   store.SavePreference("catalog-sync:"+p.Id,new CatalogSyncState(DateTimeOffset.UtcNow,null));
   store.Cache(p.Id+":catalog",items,TimeSpan.FromHours(6));
   }
  return items;
  }
  catch(Exception ex)when(ex is not OperationCanceledException){logger.Write("catalog.failure",ex);throw;}
 }
 /// <summary>
 /// Seasons sort numerically and non-numeric names go last (999), so "10" follows "2" rather than
 /// "1". Episodes without an id are skipped. A missing title becomes "Episódio" plus the episode
 /// number, and a non-numeric season or episode gives 0. Each episode takes the series Id as its
 /// parent and inherits the series artwork.
 /// </summary>
 public async Task<IReadOnlyList<MediaItem>> GetEpisodesAsync(AccessProfile p,MediaItem series,CancellationToken ct)
 { if(p.Kind!=SourceKind.Xtream)return Array.Empty<MediaItem>(); string key=p.Id+":episodes:v2:"+series.Id; var cached=store.Cached<List<MediaItem>>(key);if(cached!=null)return cached; using var doc=await Json(p,"get_series_info",ct,"&series_id="+Uri.EscapeDataString(series.Url)); var r=new List<MediaItem>(); if(doc.RootElement.TryGetProperty("episodes",out var episodes)&&episodes.ValueKind==JsonValueKind.Object) foreach(var season in episodes.EnumerateObject().OrderBy(x=>int.TryParse(x.Name,out var v)?v:999))foreach(var e in season.Value.EnumerateArray()){string id=Text(e,"id"); if(id.Length>0)r.Add(new MediaItem("Episode:"+id,Text(e,"title","Episódio "+Text(e,"episode_num")),ContentKind.Episode,"Temporada "+season.Name,id,"",Text(e,"container_extension","mp4"),series.Id,series.ArtworkUrl,"",""){SeasonNumber=int.TryParse(season.Name,out var s)?s:0,EpisodeNumber=int.TryParse(Text(e,"episode_num"),out var n)?n:0});}
   store.Cache(key,r,TimeSpan.FromHours(6));return r; }
 public async Task<MediaDetails> GetDetailsAsync(AccessProfile p,MediaItem item,CancellationToken ct)
 {
  // Other sources and kinds get empty details without a request.
  if(p.Kind!=SourceKind.Xtream||item.Kind is not(ContentKind.Movie or ContentKind.Series)) return new MediaDetails("","","","","","","");
  string key=p.Id+":details:"+item.Id; var cached=store.Cached<MediaDetails>(key);if(cached!=null)return cached;
  using var d=await Json(p,item.Kind==ContentKind.Series?"get_series_info":"get_vod_info",ct,(item.Kind==ContentKind.Series?"&series_id=":"&vod_id=")+Uri.EscapeDataString(item.Url));
  if(!d.RootElement.TryGetProperty("info",out var i)||i.ValueKind!=JsonValueKind.Object) return new MediaDetails("","","","","","","");
  string release=Text(i,"releasedate",Text(i,"releaseDate"));
  // The year is the first four characters of the release date, so "2019-05-01" gives "2019".
  // Shorter values are kept whole.
  var details=new MediaDetails(Text(i,"plot",Text(i,"description")),release.Length>=4?release[..4]:release,Text(i,"duration"),Text(i,"rating"),Text(i,"genre"),Text(i,"imdb_id"),Text(i,"tmdb_id",Text(i,"tmdb")));
  store.Cache(key,details,TimeSpan.FromDays(1));return details;
 }
 public IReadOnlyList<Uri> GetPlaybackCandidates(AccessProfile p,MediaItem item,StreamFormat format)
 {
  // Playlist items already carry their full stream address.
  if(p.Kind==SourceKind.Playlist)return new[]{new Uri(item.Url)};
  // A whole series has no stream, so only an episode can be played.
  string category=item.Kind switch{ContentKind.Live=>"live",ContentKind.Movie=>"movie",ContentKind.Episode=>"series",_=>throw new InvalidOperationException("Selecione um episódio.")};
  // For example, live/user/pass/123. The prefix ends with a dot so that an extension can follow.
  var prefix=$"{category}/{Uri.EscapeDataString(p.Username)}/{Uri.EscapeDataString(p.Password)}/{Uri.EscapeDataString(item.Url)}.";
  var root=SourceValidation.Server(p.Address);
  // Non-live items get one address that uses their own extension. Live items get two, with the
  // requested format first: HLS gives .m3u8 then .ts, and any other format gives .ts then .m3u8.
  return item.Kind!=ContentKind.Live?new[]{new Uri(root,prefix+Uri.EscapeDataString(item.Extension))}:(format==StreamFormat.Hls?new[]{"m3u8","ts"}:new[]{"ts","m3u8"}).Select(ext=>new Uri(root,prefix+ext)).ToArray();
 }
 public async Task<IReadOnlyList<EpgEntry>> GetEpgAsync(AccessProfile p,CancellationToken ct,bool force=false)
 {
  string key=p.Id+":epg";
  if(!force)
   {
   var cached=store.Cached<List<EpgEntry>>(key);
   // An empty cached guide counts as a miss and is fetched again.
   if(cached is {Count:>0})return cached;
   }
  string url=p.EpgUrl;
  // The address is chosen in this order: the profile's EpgUrl; for playlists, the address cached
  // by GetCatalogAsync, or for the server, its xmltv.php; then one derived from a get.php playlist
  // address.
  if(string.IsNullOrWhiteSpace(url))url=p.Kind!=SourceKind.Xtream?store.Cached<string>(p.Id+":epg-address")??"":new Uri(SourceValidation.Server(p.Address),"xmltv.php?username="+Uri.EscapeDataString(p.Username)+"&password="+Uri.EscapeDataString(p.Password)).AbsoluteUri;
  if(string.IsNullOrWhiteSpace(url))url=DerivePlaylistEpg(p.Address)??"";
  if(string.IsNullOrWhiteSpace(url))return Array.Empty<EpgEntry>();
  // File URIs become local paths so that the File.Exists check can find them.
  if(Uri.TryCreate(url,UriKind.Absolute,out var local)&&local.IsFile)url=local.LocalPath;
  string? xml;
  if(File.Exists(url))
   {
   using var reader=new StreamReader(url);
   xml=await XmlTvParser.ReadBoundedAsync(reader,ct,80_000_000);
   }
  else
   {
  using var response=await client.GetAsync(SourceValidation.Http(url),HttpCompletionOption.ResponseHeadersRead,ct);
  response.EnsureSuccessStatusCode();
  const long maxDocument=80_000_000;
  // This rejects a declared oversize body early. Responses without a length are still capped by
  // ReadBoundedAsync.
  if(response.Content.Headers.ContentLength is >maxDocument)
   throw new InvalidDataException("XMLTV excede o limite de tamanho.");
  await using var content=await response.Content.ReadAsStreamAsync(ct);
  await using var stream=new BufferedStream(content);
  byte[] prefix=new byte[2];
  // Up to two bytes are read, fewer if the body is shorter. PrefixStream replays them so that the
  // reader or decompressor sees the whole body.
  int signature=await stream.ReadAtLeastAsync(prefix,2,false,ct);
  using var combined=new PrefixStream(prefix.AsMemory(0,signature),stream);
  // 0x1f 0x8b is the gzip signature.
  bool gzip=signature==2&&prefix[0]==0x1f&&prefix[1]==0x8b;
  Stream source=gzip?new GZipStream(combined,CompressionMode.Decompress):combined;
  using var reader=new StreamReader(source);
  xml=await XmlTvParser.ReadBoundedAsync(reader,ct,80_000_000);
   }
  var entries=XmlTvParser.Parse(xml);
  store.Cache(key,entries,TimeSpan.FromHours(3));
  return entries;
 }
 public static string? DerivePlaylistEpg(string address)
 {
  // Only an http or https address whose path ends in /get.php can be mapped.
  if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||uri.Scheme is not("http"or"https")||!uri.AbsolutePath.EndsWith("/get.php",StringComparison.OrdinalIgnoreCase))return null;
  // Parts without '=' are dropped, keys are case-insensitive and a repeated key keeps its last
  // value. Values stay escaped as they were.
  var query=uri.Query.TrimStart('?').Split('&').Select(s=>s.Split('=',2)).Where(x=>x.Length==2).GroupBy(x=>x[0],StringComparer.OrdinalIgnoreCase).ToDictionary(x=>x.Key,x=>x.Last()[1],StringComparer.OrdinalIgnoreCase);
  if(!query.TryGetValue("username",out var user)||!query.TryGetValue("password",out var pass))return null;
  // For example, .../get.php?username=a&password=b&type=m3u becomes
  // .../xmltv.php?username=a&password=b.
  var builder=new UriBuilder(uri){Path=uri.AbsolutePath[..^"get.php".Length]+"xmltv.php",Query="username="+user+"&password="+pass,Fragment=""};
  return builder.Uri.AbsoluteUri;
 }
 public async Task<IReadOnlyList<EpgEntry>> GetChannelEpgAsync(AccessProfile p,MediaItem item,CancellationToken ct,bool force=false)
 {
  if(p.Kind!=SourceKind.Xtream||item.Kind!=ContentKind.Live) return Array.Empty<EpgEntry>();
  string key=p.Id+":channel-epg:"+item.Id;
  if(!force)
   {
   var cached=store.Cached<List<EpgEntry>>(key);
   if(cached is {Count:>0})return cached;
   }
  // Asks for at most four upcoming listings for this stream.
  using var doc=await Json(p,"get_short_epg",ct,"&stream_id="+Uri.EscapeDataString(item.Url!)+"&limit=4");
  var entries=new List<EpgEntry>();
  // Only listings with integer timestamps, start at least zero and stop after start are kept. Stop
  // may be at most 253402300799, the largest value FromUnixTimeSeconds accepts. Entries are keyed
  // by EpgId, or by Id when EpgId is empty.
  if(doc.RootElement.TryGetProperty("epg_listings",out var items)&&items.ValueKind==JsonValueKind.Array)
  foreach(var t in items.EnumerateArray())
   if(long.TryParse(Text(t,"start_timestamp",""),out var start)&&long.TryParse(Text(t,"stop_timestamp",""),out var stop)&&stop>start&&start>=0&&stop<=253_402_300_799)
    entries.Add(new EpgEntry(item.EpgId.Length>0?item.EpgId:item.Id,Decode(Text(t,"title")),DateTimeOffset.FromUnixTimeSeconds(start),DateTimeOffset.FromUnixTimeSeconds(stop),Decode(Text(t,"description")),null));
  // A short ten-minute lifetime, since the listings cover only the next few programmes.
  store.Cache(key,entries,TimeSpan.FromMinutes(10));
  return entries;
 }
 /// <summary>
 /// Listing text may arrive as base64. It is decoded with strict UTF-8, and the original text is
 /// returned when it is not base64, is not valid UTF-8 or decodes to control characters.
 /// </summary>
 static string Decode(string text)
 {
  try
   {
   string decoded=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(text));
   return decoded.Any(char.IsControl)?text:decoded;
   }
  catch(FormatException){return text;}
  catch(DecoderFallbackException){return text;}
 }
}
