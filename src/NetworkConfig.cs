/*
 * Describes a private ZeroTier network that carries only game traffic, and prepares this machine
 * to join it. Subnet picks random /24 prefixes until Overlap finds no clash with a local
 * interface. Config turns the chosen prefix into an address pool, a route and the flow rules from
 * GameRules. Firewall replaces or removes per-network Windows firewall rules, running netsh
 * through Netsh one protocol at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DotaLink {
    public static class NetworkConfig {
        /// <summary>
        /// Pairs alternate key then value, so Rule("MATCH_IP_DEST_PORT_RANGE","start",1,"end",2)
        /// gives type, start=1 and end=2.
        /// </summary>
        private static Dictionary<string,object> Rule(string type, params object[] pairs){
            var r=new Dictionary<string,object>{{"type",type}};
            for(int i=0;i<pairs.Length;i+=2)r[(string)pairs[i]]=pairs[i+1];
            return r;
        }
        /// <summary>
        /// Each run of MATCH entries goes with the ACTION after it, and the final DROP rejects
        /// whatever no group accepted. The groups are ARP (EtherType 2054), IPv4 (2048) ICMP
        /// (protocol 1), and three port pairings each for TCP (6) and UDP (17), for 36 entries in
        /// all.
        /// </summary>
        public static object[] GameRules(){
            var rules=new List<object>();
            rules.Add(Rule("MATCH_ETHERTYPE","etherType",2054));rules.Add(Rule("ACTION_ACCEPT"));
            rules.Add(Rule("MATCH_ETHERTYPE","etherType",2048));rules.Add(Rule("MATCH_IP_PROTOCOL","ipProtocol",1));rules.Add(Rule("ACTION_ACCEPT"));
            foreach(int proto in new[]{6,17}){
                // Each array holds source start and end, then destination start and end: 6112 to
                // the dynamic range 49152-65535, the reverse, and 6112 to 6112.
                foreach(var p in new[]{new[]{6112,6112,49152,65535},new[]{49152,65535,6112,6112},new[]{6112,6112,6112,6112}}){
                    rules.Add(Rule("MATCH_ETHERTYPE","etherType",2048));rules.Add(Rule("MATCH_IP_PROTOCOL","ipProtocol",proto));
                    rules.Add(Rule("MATCH_IP_SOURCE_PORT_RANGE","start",p[0],"end",p[1]));
                    rules.Add(Rule("MATCH_IP_DEST_PORT_RANGE","start",p[2],"end",p[3]));
                    rules.Add(Rule("ACTION_ACCEPT"));
                }
            }
            rules.Add(Rule("ACTION_DROP"));
            return rules.ToArray();
        }
        public static object Config(string subnet,string title){
            var config=new Dictionary<string,object>();
            config.Add("name","DotaLink · "+title);config.Add("private",true);config.Add("enableBroadcast",true);
            config.Add("v4AssignMode",new{zt=true});
            config.Add("v6AssignMode",new Dictionary<string,object>{{"zt",false},{"rfc4193",false},{"6plane",false}});
            config.Add("ipAssignmentPools",new[]{new{ipRangeStart=subnet+".10",ipRangeEnd=subnet+".250"}});
            config.Add("routes",new[]{new{target=subnet+".0/24",via=(string)null}});
            config.Add("rules",GameRules());
            return config;
        }
        /// <summary>
        /// Accepts addresses and routes the network assigns, but no global addresses, default route
        /// or DNS from it.
        /// </summary>
        public static object JoinOptions(){return new{allowManaged=true,allowGlobal=false,allowDefault=false,allowDNS=false};}
        public static bool Overlap(string subnet){
            var wanted=IPAddress.Parse(subnet+".1").GetAddressBytes();
            foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach(var u in nic.GetIPProperties().UnicastAddresses){
                    if(u.Address.AddressFamily!=AddressFamily.InterNetwork || IPAddress.IsLoopback(u.Address))continue;
                    var have=u.Address.GetAddressBytes();var mask=u.IPv4Mask.GetAddressBytes();bool same=true;
                    for(int i=0;i<4;i++)same&=(have[i]&mask[i])==(wanted[i]&mask[i]);
                    if(same)return true;
                }
            return false;
        }
        /// <summary>
        /// There are up to 120 tries. The first 60 use 10.100-249.x, the rest 172.16-31.x, and the
        /// third octet is 1-250. Bytes {7,3,…} on an early try give "10.107.4". Throws if every try
        /// overlaps.
        /// </summary>
        public static string Subnet(){
            for(int i=0;i<120;i++){
                var b=InviteCodec.RandomBytes(3);
                string c=i<60?"10."+(100+(b[0]%150))+"."+(1+(b[1]%250)):"172."+(16+(b[0]%16))+"."+(1+(b[1]%250));
                if(!Overlap(c))return c;
            }
            throw new InvalidOperationException("Не нашёл свободную подсеть. Отключи другие игровые VPN и повтори.");
        }
        public static string Node(string value){
            // " DLF-0123456789" becomes "0123456789"; anything but ten hex digits after the prefix
            // throws.
            value=(value??"").Trim().ToLowerInvariant();if(value.StartsWith("dlf-"))value=value.Substring(4);
            if(!System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[0-9a-f]{10}\z"))throw new FormatException("Код компьютера должен иметь вид DLF-0123456789.");
            return value;
        }
        public static async Task Firewall(SavedSession s,bool add){
            // Both values are placed into netsh arguments, so they are checked before any command
            // runs.
            if(!System.Text.RegularExpressions.Regex.IsMatch(s.NetworkId??"",@"\A[0-9a-f]{16}\z"))throw new FormatException("Неверная сеть.");
            IPAddress parsed;if(!IPAddress.TryParse(s.Subnet+".0",out parsed))throw new FormatException("Неверная подсеть.");
            foreach(string proto in new[]{"TCP","UDP","ICMPv4"}){
                string name="DotaLink-"+s.NetworkId+"-"+proto;
                // Deleting first, with failures ignored, lets add=true replace an earlier rule and
                // add=false remove one, even if none exists.
                await Netsh("advfirewall firewall delete rule name=\""+name+"\"",false);
                if(add){string ports=proto=="ICMPv4"?"":" localport=6112";
                    // Allows inbound traffic only from the network's /24: TCP or UDP to local port
                    // 6112, and ICMP type 8 with any code.
                    await Netsh("advfirewall firewall add rule name=\""+name+"\" dir=in action=allow protocol="+(proto=="ICMPv4"?"icmpv4:8,any":proto)+ports+" remoteip="+s.Subnet+".0/24 profile=any",true);
                }
            }
        }
        private static Task Netsh(string args,bool mustSucceed){
            return Task.Run(()=>{
                var p=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"netsh.exe"),args){
                    UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true
                };
                using(var process=Process.Start(p)) {
                    // Both streams are drained at the same time before waiting, so a full output
                    // pipe cannot hold netsh until the timeout.
                    Task<string> output=process.StandardOutput.ReadToEndAsync();
                    Task<string> error=process.StandardError.ReadToEndAsync();
                    // On timeout the call throws whatever mustSucceed is; a non-zero exit code
                    // throws only when mustSucceed is set.
                    if(!process.WaitForExit(15000)) { try{process.Kill();}catch{} throw new InvalidOperationException("Настройка брандмауэра не завершилась."); }
                    Task.WaitAll(output,error);
                    if(mustSucceed && process.ExitCode!=0)throw new InvalidOperationException("Не удалось добавить правило брандмауэра. Запусти программу от имени администратора.");
                }
            });
        }
    }
}
