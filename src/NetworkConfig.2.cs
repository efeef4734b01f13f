/*
 * Keeps the saved session per Windows user and builds the virtual network settings. SessionStore
 * stores SavedSession as DPAPI-encrypted JSON in the local app-data folder. NetworkConfig builds
 * the network configuration and join options, picks a random private /24 that no local interface
 * covers, normalizes computer codes and manages inbound netsh firewall rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DotaLink {
public sealed class SavedSession{public string Mode,NetworkId,Subnet,RoomName,Invite,Password,FriendId,GamePath;public bool Connected;public string HostIP{get{return Subnet+".1";}}public string GuestIP{get{return Subnet+".2";}}}
public static class SessionStore {
 public static string Folder{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DotaLink");}}
 static string FilePath{get{return Path.Combine(Folder,"session.dat");}}
 /// <summary>
 /// Writing to a .tmp file and then replacing or moving it means an interrupted write leaves the
 /// previous session file intact.
 /// </summary>
 public static void Save(SavedSession s){Directory.CreateDirectory(Folder);var bytes=System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(s)),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);var temp=FilePath+".tmp";File.WriteAllBytes(temp,bytes);if(File.Exists(FilePath))File.Replace(temp,FilePath,null);else File.Move(temp,FilePath);}
 /// <summary>
 /// Returns null when no file exists; a file that cannot be decrypted or parsed, such as one saved
 /// under another user, throws.
 /// </summary>
 public static SavedSession Load(){if(!File.Exists(FilePath))return null;try{return Json.Read<SavedSession>(Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FilePath),null,System.Security.Cryptography.DataProtectionScope.CurrentUser)));}catch{throw new InvalidOperationException("Не удалось открыть сохранённую комнату. Используй ту же учётную запись Windows.");}}
 public static void Clear(){if(File.Exists(FilePath))File.Delete(FilePath);}
}

public static class NetworkConfig {
 static Dictionary<string,object> Rule(string type,params object[] pairs){var r=new Dictionary<string,object>{{"type",type}};for(int i=0;i<pairs.Length;i+=2)r[(string)pairs[i]]=pairs[i+1];return r;}
 /// <summary>
 /// Rules are an ordered list in which each run of matches is closed by an action. After ARP and
 /// ICMP, TCP (6) and UDP (17) each get three accepted port pairs: 6112 to 49152–65535, the
 /// reverse, and 6112 to 6112. The final drop catches the rest, making 36 entries in all.
 /// </summary>
 public static object[] GameRules(){
  var rules=new List<object>{Rule("MATCH_ETHERTYPE","etherType",0x0806),Rule("ACTION_ACCEPT"),Rule("MATCH_ETHERTYPE","etherType",0x0800),Rule("MATCH_IP_PROTOCOL","ipProtocol",1),Rule("ACTION_ACCEPT")};
  foreach(var protocol in new[]{6,17})foreach(var port in new[]{new[]{6112,6112,49152,65535},new[]{49152,65535,6112,6112},new[]{6112,6112,6112,6112}}){rules.Add(Rule("MATCH_ETHERTYPE","etherType",0x0800));rules.Add(Rule("MATCH_IP_PROTOCOL","ipProtocol",protocol));rules.Add(Rule("MATCH_IP_SOURCE_PORT_RANGE","start",port[0],"end",port[1]));rules.Add(Rule("MATCH_IP_DEST_PORT_RANGE","start",port[2],"end",port[3]));rules.Add(Rule("ACTION_ACCEPT"));}
  rules.Add(Rule("ACTION_DROP"));
  return rules.ToArray();
 }
 /// <summary>
 /// Addresses .10–.250 are assigned automatically, which leaves .1 and .2, used by HostIP and
 /// GuestIP, outside the pool. IPv6 assignment is off and the route covers the whole /24.
 /// </summary>
 public static object Config(string subnet,string title){return new Dictionary<string,object>{{"name","DotaLink · "+title},{"private",true},{"enableBroadcast",true},{"v4AssignMode",new{zt=true}},{"v6AssignMode",new Dictionary<string,object>{{"zt",false},{"rfc4193",false},{"6plane",false}}},{"ipAssignmentPools",new[]{new{ipRangeStart=subnet+".10",ipRangeEnd=subnet+".250"}}},{"routes",new[]{new{target=subnet+".0/24",via=(string)null}}},{"rules",GameRules()}};}
 public static object JoinOptions(){return new{allowManaged=true,allowGlobal=false,allowDefault=false,allowDNS=false};}
 public static bool Overlap(string subnet){var host=IPAddress.Parse(subnet+".1").GetAddressBytes();foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())foreach(var a in nic.GetIPProperties().UnicastAddresses){if(a.Address.AddressFamily!=AddressFamily.InterNetwork||IPAddress.IsLoopback(a.Address))continue;var addr=a.Address.GetAddressBytes();var mask=a.IPv4Mask.GetAddressBytes();bool same=true;for(int i=0;i<4;i++)same&=(addr[i]&mask[i])==(host[i]&mask[i]);if(same)return true;}return false;}
 /// <summary>
 /// Makes up to 120 tries: the first 60 in 10.100–249.x, then 172.16–31.x, with the third octet
 /// 1–250. Random bytes 200 and 7 give "10.150.8".
 /// </summary>
 public static string Subnet(){for(int i=0;i<120;i++){var bytes=InviteCodec.RandomBytes(3);var candidate=i<60?"10."+(100+bytes[0]%150)+"."+(1+bytes[1]%250):"172."+(16+bytes[0]%16)+"."+(1+bytes[1]%250);if(!Overlap(candidate))return candidate;}throw new InvalidOperationException("Не нашёл свободную подсеть. Отключи другие игровые VPN и повтори.");}
 /// <summary>
 /// "DLF-ABCDEF0123" becomes "abcdef0123"; anything other than ten hex digits after the prefix
 /// throws.
 /// </summary>
 public static string Node(string value){value=(value??"").Trim().ToLowerInvariant();if(value.StartsWith("dlf-"))value=value.Substring(4);if(!Regex.IsMatch(value,"\\A[0-9a-f]{10}\\z"))throw new FormatException("Код компьютера должен иметь вид DLF-0123456789.");return value;}
 /// <summary>
 /// Each of the three named rules is deleted first, with failure ignored, so re-adding never
 /// duplicates it and add=false only removes. Added rules allow inbound traffic from the /24 on
 /// local port 6112, or ICMP type 8 with any code.
 /// </summary>
 public static async Task Firewall(SavedSession s,bool add){if(!Regex.IsMatch(s.NetworkId??"","\\A[0-9a-f]{16}\\z"))throw new FormatException("Неверная сеть.");IPAddress subnet;if(!IPAddress.TryParse(s.Subnet+".0",out subnet))throw new FormatException("Неверная подсеть.");foreach(var protocol in new[]{"TCP","UDP","ICMPv4"}){var rule="DotaLink-"+s.NetworkId+"-"+protocol;await Netsh("advfirewall firewall delete rule name=\""+rule+"\"",false);if(add){var port=protocol=="ICMPv4"?"":" localport=6112";await Netsh("advfirewall firewall add rule name=\""+rule+"\" dir=in action=allow protocol="+(protocol=="ICMPv4"?"icmpv4:8,any":protocol)+port+" remoteip="+s.Subnet+".0/24 profile=any",true);}}}
 /// <summary>
 /// Both output streams are drained asynchronously so a full pipe cannot stall netsh. After 15 s
 /// the process is killed and an error is thrown, and the exit code matters only when mustSucceed
 /// is set.
 /// </summary>
 static Task Netsh(string args,bool mustSucceed){return Task.Run(delegate(){var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"netsh.exe"),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using(var process=Process.Start(info)){var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(15000)){try{process.Kill();}catch{}throw new InvalidOperationException("Настройка брандмауэра не завершилась.");}Task.WaitAll(output,error);if(mustSucceed&&process.ExitCode!=0)throw new InvalidOperationException("Не удалось добавить правило брандмауэра. Запусти программу от имени администратора.");}});}
}}
