/*
 * Sends JSON requests to a small set of guild API paths on one host, carrying a session cookie
 * fetched through the supplied callback. Request checks the path, then renews the cookie inside a
 * one-at-a-time gate when it expires within a minute. It then sends the call and parses at most
 * 2,000,000 bytes of JSON. A 401 reply clears the expiry, so the next call fetches a new session.
 */
using System.Net; using System.Net.Http; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
using System.IO;

namespace Obronex.Meter;
sealed class NativeGuildClient:IDisposable{
 readonly CookieContainer cookies=new();
 readonly SemaphoreSlim gate=new(1,1);
 readonly Func<CancellationToken,Task<JsonDocument>> session;
 readonly HttpClient client;
 DateTimeOffset expires;
 /// <summary>
 /// Redirects are not followed, so the parsed reply always comes from the requested path.
 /// </summary>
 internal NativeGuildClient(Func<CancellationToken,Task<JsonDocument>> session){this.session=session;client=new(new HttpClientHandler{CookieContainer=cookies,AllowAutoRedirect=false}){BaseAddress=new Uri("https://obronex.fr"),Timeout=TimeSpan.FromSeconds(25)};client.DefaultRequestHeaders.Add("Origin","https://obronex.fr");}
 /// <summary>
 /// Index 22 is the guild prefix's length and 16 the relay prefix's, so a prefix matches only whole
 /// segments: "/api/games/aion2/guild?x" passes, "/api/games/aion2/guilds" fails.
 /// </summary>
 internal static bool Allowed(string path)=>path.StartsWith("/api/games/aion2/guild",StringComparison.Ordinal)&&(path.Length==22||path[22]=='/'||path[22]=='?')||path=="/api/games/aion2/roster"||path.StartsWith("/api/guild-relay",StringComparison.Ordinal)&&(path.Length==16||path[16]=='/'||path[16]=='?');
 internal async Task<JsonElement> Request(string path,string method,object? body,CancellationToken token){
  if(!Allowed(path)||path.Contains("..")||path.Contains('\\')||path.Contains('#'))throw new InvalidOperationException("Action de guilde invalide.");
  await gate.WaitAsync(token);try{
    // On the first call expires is still default, which forces a fetch.
    if(expires<DateTimeOffset.UtcNow.AddMinutes(1)){
      using var doc=await session(token);var token1=doc.RootElement.GetProperty("session").GetString()??"";
      // The token must be exactly 72 lowercase hex digits or hyphens.
      if(!Regex.IsMatch(token1,"^[a-f0-9-]{72}$"))throw new InvalidOperationException("Connexion de guilde invalide.");
      expires=DateTimeOffset.FromUnixTimeMilliseconds(doc.RootElement.GetProperty("expires").GetInt64());
      cookies.Add(new Uri("https://obronex.fr"),new Cookie("__Host-obronex-discord-session",token1,"/"){Secure=true,HttpOnly=true,Expires=expires.UtcDateTime});
    }
  }finally{gate.Release();}
  using var request=new HttpRequestMessage(new HttpMethod(method),path);
  if(body!=null)request.Content=new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json");
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  if(response.Content.Headers.ContentLength>2000000)throw new InvalidOperationException("Réponse de guilde trop volumineuse.");
  await using var stream=await response.Content.ReadAsStreamAsync(token);using var memory=new MemoryStream();var buffer=new byte[16384];int read;
  // Bytes are counted as they arrive, because ContentLength may be absent.
  while((read=await stream.ReadAsync(buffer,token))>0){if(memory.Length+read>2000000)throw new InvalidOperationException("Réponse de guilde trop volumineuse.");await memory.WriteAsync(buffer.AsMemory(0,read),token);}
  using var document=JsonDocument.Parse(memory.ToArray());if(!response.IsSuccessStatusCode){if(response.StatusCode==HttpStatusCode.Unauthorized)expires=default;throw new InvalidOperationException(document.RootElement.TryGetProperty("error",out var e)?e.GetString():"Guilde indisponible.");}
  // The clone outlives the disposed document.
  return document.RootElement.Clone();
 }
 public void Dispose()=>client.Dispose();
}
