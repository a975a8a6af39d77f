/*
 * Reads and writes the remote-access settings and a saved login, and sends JSON requests to a
 * relay server. RemoteOptions stores the mode and server address as plain JSON in the settings
 * directory. RemoteSessionStore keeps a login encrypted for the current Windows user and returns
 * it only while it matches the options' username and server and has not expired. RemoteApi checks
 * the address through RemoteJson.BaseUri, sends a GET or a POST, and turns transport failures,
 * timeouts and error statuses into IOException. Both stores write a temporary file first and then
 * move it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalneNo {
 internal static class RemoteJson {
  internal static string Encode(object value){
   return new JavaScriptSerializer().Serialize(value);
  }
  internal static Dictionary<string,object> Decode(string value){
   // The 65536-character limit matches the length check in Request, so an oversized reply is
   // rejected there before it reaches the parser.
   var serializer=new JavaScriptSerializer();serializer.MaxJsonLength=65536;
   return serializer.Deserialize<Dictionary<string,object>>(value);
  }
  /// <summary>
  /// A missing key and a null value both give an empty string, so Number then returns 0 and Flag
  /// returns false.
  /// </summary>
  internal static string Text(Dictionary<string,object> value,string key){
   object item;
   return value.TryGetValue(key,out item)&&item!=null
    ?Convert.ToString(item,CultureInfo.InvariantCulture):"";
  }
  internal static long Number(Dictionary<string,object> value,string key){
   long result;
   return long.TryParse(Text(value,key),out result)?result:0;
  }
  /// <summary>
  /// A JSON true converts to "True"; a string "true" in any case also counts.
  /// </summary>
  internal static bool Flag(Dictionary<string,object> value,string key){
   return Text(value,key).Equals("True",StringComparison.OrdinalIgnoreCase);
  }
  internal static Uri BaseUri(string text){
   Uri result;
   if(!Uri.TryCreate(text,UriKind.Absolute,out result)||!string.IsNullOrEmpty(result.UserInfo)||
    !string.IsNullOrEmpty(result.Query)||!string.IsNullOrEmpty(result.Fragment)||result.AbsolutePath!="/"||
    (result.Scheme!="https"&&!(result.Scheme=="http"&&(result.Host=="127.0.0.1"||
    result.Host=="localhost"||result.Host=="[::1]"))))
    throw new ArgumentException("Use an HTTPS server address, or http://127.0.0.1 for a local test.");
   return result;
  }
 }
 internal sealed class RemoteOptions {
  internal const string ServiceAddress="https://relay-service.example";
  /// <summary>
  /// These defaults are used when the file is missing, cannot be read or names an unknown mode.
  /// </summary>
  public string Mode="local",Server=ServiceAddress,Username="",StationName="Mercury LUX";
  public bool ModeConfigured;
  internal static string PathName{get{return Path.Combine(AppSettings.SettingsDirectory,"remote.json");}}
  internal static RemoteOptions Read(){
   try{
    if(!File.Exists(PathName))return new RemoteOptions();
    RemoteOptions value=new JavaScriptSerializer().Deserialize<RemoteOptions>(File.ReadAllText(PathName));
    if(value==null||(value.Mode!="local"&&value.Mode!="host"&&value.Mode!="remote"))return new RemoteOptions();
    // Host and remote always count as configured; for local, the flag keeps whatever value the
    // file held.
    if(value.Mode=="host"||value.Mode=="remote")value.ModeConfigured=true;
    return value;
   }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||
    ex is ArgumentException||ex is InvalidOperationException){return new RemoteOptions();}
  }
  internal void Save(){
   // Writing to .tmp and then replacing or moving it leaves the previous file whole if the write
   // fails partway.
   Directory.CreateDirectory(AppSettings.SettingsDirectory);string temp=PathName+".tmp";
   File.WriteAllText(temp,RemoteJson.Encode(this),new UTF8Encoding(false));
   if(File.Exists(PathName))File.Replace(temp,PathName,null);else File.Move(temp,PathName);
  }
 }
 internal sealed class RemoteLogin {
  internal string Token,StationId;
  internal long Expires,PaidUntil;
 }
 internal static class RemoteSessionStore {
  private sealed class SessionData {
   public string Token,StationId,Username,Server;
   public long Expires,PaidUntil;
  }
  static string SessionPath{get{return Path.Combine(AppSettings.SettingsDirectory,"remote-session.bin");}}
  internal static void Save(RemoteOptions options,RemoteLogin login){
   // Nothing is stored for a missing or blank token, or for one already past Expires, which is in
   // Unix milliseconds.
   if(options==null||login==null||string.IsNullOrWhiteSpace(login.Token)||login.Expires<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())return;
   byte[] data=Encoding.UTF8.GetBytes(RemoteJson.Encode(new SessionData{Token=login.Token,StationId=login.StationId,
    Username=options.Username,Server=options.Server,Expires=login.Expires,PaidUntil=login.PaidUntil}));
   // With CurrentUser scope, only the same Windows user can decrypt the file.
   byte[] encrypted=ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser);
   Directory.CreateDirectory(AppSettings.SettingsDirectory);string temp=SessionPath+".tmp";
   try{
    File.WriteAllBytes(temp,encrypted);
    if(File.Exists(SessionPath))File.Replace(temp,SessionPath,null);else File.Move(temp,SessionPath);
   }finally{Array.Clear(data,0,data.Length);Array.Clear(encrypted,0,encrypted.Length);if(File.Exists(temp))File.Delete(temp);}
  }
  internal static RemoteLogin Read(RemoteOptions options){
   try{
    if(options==null||!File.Exists(SessionPath))return null;
    byte[] encrypted=File.ReadAllBytes(SessionPath);
    byte[] data=ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser);
    Array.Clear(encrypted,0,encrypted.Length);
    try{
     SessionData value=new JavaScriptSerializer().Deserialize<SessionData>(Encoding.UTF8.GetString(data));
     // A session for another username, another server (compared ignoring case) or past its expiry
     // is deleted, and the caller gets null as if none were saved.
     if(value==null||value.Username!=options.Username||
      !string.Equals(value.Server,options.Server,StringComparison.OrdinalIgnoreCase)||
      value.Expires<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()){Clear();return null;}
     return new RemoteLogin{Token=value.Token,StationId=value.StationId,Expires=value.Expires,PaidUntil=value.PaidUntil};
    }finally{Array.Clear(data,0,data.Length);}
   }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||
    ex is CryptographicException||ex is ArgumentException||ex is InvalidOperationException||
    ex is System.Runtime.Serialization.SerializationException){
    // A session file that cannot be read, decrypted or parsed is deleted as well.
    Clear();return null;
   }
  }
  /// <summary>
  /// IO and access errors are ignored, so a locked file is left in place without stopping the
  /// caller.
  /// </summary>
  internal static void Clear(){try{if(File.Exists(SessionPath))File.Delete(SessionPath);}
   catch(IOException) {}catch(UnauthorizedAccessException) {}}
 }
 internal sealed class RemoteApi:IDisposable {
  readonly HttpClient client;readonly Uri address;
  internal RemoteApi(string server){
   address=RemoteJson.BaseUri(server);
   // Only TLS 1.2 is offered. The 12-second timeout surfaces as the TaskCanceledException caught
   // in Request.
   HttpClientHandler handler=new HttpClientHandler{SslProtocols=SslProtocols.Tls12};
   client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(12)};
  }
  internal async Task<Dictionary<string,object>> Request(string path,object body=null,string token=null){
   // A null body means GET; any body is sent as a JSON POST.
   using(HttpRequestMessage request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(address,path))){
    if(token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
    if(body!=null)request.Content=new StringContent(RemoteJson.Encode(body),Encoding.UTF8,"application/json");
    HttpResponseMessage response;
    try{response=await client.SendAsync(request);}
    catch(HttpRequestException ex){AppDiagnostics.Record("Remote API transport "+path,ex);
     throw new IOException("Could not reach "+address.Host+". "+ex.GetBaseException().Message,ex);}
    catch(TaskCanceledException ex){AppDiagnostics.Record("Remote API timeout "+path,ex);
     throw new IOException("The request to "+address.Host+" timed out. Check the Internet connection and try again.",ex);}
    using(response){
     string text=await response.Content.ReadAsStringAsync();
     if(text.Length>65536)throw new IOException("Server response is too large.");
     Dictionary<string,object> value=RemoteJson.Decode(text);
     // The body is parsed before the status is checked, so an error reply that is not JSON throws
     // from the parser instead. An empty error body parses to null, and the reason phrase is shown.
     if(!response.IsSuccessStatusCode)throw new IOException(value==null?response.ReasonPhrase:RemoteJson.Text(value,"error"));
     return value;
    }
   }
  }
  public void Dispose() {client.Dispose();}
 }
 internal sealed class RemoteCommandResult {
  internal readonly bool Ok;internal readonly string Error;
  /// <summary>
  /// Error is never null; a null error becomes an empty string.
  /// </summary>
  internal RemoteCommandResult(bool ok,string error){Ok=ok;Error=error??"";}
 }
}
