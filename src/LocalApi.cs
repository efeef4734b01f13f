using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace DotaLink {
public static class Json{
 public static string Write(object value){return new JavaScriptSerializer().Serialize(value);}
 public static T Read<T>(string value){return new JavaScriptSerializer().Deserialize<T>(value);}
 /// <summary>
 /// A missing key or a null value gives an empty string.
 /// </summary>
 public static string Str(IDictionary<string,object> d,string k){return d.ContainsKey(k)&&d[k]!=null?Convert.ToString(d[k]):"";}
}

public sealed class LocalApi:IDisposable{
 HttpClient http;
 public LocalApi(){
  // A missing token file and one that cannot be read produce different messages.
  string token;var p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZeroTier\\One\\authtoken.secret");if(!File.Exists(p))throw new InvalidOperationException("Сначала установи ZeroTier One и дождись запуска службы. Кнопка установки находится сверху.");try{token=File.ReadAllText(p).Trim();}catch{throw new InvalidOperationException("Для доступа к игровой сети запусти DotaLink от имени администратора.");}
  http=new HttpClient(new HttpClientHandler{UseProxy=false,AllowAutoRedirect=false}){BaseAddress=new Uri("http://127.0.0.1:9993"),Timeout=TimeSpan.FromSeconds(4)};http.DefaultRequestHeaders.Add("X-ZT1-Auth",token);
 }
 public async System.Threading.Tasks.Task<Dictionary<string,object>> Call(string path,string method="GET",object data=null,bool missingOk=false){
  // Any transport failure, including the 4 s timeout, becomes InvalidOperationException. A 404
  // yields an empty dictionary when missingOk is set or the method is DELETE, and any other
  // failure throws with the status code.
  using(var request=new HttpRequestMessage(new HttpMethod(method),path)){if(data!=null)request.Content=new StringContent(Json.Write(data),Encoding.UTF8,"application/json");HttpResponseMessage response;try{response=await http.SendAsync(request);}catch(Exception){throw new InvalidOperationException("Служба ZeroTier не отвечает. Запусти ZeroTier One и нажми «Проверить».");}using(response){if(response.StatusCode==HttpStatusCode.NotFound&&(missingOk||method=="DELETE"))return new Dictionary<string,object>();if(!response.IsSuccessStatusCode)throw new InvalidOperationException("ZeroTier отклонил действие ("+(int)response.StatusCode+"). Проверь, что установлена актуальная версия.");
  // An empty body also yields an empty dictionary.
  var text=await response.Content.ReadAsStringAsync();return string.IsNullOrWhiteSpace(text)?new Dictionary<string,object>():Json.Read<Dictionary<string,object>>(text);}
 }}
 public void Dispose(){http.Dispose();}
}}
