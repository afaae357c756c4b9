/*
 * Every 500 ms, this turns game peds listed in an external tab-separated file into ZombiesMod
 * zombies that chase the player, reaching the mod's types only through reflection. Setup loads the
 * mod assembly, waits for its event handler instance, adjusts static settings and caches the
 * infection method and target property. Each later tick rereads the file, converts each newly
 * valid actor once and forgets handles that drop out. While a flag file exists, no work is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GTA;
using GTA.Native;

public sealed class RaltaTra : Script
{
    private Assembly lib;
    private MethodInfo infect;
    private PropertyInfo target;
    private bool ready;
    private readonly HashSet<int> known = new HashSet<int>();
    /// <summary>
    /// Earliest UTC time for the next setup attempt or error log; each setup attempt or logged
    /// error moves it five seconds ahead, which throttles both.
    /// </summary>
    private DateTime retry = DateTime.MinValue;
    public RaltaTra(){Interval=500;Tick+=Update;}
    private void Log(string s){try{File.AppendAllText("RaltaTra.log",DateTime.Now.ToString("s")+" "+s+Environment.NewLine);}catch{}}
    private void Update(object sender,EventArgs e)
    {
        try
        {
            if(File.Exists("SelranixZombieModelsOnly.flag"))return;
            if(!ready)
            {
                if(DateTime.UtcNow<retry)return;
                retry=DateTime.UtcNow.AddSeconds(5);lib=Assembly.LoadFrom("scripts/ZombiesMod.dll");
                var se=lib.GetType("ZombiesMod.Scripts.ScriptEventHandler",true);
                // Until the handler instance exists, the tick ends here and ready stays false, so
                // setup is retried five seconds later.
                if(se.GetProperty("Instance",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic).GetValue(null,null)==null)return;
                var creator=lib.GetType("ZombiesMod.Scripts.ZombieCreator",true);
                creator.GetProperty("Runners",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic).SetValue(null,false,null);
                lib.GetType("ZombiesMod.Static.Relationships",true).GetMethod("SetRelationships",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic).Invoke(null,null);
                infect=creator.GetMethod("InfectPed",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic);
                target=lib.GetType("ZombiesMod.Zombies.ZombiePed",true).GetProperty("Target",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
                lib.GetType("ZombiesMod.Zombies.ZombiePed").GetField("ZombieDamage",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic).SetValue(null,8);
                ready=true;Log("Arena AI ready; controller-owned actors only");
            }
            if(!File.Exists("SelranixZombie-actors.tsv"))return;
            // A file over 100 lines is ignored entirely, not truncated.
            var lines=File.ReadAllLines("SelranixZombie-actors.tsv");if(lines.Length>100)return;
            var player=Game.Player.Character;if(!player.Exists()||player.IsDead)return;
            var current=new HashSet<int>();
            foreach(var line in lines)
            {
                var parts=line.Split('\t');
                // A row needs three integer fields: a positive handle, role 0 or 1, and life from
                // 100 to 50000. For example, 1234\t1\t500 passes, while 1234\t2\t500 is skipped.
                if(parts.Length!=3||!int.TryParse(parts[0],out int handle)||!int.TryParse(parts[1],out int role)||!int.TryParse(parts[2],out int life)||handle<=0||role<0||role>1||life<100||life>50000)continue;
                var ped=new Ped(handle);
                if(!ped.Exists()||ped.IsDead)continue;
                int hash=ped.Model.Hash;if(hash!=Game.GenerateHash("ywr_zombies")&&hash!=Game.GenerateHash("ds_riot")&&hash!=Game.GenerateHash("ds_shredder"))continue;
                current.Add(handle);
                // Converted handles are added to current first, so pruning keeps them and they are
                // never infected twice.
                if(known.Contains(handle))continue;
                var z=infect.Invoke(null,new object[]{ped,life,false});
                target.SetValue(z,player,null);ped.IsFireProof=true;ped.IsPersistent=true;
                lib.GetType("ZombiesMod.Zombies.ZombiePed").GetProperty("PlayAudio").SetValue(z,true,null);
                if(role==1)Function.Call(unchecked((Hash)(-1452570157180153684L)),ped,false);
                Function.Call(unchecked((Hash)(-6222817867460529944L)),ped,false);
                known.Add(handle);
            }
            // Forgets handles that were missing or invalid this tick, so a handle that reappears
            // is infected again.
            known.RemoveWhere(handle=>!current.Contains(handle));
        }
        catch(Exception ex){if(!ready||DateTime.UtcNow>=retry){Log(ex.ToString());retry=DateTime.UtcNow.AddSeconds(5);}}
    }
}
