/*
 * Lets this machine join a remote host's LAN game. One loop polls the host over UDP, rewrites each
 * reply's port to a loopback TCP listener and passes the reply to local port 6112. Another loop
 * pipes each local connection to the host. Both loops and Dispose share one cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DotaLink {
public static class WarcraftProtocol{
 public static byte[] SearchGame(){return new byte[]{0xf7,0x2f,0x10,0,0x50,0x58,0x33,0x57,0x1a,0,0,0,0,0,0,0};}
 /// <summary>
 /// Checks that the size is 40–4096 bytes and equals the little-endian length in bytes 2–3, and
 /// that the fixed header fields match, else throws FormatException. The port is the last two
 /// bytes, low byte first, so a packet ending 0xE0,0x17 gives 6112.
 /// </summary>
 public static int GamePort(byte[] packet){if(packet==null||packet.Length<40||packet.Length>4096||packet[0]!=0xf7||packet[1]!=0x30||(packet[2]|packet[3]<<8)!=packet.Length)throw new FormatException("Некорректное объявление игры.");if(packet[4]!=0x50||packet[5]!=0x58||packet[6]!=0x33||packet[7]!=0x57||BitConverter.ToUInt32(packet,8)!=26u)throw new FormatException("Игра должна быть Warcraft III 1.26a.");return packet[packet.Length-2]|packet[packet.Length-1]<<8;}
 /// <summary>
 /// Returns a validated copy and leaves the caller's array unchanged; port 50000 (0xC350) is
 /// written as 0x50, 0xC3.
 /// </summary>
 public static byte[] RewritePort(byte[] packet,int port){GamePort(packet);if(port<1||port>65535)throw new ArgumentOutOfRangeException("port");var n=(byte[])packet.Clone();n[n.Length-2]=(byte)(port&255);n[n.Length-1]=(byte)(port>>8);return n;}
 /// <summary>
 /// Decodes UTF-8 from offset 20 up to the first zero byte, and never reads into the two trailing
 /// port bytes.
 /// </summary>
 public static string Name(byte[] packet){GamePort(packet);int z=20;while(z<packet.Length-2&&packet[z]!=0)++z;return Encoding.UTF8.GetString(packet,20,z-20);}
}

public sealed class GameBridge:IDisposable{
 /// <summary>
 /// Status is raised on the loops' thread-pool threads, not on the thread that called Start.
 /// </summary>
 public event Action<string> Status;void Tell(string s){var h=Status;if(h!=null)h(s);}
 readonly string host,local;readonly int gamePort;readonly CancellationTokenSource stop=new CancellationTokenSource();readonly List<TcpClient> clients=new List<TcpClient>();TcpListener listener;UdpClient udp;
 public int ProxyPort{get;private set;}
 public GameBridge(string host,string local,int gamePort=6112){this.host=host;this.local=local;this.gamePort=gamePort;}
 /// <summary>
 /// Port 0 lets the OS choose a free port, and ProxyPort is read back before the announce loop uses
 /// it. If the UDP socket cannot bind to the local address, the listener is stopped before
 /// rethrowing.
 /// </summary>
 public void Start(){listener=new TcpListener(IPAddress.Loopback,0);listener.Start(4);ProxyPort=((IPEndPoint)listener.LocalEndpoint).Port;try{udp=new UdpClient(new IPEndPoint(IPAddress.Parse(local),0));}catch{listener.Stop();throw;}Task.Run(AcceptLoop);Task.Run(DiscoverLoop);}
 async Task AcceptLoop(){while(!stop.IsCancellationRequested){TcpClient client=null;try{client=await listener.AcceptTcpClientAsync();TcpClient c=client;Task.Run(()=>Forward(c));}catch{if(client!=null)client.Close();if(stop.IsCancellationRequested)break;}}}
 /// <summary>
 /// Both sockets are tracked so Dispose can close them. Connecting gets 6 s, and cancellation also
 /// surfaces here as a timeout but is not reported. Once either copy direction ends, finally closes
 /// both sockets, which ends the other direction too.
 /// </summary>
 async Task Forward(TcpClient client){var remote=new TcpClient(AddressFamily.InterNetwork);lock(clients){clients.Add(client);clients.Add(remote);}try{remote.Client.Bind(new IPEndPoint(IPAddress.Parse(local),0));remote.NoDelay=true;client.NoDelay=true;var connect=remote.ConnectAsync(host,gamePort);if(await Task.WhenAny(connect,Task.Delay(6000,stop.Token))!=connect)throw new TimeoutException("Хозяин игры не отвечает.");await connect;Tell("Подключено к игре. Не закрывай DotaLink.");var a=client.GetStream();var b=remote.GetStream();await Task.WhenAny(a.CopyToAsync(b,32768,stop.Token),b.CopyToAsync(a,32768,stop.Token));}catch(Exception ex){if(!stop.IsCancellationRequested)Tell("Соединение с игрой: "+ex.Message);}finally{client.Close();remote.Close();lock(clients){clients.Remove(client);clients.Remove(remote);}}}
 /// <summary>
 /// The pending receive survives across iterations, so a reply later than the 900 ms wait is read
 /// next round without starting a second receive. The waiting hint appears when a wait times out
 /// more than 8 s after the last relayed announcement. Unexpected errors drop the pending receive
 /// and retry after 1.5 s.
 /// </summary>
 async Task DiscoverLoop(){Task<UdpReceiveResult> receive=null;var lastSeen=DateTime.MinValue;using(var announce=new UdpClient(AddressFamily.InterNetwork)){while(!stop.IsCancellationRequested){try{var search=WarcraftProtocol.SearchGame();await udp.SendAsync(search,search.Length,new IPEndPoint(IPAddress.Parse(host),gamePort));if(receive==null)receive=udp.ReceiveAsync();if(await Task.WhenAny(receive,Task.Delay(900,stop.Token))==receive){var r=await receive;receive=null;if(!r.RemoteEndPoint.Address.Equals(IPAddress.Parse(host)))continue;var packet=r.Buffer;if(WarcraftProtocol.GamePort(packet)!=gamePort){Tell("В настройках Warcraft у хозяина укажи игровой порт 6112.");continue;}var local=WarcraftProtocol.RewritePort(packet,ProxyPort);await announce.SendAsync(local,local.Length,new IPEndPoint(IPAddress.Loopback,6112));lastSeen=DateTime.UtcNow;Tell("Найдена игра: "+WarcraftProtocol.Name(packet)+". Открой «Локальная сеть».");}else if((DateTime.UtcNow-lastSeen).TotalSeconds>8)Tell("Жду игру хозяина. Он должен создать карту в «Локальной сети».");await Task.Delay(1100,stop.Token);}catch(OperationCanceledException){return;}catch(ObjectDisposedException){return;}catch(FormatException ex){Tell(ex.Message);await Task.Delay(1200);}catch(Exception ex){receive=null;if(stop.IsCancellationRequested)return;Tell("Поиск игры: "+ex.Message);await Task.Delay(1500);}}}}
 /// <summary>
 /// Repeated calls return at once, and closing the sockets ends the pending awaits in both loops.
 /// </summary>
 public void Dispose(){if(stop.IsCancellationRequested)return;stop.Cancel();if(udp!=null)udp.Close();if(listener!=null)listener.Stop();lock(clients){foreach(var c in clients)c.Close();clients.Clear();}}
}}
