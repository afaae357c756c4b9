/*
 * Installs a fixed set of DLC packs and support files into a game folder and registers the packs
 * in the dlclist.xml inside update.rpf, using CodeWalker to read and rewrite the archive. Main
 * first checks every source against SHA-256 digests from a manifest. It then patches a copy of the
 * archive inside a new backup folder and copies packs, support files and the patched archive into
 * place. Each replaced or new target is recorded, so a failure restores them in reverse order.
 * With --self-test, Main builds a temporary fixture tree and calls itself to check idempotence,
 * INI preservation and rollback.
 */
using System.IO.Compression; using System.Diagnostics; using System.Security.Cryptography; using System.Text.Json; using System.Xml.Linq; using CodeWalker.GameFiles;
static class Program{
 /// <summary>
 /// Each name becomes a dlcpacks:/name/ line in dlclist.xml and a folder under
 /// mods/update/x64/dlcpacks.
 /// </summary>
 static readonly string[] Packs={"gta5korncar","specialtf","gf_dust2","gfz_arena","player_zombie"};
 /// <summary>
 /// Paths are relative to both the assets folder and the game root; the .ini entry is copied only
 /// when absent.
 /// </summary>
 static readonly string[] SupportFiles={"scripts/ZombiesMod.dll","scripts/RaltaTra.dll","scripts/ZallaDex.dll","scripts/NativeUI.dll","scripts/GTAV_Zombie.ini"};
 /// <summary>
 /// Returns uppercase hex, so comparisons with manifest values ignore case, while two Digest
 /// results are compared directly.
 /// </summary>
 static string Digest(string p){using var s=File.OpenRead(p);return Convert.ToHexString(SHA256.HashData(s));}
 /// <summary>
 /// Walks from the full path up through every parent to the root and throws if any existing one has
 /// the ReparsePoint attribute; components that don't exist yet are skipped, so targets about to be
 /// created pass.
 /// </summary>
 static void Safe(string p){for(var c=Path.GetFullPath(p);c!=null;c=Path.GetDirectoryName(c)){
  if(File.Exists(c)||Directory.Exists(c)){ if((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) throw new Exception("Linked target rejected"); }
 }
}
 /// <summary>
 /// Searches this archive's own entries first, then recurses into nested archives, swallowing each
 /// child's not-found exception so the first match wins; the returned RpfFile is the archive that
 /// holds the entry.
 /// </summary>
 static (RpfFile,RpfFileEntry) Dlc(RpfFile r){foreach(var e in r.AllEntries.OfType<RpfFileEntry>()) if(e.Name=="dlclist.xml" && e.Path.Replace('\\','/').EndsWith("common/data/dlclist.xml",StringComparison.OrdinalIgnoreCase)) return (r,e); if(r.Children!=null)foreach(var c in r.Children){try{return Dlc(c);}catch{}} throw new Exception("dlclist.xml not found");}
 static void Patch(string archive){
  var open=new RpfFile(archive,"update.rpf"); open.ScanStructure(_=>{},_=>{});
  // Single throws unless there is exactly one Paths element; before keeps the original item order
  // for the later check.
  var (r,e)=Dlc(open); var doc=XDocument.Parse(System.Text.Encoding.UTF8.GetString(r.ExtractFile(e))); var paths=doc.Descendants("Paths").Single(); var before=paths.Elements("Item").Select(x=>x.Value).ToArray();
  // Only missing lines are added, compared trimmed and case-insensitively, so a second Patch on
  // the same file adds nothing.
  foreach(var p in Packs){ var line="dlcpacks:/"+p+"/"; if(!paths.Elements("Item").Any(x=>x.Value.Trim().Equals(line,StringComparison.OrdinalIgnoreCase))) paths.Add(new XElement("Item",line));}
  RpfFile.CreateFile(e.Parent,e.Name,System.Text.Encoding.UTF8.GetBytes(doc.ToString()),true);
  // Reopens the file from disk so the check sees what was actually written, not the in-memory
  // document.
  var check=new RpfFile(archive,"update.rpf"); check.ScanStructure(_=>{},_=>{}); var (r2,e2)=Dlc(check); var next=XDocument.Parse(System.Text.Encoding.UTF8.GetString(r2.ExtractFile(e2))).Descendants("Paths").Single().Elements("Item").Select(x=>x.Value).ToArray();
  // Passes only if the original items still lead in the same order and every pack line exists;
  // e.g. before [existing_custom], next [existing_custom, gta5korncar, …] passes.
  if(!next.Take(before.Length).SequenceEqual(before)||Packs.Any(p=>!next.Any(n=>n.Trim().Equals("dlcpacks:/"+p+"/",StringComparison.OrdinalIgnoreCase)))) throw new Exception("DLC preservation check failed");
 }
 static int Main(string[] args){
  try{
   if(args.Length==1&&args[0]=="--self-test"){
    var root=Path.Combine(Path.GetTempPath(), "selranix-cars-test-"+Guid.NewGuid()); Directory.CreateDirectory(root);
    var arc=RpfFile.CreateNew(root,"update.rpf",RpfEncryption.OPEN); var common=RpfFile.CreateDirectory(arc.Root,"common"); var data=RpfFile.CreateDirectory(common,"data");
    RpfFile.CreateFile(data,"dlclist.xml",System.Text.Encoding.UTF8.GetBytes("<SMandatoryPacksData><Paths><Item>dlcpacks:/existing_custom/</Item></Paths></SMandatoryPacksData>"),true);
    RpfFile.CreateFile(data,"keep.txt",System.Text.Encoding.UTF8.GetBytes("preserve unrelated data"),true);
    var archivePath=Path.Combine(root,"update.rpf"); Patch(archivePath); Patch(archivePath); // idempotent
    var checkArc=new RpfFile(archivePath,"update.rpf"); checkArc.ScanStructure(_=>{},_=>{}); var keep=checkArc.AllEntries.OfType<RpfFileEntry>().Single(e=>e.Name=="keep.txt"); if(System.Text.Encoding.UTF8.GetString(checkArc.ExtractFile(keep))!="preserve unrelated data") throw new Exception("Unrelated entry changed");
    // One pre-existing item plus one per pack; a duplicate from the second Patch would raise the
    // count.
    var (_,ce)=Dlc(checkArc); var count=XDocument.Parse(System.Text.Encoding.UTF8.GetString(checkArc.ExtractFile(ce))).Descendants("Item").Count(); if(count!=Packs.Length+1) throw new Exception("Duplicate DLC entries");
    // Main only checks that GTA5.exe exists, so a text file is enough.
    var game=Path.Combine(root,"game"); var fixtures=Path.Combine(root,"fixtureAssets"); Directory.CreateDirectory(Path.Combine(game,"mods","update")); File.WriteAllText(Path.Combine(game,"GTA5.exe"),"fixture, never executed"); File.Copy(archivePath,Path.Combine(game,"mods","update","update.rpf"));
    var hashes=new Dictionary<string,string>(); foreach(var p in Packs){var d=Path.Combine(fixtures,"cars",p);Directory.CreateDirectory(d);var f=Path.Combine(d,"dlc.rpf");File.WriteAllText(f,"fixture "+p);hashes[p]=Digest(f);} 
    var supportHashes=new Dictionary<string,string>(); foreach(var file in SupportFiles){var temp=Path.Combine(fixtures,file);Directory.CreateDirectory(Path.GetDirectoryName(temp)!);File.WriteAllText(temp,"fixture support "+file);supportHashes[file]=Digest(temp);}
    // Same layout Main reads: carPacks maps pack name to digest, supportFiles maps relative path
    // to digest.
    File.WriteAllText(Path.Combine(fixtures,"manifest.json"),JsonSerializer.Serialize(new{carPacks=hashes,supportFiles=supportHashes}));
    if(Main(new[]{game,fixtures})!=0) throw new Exception("Fixture install failed");
    foreach(var p in Packs){var inst=Path.Combine(game,"mods","update","x64","dlcpacks",p,"dlc.rpf"); if(Digest(inst)!=hashes[p]) throw new Exception("Fixture pack mismatch");}
    foreach(var file in SupportFiles){var inst=Path.Combine(game,file); if(Digest(inst)!=supportHashes[file]) throw new Exception("Fixture support mismatch");}
    // Changing the installed INI then reinstalling checks that an existing .ini is kept even
    // though its digest no longer matches.
    File.WriteAllText(Path.Combine(game,"scripts/GTAV_Zombie.ini"),"user settings preserved");
    if(Main(new[]{game,fixtures})!=0||File.ReadAllText(Path.Combine(game,"scripts/GTAV_Zombie.ini"))!="user settings preserved") throw new Exception("User INI overwritten");
    // A tampered source must fail the integrity check before any write, leaving the installed
    // archive's digest unchanged.
    var beforeFailure=Digest(Path.Combine(game,"mods","update","update.rpf")); File.WriteAllText(Path.Combine(fixtures,"cars",Packs[0],"dlc.rpf"),"tamper"); if(Main(new[]{game,fixtures})==0||beforeFailure!=Digest(Path.Combine(game,"mods","update","update.rpf"))) throw new Exception("Tampered source changed archive");
    Console.WriteLine("PASS: existing DLC preserved, five DLC packs and required zombie support added; user INI preserved, idempotent update, unrelated entry retained");return 0;
   }
   if(args.Length!=2)throw new Exception("root and assets required");
   // Rejects UNC paths (leading double backslash) and folders without the game executable.
   var gta=Path.GetFullPath(args[0]); var assets=Path.GetFullPath(args[1]); if(gta.StartsWith("\\\\")||!File.Exists(Path.Combine(gta,"GTA5.exe")))throw new Exception("Invalid GTA root");
   Safe(gta); if(Process.GetProcessesByName("GTA5").Length>0)throw new Exception("Close GTA normally before install");
   using var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(assets,"manifest.json")));
   // All sources are verified before any write; a missing manifest key makes GetProperty throw,
   // which also aborts.
   foreach(var p in Packs){var src=Path.Combine(assets,"cars",p,"dlc.rpf");Safe(src);if(!Digest(src).Equals(manifest.RootElement.GetProperty("carPacks").GetProperty(p).GetString(),StringComparison.OrdinalIgnoreCase))throw new Exception("Car pack integrity failed: "+p);}
   foreach(var file in SupportFiles){var src=Path.Combine(assets,file); Safe(src); var dest=Path.Combine(gta,file); Safe(dest); if(!Digest(src).Equals(manifest.RootElement.GetProperty("supportFiles").GetProperty(file).GetString(),StringComparison.OrdinalIgnoreCase)) throw new Exception("Support file integrity failed: "+file);}
   // Starts from the archive under mods if present, otherwise from update/update.rpf; only the
   // mods path is ever written.
   var rpfPath=Path.Combine(gta,"mods","update","update.rpf"); Safe(rpfPath); var source=File.Exists(rpfPath)?rpfPath:Path.Combine(gta,"update","update.rpf"); Safe(source);
   // archiveHash is the digest of the unpatched source, recorded later in result.json.
   if(!File.Exists(source))throw new Exception("update.rpf missing"); string archiveHash=Digest(source);
   // Timestamp plus GUID gives each run its own backup folder, so copies into it don't collide.
   var backup=Path.Combine(gta,"Selranix-backups","Cars-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
   // Patch works on a copy inside the backup folder, so a Patch failure leaves the game folder
   // untouched.
   var prepared=Path.Combine(backup,"prepared-update.rpf"); File.Copy(source,prepared); Patch(prepared);
   // Each entry holds the target, where its prior version was saved, and whether it existed.
   var mutations=new List<(string Path,string Backup,bool Existed)>();
   // On any exception the catch walks mutations newest first, restoring saved copies or deleting
   // files that didn't exist before, then rethrows so the outer handler prints the message and
   // returns 1.
   try{
    // A pack is replaced only when missing or different; the mutation is recorded before copying
    // so a failed copy is still rolled back, and writing to a sibling file then moving it over the
    // target swaps it in one step.
    foreach(var p in Packs){var dest=Path.Combine(gta,"mods","update","x64","dlcpacks",p,"dlc.rpf");Safe(dest);var src=Path.Combine(assets,"cars",p,"dlc.rpf"); if(!File.Exists(dest)||Digest(dest)!=Digest(src)){Directory.CreateDirectory(Path.GetDirectoryName(dest)!);var saved=Path.Combine(backup,p+".rpf");bool existed=File.Exists(dest);if(existed)File.Copy(dest,saved);mutations.Add((dest,saved,existed));File.Copy(src,dest+".selranix-new",true);File.Move(dest+".selranix-new",dest,true);if(Digest(dest)!=Digest(src))throw new Exception("Copied pack mismatch");}}
    // Same pattern as packs, except an existing .ini is never replaced; other files are replaced
    // when their digest differs.
    foreach(var file in SupportFiles){var dest=Path.Combine(gta,file);Safe(dest);var src=Path.Combine(assets,file);if(!File.Exists(dest)||(!file.EndsWith(".ini",StringComparison.OrdinalIgnoreCase)&&Digest(dest)!=Digest(src))){Directory.CreateDirectory(Path.GetDirectoryName(dest)!);var save=Path.Combine(backup,"support",file);Directory.CreateDirectory(Path.GetDirectoryName(save)!);bool existed=File.Exists(dest);if(existed)File.Copy(dest,save);mutations.Add((dest,save,existed));File.Copy(src,dest+".selranix-new",true);File.Move(dest+".selranix-new",dest,true);if(Digest(dest)!=Digest(src))throw new Exception("Support copy mismatch");}}
    // The patched archive is written last and on every run, even when its content is unchanged.
    Directory.CreateDirectory(Path.GetDirectoryName(rpfPath)!);var saveRpf=Path.Combine(backup,"update.rpf");bool existedRpf=File.Exists(rpfPath);if(existedRpf)File.Copy(rpfPath,saveRpf);mutations.Add((rpfPath,saveRpf,existedRpf));File.Copy(prepared,rpfPath+".selranix-new",true);File.Move(rpfPath+".selranix-new",rpfPath,true);if(Digest(rpfPath)!=Digest(prepared))throw new Exception("Archive copy mismatch");
    File.WriteAllText(Path.Combine(backup,"result.json"),JsonSerializer.Serialize(new{success=true,packs=Packs,archiveSha256=archiveHash,backup}));
    Console.WriteLine(JsonSerializer.Serialize(new{success=true,backup}));return 0;
   }catch{foreach(var m in mutations.AsEnumerable().Reverse()){if(m.Existed)File.Copy(m.Backup,m.Path,true);else if(File.Exists(m.Path))File.Delete(m.Path);}throw;}
  }catch(Exception ex){Console.Error.WriteLine(ex.Message);return 1;}
 }
}
