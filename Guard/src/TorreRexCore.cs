/*
 * Keeps a saved protection commitment: a plan's settings and time windows are checked, then
 * applied at once if they keep protection at least as strict, or else held as one pending change
 * that Tick applies after a delay. Policy.Active takes a plan and a Unix-millisecond time and
 * decides whether protection is in force, and NeedsRecovery uses that result to ask for a
 * relaunch. Signed contact tickets, checked against an embedded RSA key, can turn protection off
 * or open an uninstall window, and each grant id works only once. StateStore reads the JSON state
 * with structural checks, falls back to the newest readable backup, and writes through a temp file
 * that is read back before it replaces the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Management;
/// <summary>
/// Window times are in milliseconds, and Validate requires protect &lt;= start &lt;= end &lt; wake,
/// with start - protect equal to leadMinutes.
/// </summary>
public class Settings{public bool enabled;public string scope="scheduled";public string editFrom="09:00";public string editUntil="18:00";public int leadMinutes=60;public int changeDelayMinutes=60;public bool startupShield=true;}public class Window{public long protect;public long start;public long end;public long wake;}
public class SignedContactTicket{public string payload;public string signature;}
public class ContactGrant{public string id;public string device;public string profile;public string purpose;public string context;public long issuedAt;public long expiresAt;public int minutes;}
public class Plan{public Settings settings=new Settings();public Window[] windows=new Window[0];public object nightConfig;public long generatedAt;public long validUntil;public bool manual;public bool nightOnly;
public bool cancelPending;public SignedContactTicket contactTicket;}
public class Pending{public Plan value;public long at;public string fingerprint;}public class State{public int protocolVersion=3;public Plan current=new Plan();public Pending pending;public string profile;public long heartbeat;public long lastLaunch;public long serviceStartedAt;public long sessionDetectedAt;public long shieldAt;public long uninstallUntil;public string error="";public string accepted="";public string rejected="";public string requestError="";public bool autoEnable;public bool recoveredFromBackup;
public string[] contactGrants=new string[0];}public class Manifest{public string exe;public string profile;public string sid;public string sourceExe;}
/// <summary>
/// In custom scope, a window whose end has passed but whose wake has not comes first; otherwise the
/// local minute of day is tested against the edit range, which wraps past midnight when from &gt;=
/// until (22:00–06:00 allows editing when m &gt;= 1320 or m &lt; 360). Outside that range, and in
/// "always" scope with no window, a MaxValue sentinel window is returned.
/// </summary>
public static class Policy{public static Window Active(Plan p,long now){if(p==null||!p.settings.enabled)return null;if(p.settings.scope=="custom"){var exceptional=p.windows.FirstOrDefault(w=>w.end<=now&&now<w.wake);if(exceptional!=null)return exceptional;var d=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(now).ToLocalTime();int m=d.Hour*60+d.Minute,f=Minute(p.settings.editFrom),u=Minute(p.settings.editUntil);bool inside=f<u?(m>=f&&m<u):(m>=f||m<u);return inside?null:new Window{start=long.MaxValue,end=long.MaxValue,wake=long.MaxValue};}var w=p.windows.FirstOrDefault(x=>x.protect<=now&&now<x.wake);if(w==null&&p.settings.scope=="always")w=new Window{start=long.MaxValue,end=long.MaxValue,wake=long.MaxValue};return w;}
/// <summary>
/// Safe(a,b) holds when b is no weaker than a: a disabled a allows anything; otherwise b must stay
/// enabled, keep the same scope and custom range or move to "always", never leave "always", keep
/// the lead (unless b is "always") and the delay no shorter, and keep the startup shield.
/// NeedsRecovery holds off for 5000 ms after the last attempt.
/// </summary>
static int Minute(string text){if(text==null||!Regex.IsMatch(text,"^([01]\\d|2[0-3]):[0-5]\\d$"))throw new Exception("Invalid edit window");TimeSpan t;if(!TimeSpan.TryParse(text,out t))throw new Exception("Invalid edit window");return (int)t.TotalMinutes;}public static bool Safe(Settings a,Settings b){return !a.enabled||(b.enabled&&(b.scope=="always"||a.scope==b.scope&&(a.scope!="custom"||a.editFrom==b.editFrom&&a.editUntil==b.editUntil))&&(a.scope!="always"||b.scope=="always")&&(b.scope=="always"||b.leadMinutes>=a.leadMinutes)&&b.changeDelayMinutes>=a.changeDelayMinutes&&(!a.startupShield||b.startupShield));}public static bool NeedsRecovery(Plan p,long now,bool running,long lastAttempt){return Active(p,now)!=null&&!running&&!(now-lastAttempt<5000);}
/// <summary>
/// Custom scope rejects from == until, because Active would then treat every minute as inside the
/// edit range and never protect.
/// </summary>
public static void Validate(Plan p,long now){if(p==null||p.settings==null||p.windows==null||p.windows.Length>5000||p.settings.leadMinutes<1||p.settings.leadMinutes>1440||p.settings.changeDelayMinutes<1||p.settings.changeDelayMinutes>1440)throw new Exception("Invalid protection plan");if(p.settings.scope!="scheduled"&&p.settings.scope!="always"&&p.settings.scope!="custom")throw new Exception("Invalid protection scope");var ef=Minute(p.settings.editFrom);var eu=Minute(p.settings.editUntil);if(p.settings.scope=="custom"&&ef==eu)throw new Exception("Invalid edit window");foreach(var w in p.windows)
if(w.protect>w.start||w.start>w.end||w.end>=w.wake||w.wake-w.start>24*60*60*1000L||w.start-w.protect!=p.settings.leadMinutes*60000L)throw new Exception("Invalid window");
// An enabled plan needs nightConfig, and its validUntil must lie after now and within 372 days.
if(p.settings.enabled&&(p.nightConfig==null||p.validUntil<=now||p.validUntil>now+372L*86400000L))throw new Exception("Expired/invalid plan");
}
/// <summary>
/// The order matters: a repeated fingerprint is ignored first, then tickets and cancels, which skip
/// Validate, then night-only refreshes, and only then stricter-or-delayed changes.
/// </summary>
public static void Submit(State s,Plan p,string fingerprint,long now){
if(s.accepted==fingerprint||(s.pending!=null&&s.pending.fingerprint==fingerprint))return;
if(p.contactTicket!=null){ApplyContact(s,p.contactTicket,now);s.accepted=fingerprint;return;}
if(p.cancelPending){s.pending=null;s.accepted=fingerprint;return;}Validate(p,now);
// A night-only update may replace windows and night data only; any change among the seven settings
// fields is refused.
if(p.nightOnly){Settings a=s.current.settings,b=p.settings;if(a.enabled!=b.enabled||a.scope!=b.scope||a.editFrom!=b.editFrom||a.editUntil!=b.editUntil||a.leadMinutes!=b.leadMinutes||
a.changeDelayMinutes!=b.changeDelayMinutes||a.startupShield!=b.startupShield)throw new Exception("Night update cannot change guard settings");
// The pending plan takes the new windows, with protect recomputed from its own lead, e.g. start
// 10:00 with a 30-minute lead gives protect 09:30, so it still passes Validate's lead rule.
s.recoveredFromBackup=false;s.current=p;s.accepted=fingerprint;if(s.pending!=null){s.pending.value.nightConfig=p.nightConfig;s.pending.value.validUntil=p.validUntil;s.pending.value.windows=p.windows.Select(w=>new Window{start=w.start,end=w.end,wake=w.wake,protect=w.start-s.pending.value.settings.leadMinutes*60000L}).ToArray();}return;}
if(s.pending!=null)throw new Exception("A protection change is already pending");
// A weaker change waits the current delay, e.g. 60 minutes gives at = now + 3,600,000; accepted
// stays unchanged, but the pending fingerprint still blocks resubmission.
if(!Policy.Safe(s.current.settings,p.settings)){s.pending=new Pending{value=p,at=now+s.current.settings.changeDelayMinutes*60000L,fingerprint=fingerprint};return;}
s.recoveredFromBackup=false;
if(p.manual)s.autoEnable=false;
// Tick promotes a due pending plan once and records its fingerprint as accepted.
s.current=p;s.pending=null;s.accepted=fingerprint;}public static void Tick(State s,long now){if(s.pending!=null&&s.pending.at<=now){s.current=s.pending.value;s.accepted=s.pending.fingerprint;s.pending=null;}}
/// <summary>
/// RSA public key in XML form, used only to check ticket signatures.
/// </summary>
const string ContactPublicKey="<RSAKeyValue><Modulus>wqUAKUPYXVq5XsybqiEmYkf7rkAtRpLSuXSvjdlhWX8w/iiJwPVpeSLMRAPEkWp3HMhKxk+4V8yHbWrFAW088aLp6fIK2tpApeLz7I5ZIcyQu40BiswM8+2WLmuwhYgwinUU1DbR8+sP6PzfxzA2X5pSw1r7grf0HuJpEJ7uKYgUUFexc2U2GWTD2P1CKcp6eSaDVJqLi/5MRCIrpGXvzHudhtIZhbaDoidd0OWvvACwdo554TNzntTZh+RAYfp4R+jildneq0KoBrDX0I8ujsoXD78E2q9HKiMJoy17q3eWlDMlZgzTNrr05hKf0ntBkcVYsyrp1ot1gv49pq/fow==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
public static void ApplyContact(State s,SignedContactTicket ticket,long now){
if(ticket.payload==null||ticket.payload.Length>8192||ticket.signature==null)throw new Exception("Invalid contact ticket");
// The signature covers the UTF-8 bytes of the Base64 payload text as sent, before it is decoded
// below.
using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(ContactPublicKey);if(!rsa.VerifyData(Encoding.UTF8.GetBytes(ticket.payload),"SHA256",Convert.FromBase64String(ticket.signature)))throw new Exception("Invalid contact signature");}
var serializer=new JavaScriptSerializer();var grant=serializer.Deserialize<ContactGrant>(Encoding.UTF8.GetString(Convert.FromBase64String(ticket.payload)));
// The grant is bound to this profile by the lowercase hex SHA-256 of the lowercased full path, so
// the path matches without regard to case.
string profile;using(var sha=SHA256.Create())profile=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(s.profile).ToLowerInvariant()))).Replace("-","").ToLowerInvariant();
// A grant may live at most 120 s, may be issued at most 30 s ahead of now, must carry an id not
// used before, and must have minutes equal to 0.
if(grant.profile!=profile||grant.expiresAt<=now||grant.issuedAt>now+30000||grant.expiresAt-grant.issuedAt>120000||string.IsNullOrEmpty(grant.id)||(s.contactGrants??new string[0]).Contains(grant.id)||grant.minutes!=0)throw new Exception("Expired or mismatched contact grant");
// "disable" turns off the current plan and drops any pending change at once; "uninstall" opens a
// 600,000 ms window.
if(grant.purpose=="disable"){s.current.settings.enabled=false;s.pending=null;s.autoEnable=false;}else if(grant.purpose=="uninstall"){s.uninstallUntil=now+10L*60000;}else throw new Exception("Contact grant cannot authorize this operation");
// The id is recorded so that the same grant cannot be applied a second time.
s.contactGrants=(s.contactGrants??new string[0]).Concat(new[]{grant.id}).ToArray();
}}
/// <summary>
/// The 4 MiB limit here matches the raw-length check in Read.
/// </summary>
public static class StateStore{static JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=4*1024*1024};
public static State Read(string file,string profile){
string raw=File.ReadAllText(file);if(raw.Length>4*1024*1024||raw.IndexOf('\0')>=0)throw new Exception("Invalid state data");
// Required keys are checked on the raw dictionary because typed deserialization would fill missing
// fields with defaults, and enabled would silently become false.
var root=json.Deserialize<Dictionary<string,object>>(raw);if(root==null||!root.ContainsKey("current")||!root.ContainsKey("profile"))throw new Exception("Incomplete state");
var current=root["current"] as Dictionary<string,object>;if(current==null||!current.ContainsKey("settings")||!current.ContainsKey("windows"))throw new Exception("Incomplete commitment");
var settings=current["settings"] as Dictionary<string,object>;if(settings==null||!settings.ContainsKey("enabled"))throw new Exception("Missing protection state");
State s=json.Deserialize<State>(raw);
if(s==null||s.current==null||s.current.settings==null||s.current.windows==null||!string.Equals(Path.GetFullPath(s.profile),Path.GetFullPath(profile),StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid state/profile");
if(s.pending!=null&&(s.pending.value==null||s.pending.value.settings==null||s.pending.value.windows==null))throw new Exception("Invalid pending commitment");
// Saved windows are only checked for order here; the lead rule is not enforced on load.
foreach(var w in s.current.windows)if(w==null||w.protect>w.start||w.start>w.end||w.end>=w.wake)throw new Exception("Invalid saved protection window");
return s;}
/// <summary>
/// Candidates are the .bak file and any "~RF*.TMP" files, newest write time first; the first one
/// that passes Read wins.
/// </summary>
public static State Load(string file,string profile){try{return Read(file,profile);}catch{State recovered=null;var backups=new[]{file+".bak"}.Concat(Directory.GetFiles(Path.GetDirectoryName(file),Path.GetFileName(file)+"~RF*.TMP")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc);foreach(var candidate in backups){try{recovered=Read(candidate,profile);break;}catch{}}
// With no readable candidate the original file is left in place and loading fails.
if(recovered==null)throw new Exception("保护状态损坏且无有效备份，已停止恢复；原文件保留，不会重置保护约定");
// The unreadable file is kept under a UTC millisecond timestamp suffix.
if(File.Exists(file))File.Copy(file,file+".damaged-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
// Writing with backup off skips reading the damaged file, which would throw, and keeps it from
// becoming .bak.
recovered.recoveredFromBackup=true;Write(file,recovered,false);return recovered;}}
public static void Write(string file,State s,bool backup=true){
byte[] data=Encoding.UTF8.GetBytes(json.Serialize(s));string tmp=file+".tmp";
// WriteThrough plus Flush(true) pushes the bytes to disk before the temp file is read back.
using(var fs=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){fs.Write(data,0,data.Length);fs.Flush(true);}
// The temp file must parse for the same profile, and with backup on the current file must also
// read cleanly before File.Replace turns it into .bak; a failure throws and leaves the original
// untouched.
Read(tmp,s.profile);if(File.Exists(file)){if(backup)Read(file,s.profile);File.Replace(tmp,file,backup?file+".bak":null);}else File.Move(tmp,file);}}
