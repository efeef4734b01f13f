/*
 * Packs an invitation (network id, subnet prefix, room name and expiry ticks) into a
 * password-protected text code and back. Encode validates and serializes the fields, derives AES
 * and HMAC keys from the password and a random salt, and encrypts. It then authenticates salt, IV
 * and ciphertext together and emits "DL1-" plus unpadded URL-safe Base64. Decode reverses each
 * step and checks the MAC before decrypting.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DotaLink {
public sealed class Invitation{
 public string NetworkId,Subnet,RoomName;public long Expires;
 public string HostIP{get{return Subnet+".1";}}public string GuestIP{get{return Subnet+".2";}}
 public void Validate(){
  if(!Regex.IsMatch(NetworkId??"","\\A[0-9a-f]{16}\\z"))throw new FormatException("Неверный код сети.");
  IPAddress a;if(!IPAddress.TryParse(Subnet+".1",out a))throw new FormatException("Неверный адрес сети.");
  // Rejects anything that is not IPv4 or lies outside the 10/8, 172.16–31 and 192.168 ranges.
  var b=a.GetAddressBytes();if(b.Length!=4||b[0]!=10&&(b[0]!=172||b[1]<16||b[1]>31)&&(b[0]!=192||b[1]!=168))throw new FormatException("Требуется частная игровая сеть.");
  if(Subnet!=b[0]+"."+b[1]+"."+b[2]||string.IsNullOrWhiteSpace(RoomName)||RoomName.Length>40)throw new FormatException("Повреждено приглашение.");
  // Expires is counted in ticks and must lie between now and eight days ahead.
  if(Expires<DateTime.UtcNow.Ticks)throw new FormatException("Срок приглашения истёк. Попроси хозяина создать новое.");
  if(Expires>DateTime.UtcNow.AddDays(8).Ticks)throw new FormatException("Некорректный срок приглашения.");
 }
}
public static class InviteCodec {
 public static byte[] RandomBytes(int length) {var b=new byte[length];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return b;}
 /// <summary>
 /// Nine random bytes give 12 Base64 characters with no padding, which is within the 8–128 range
 /// that Keys enforces.
 /// </summary>
 public static string NewPassword(){return Convert.ToBase64String(RandomBytes(9)).Replace('+','A').Replace('/','B');}
 static byte[] Join(params byte[][] arrays){using(var w=new MemoryStream()){foreach(var a in arrays)w.Write(a,0,a.Length);return w.ToArray();}}
 static byte[] Slice(byte[]b,int offset,int length){var r=new byte[length];Buffer.BlockCopy(b,offset,r,0,length);return r;}
 /// <summary>
 /// PBKDF2-SHA256 with 100000 iterations yields 64 bytes: the first 32 form the AES key and the
 /// last 32 the HMAC key.
 /// </summary>
 static byte[] Keys(string password,byte[] salt){if(password==null||password.Length<8||password.Length>128)throw new FormatException("Пароль должен содержать от 8 до 128 символов.");using(var d=new Rfc2898DeriveBytes(password,salt,100000,HashAlgorithmName.SHA256))return d.GetBytes(64);}
 public static string Encode(Invitation item,string password){
  item.Validate();byte[] data;using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Encoding.UTF8,true)){w.Write(item.NetworkId);w.Write(item.Subnet);w.Write(item.RoomName);w.Write(item.Expires);}data=m.ToArray();}
  var salt=RandomBytes(16);var iv=RandomBytes(16);var keys=Keys(password,salt);byte[] cipher;using(var a=Aes.Create()){a.Key=Slice(keys,0,32);a.IV=iv;using(var e=a.CreateEncryptor())cipher=e.TransformFinalBlock(data,0,data.Length);}
  var middle=Join(salt,iv,cipher);byte[] mac;using(var h=new HMACSHA256(Slice(keys,32,32)))mac=h.ComputeHash(middle);Array.Clear(keys,0,keys.Length);
  return "DL1-"+Convert.ToBase64String(Join(middle,mac)).TrimEnd('=').Replace('+','-').Replace('/','_');
 }
 public static Invitation Decode(string text,string password){
  text=Regex.Replace(text??"","\\s","");if(!text.StartsWith("DL1-")||text.Length>2048)throw new FormatException("Вставь полный код приглашения, начинающийся с DL1-.");
  // Padding is restored to a multiple of four, so 150 characters become 152.
  var b64=text.Substring(4).Replace('-','+').Replace('_','/');b64=b64.PadRight((b64.Length+3)/4*4,'=');byte[] packet;try{packet=Convert.FromBase64String(b64);}catch{throw new FormatException("Приглашение повреждено.");}
  // Salt 16, IV 16 and MAC 32 make 64 bytes of overhead, and the ciphertext must be whole 16-byte
  // blocks, at least one.
  if(packet.Length<80||(packet.Length-64)%16!=0)throw new FormatException("Приглашение повреждено.");
  var keys=Keys(password,Slice(packet,0,16));var macInput=Slice(packet,0,packet.Length-32);byte[] actual;using(var h=new HMACSHA256(Slice(keys,32,32)))actual=h.ComputeHash(macInput);
  // All 32 bytes are compared without an early exit, and the key material is cleared before
  // throwing.
  int diff=0;for(int i=0;i<32;i++)diff|=actual[i]^packet[packet.Length-32+i];if(diff!=0){Array.Clear(keys,0,keys.Length);throw new FormatException("Неверный пароль или повреждённое приглашение.");}
  byte[] clear;using(var a=Aes.Create()){a.Key=Slice(keys,0,32);a.IV=Slice(packet,16,16);using(var d=a.CreateDecryptor())clear=d.TransformFinalBlock(packet,32,packet.Length-64);}
  // Trailing bytes after the four fields, or fields that fail Validate, reject the invite.
  Array.Clear(keys,0,keys.Length);using(var m=new MemoryStream(clear))using(var r=new BinaryReader(m,Encoding.UTF8)){var invite=new Invitation{NetworkId=r.ReadString(),Subnet=r.ReadString(),RoomName=r.ReadString(),Expires=r.ReadInt64()};if(m.Position!=m.Length)throw new FormatException("Приглашение повреждено.");invite.Validate();return invite;}
 }
}}
