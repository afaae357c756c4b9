/*
 * Runs melee for each zombie against a target ped. Attack checks range and falls back to Approach,
 * which re-issues a follow task at most once every 600 ms. Per-zombie state is kept by handle in a
 * shared dictionary, and each entry's AttackClock limits hits to one every 850 ms. A hit that
 * would drop health to 100 or below instead sets health to 101, writes a one-line defeat record
 * and blocks every zombie's attacks for 5 seconds through the shared downUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

public static class ZallaDex
{
    sealed class Entry { public long Follow; public AttackClock Clock = new AttackClock(); }
    static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    const string Dict = "melee@unarmed@streamed_core";
    const string Clip = "short_0_punch";
    /// <summary>
    /// downUntil is shared by every zombie, so one defeat pauses all attacks. nextLog lets Log
    /// write at most one line every 2 seconds and drops the rest.
    /// </summary>
    static long downUntil, nextLog;
    static int serial;
    static long Now() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }
    static bool Busy(Ped p) { return !p.Exists() || p.IsDead || p.IsClimbing || p.IsJumping || p.IsFalling || p.IsRagdoll; }
    /// <summary>
    /// An entry is created the first time a handle is seen. Entries are removed only by the pruning
    /// at the end of Attack.
    /// </summary>
    static Entry State(Ped p) { Entry v; if (!entries.TryGetValue(p.Handle, out v)) { v = new Entry(); entries[p.Handle] = v; } return v; }
    static void Log(string text)
    {
        long t = Now(); if (t < nextLog) return; nextLog = t + 2000;
        try { File.AppendAllText("SelranixZombie-hit.log", DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); } catch {}
    }
    public static void Approach(Ped zombie, Ped target)
    {
        if (Busy(zombie) || !target.Exists() || target.IsDead) return;
        var s = State(zombie); long now = Now(); if (now < s.Follow) return; s.Follow = now + 600;
        Function.Call(Hash.REQUEST_ANIM_DICT, Dict);
        Function.Call(Hash.TASK_GO_TO_ENTITY, zombie, target, -1, 1.1f, 1.6f, 0f, 0);
    }
    public static void Attack(Ped zombie, Ped target)
    {
        if (Busy(zombie) || !target.Exists() || target.IsDead || Now() < downUntil) return;
        Vector3 d = target.Position - zombie.Position;
        bool tank = zombie.Model.Hash == Game.GenerateHash("ds_riot") || zombie.Model.Hash == Game.GenerateHash("ds_shredder");
        // Tank models reach 2.8 m instead of 2.25 m. For example, d = (2, 1, 0.5) has length about
        // 2.29, so a normal zombie approaches while a tank strikes.
        if (d.Length() > (tank ? 2.8f : 2.25f) || Math.Abs(d.Z) > 1.8f) { Approach(zombie, target); return; }
        long now = Now(); Entry s = State(zombie); if (!s.Clock.Take(now)) return;
        // Atan2(-x, y) turns the offset into a heading in degrees, so a target straight along +Y
        // gives 0.
        zombie.Heading = (float)(Math.Atan2(-d.X, d.Y) * 180 / Math.PI);
        try { zombie.Task.PlayAnimation(Dict, Clip, 8f, 850, AnimationFlags.UpperBodyOnly); } catch (Exception e) { Log("ANIMATION_ERROR " + e.GetType().Name); }
        int before = Function.Call<int>(Hash.GET_ENTITY_HEALTH, target); bool vulnerable = Function.Call<bool>(Hash.GET_ENTITY_CAN_BE_DAMAGED, target);
        if (AttackClock.Defeated(before, 8) && vulnerable)
        {
            // At 105 hp, 105 - 8 = 97 is at most 100, so health is set to 101 instead of applying
            // the hit.
            Function.Call(Hash.SET_ENTITY_HEALTH, target, 101);
            try
            {
                string line = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "\t" + target.Handle + "\t" + zombie.Handle + "\t" + (++serial) + "\n";
                string path = "SelranixZombie-defeat.tsv", tmp = path + ".tmp";
                // The line is written to a .tmp file and then swapped in, so the record file holds
                // only the latest defeat. If the write fails, the 250 ms lock brings a retry soon.
                File.WriteAllText(tmp, line, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                downUntil = now + 5000; Log("LETHAL intercepted; player remains alive hp=101; native arena defeat queued");
            }
            catch (Exception e) { downUntil = now + 250; Log("DEFEAT_WRITE_RETRY " + e.GetType().Name); }
        }
        else { target.ApplyDamage(8); Log("HIT hp=" + before + "->" + Function.Call<int>(Hash.GET_ENTITY_HEALTH, target) + " canBeDamaged=" + vulnerable + " apiInvincible=" + target.IsInvincible); }
        // Pruning starts only once there are more than 512 entries. It drops entries whose attack
        // clock and follow time are both more than 20 s old.
        if (entries.Count > 512) { var stale = new List<int>(); foreach (var e in entries) if (now - e.Value.Clock.Next > 20000 && now - e.Value.Follow > 20000) stale.Add(e.Key); foreach (int k in stale) entries.Remove(k); }
    }
}
internal sealed class AttackClock
{
    public long Next;
    public bool Ready(long now) { return now >= Next; }
    /// <summary>
    /// Take both checks readiness and arms the cooldown, so calling Ready alone never uses up a
    /// slot.
    /// </summary>
    public bool Take(long now) { if (!Ready(now)) return false; Next = now + 850; return true; }
    public static bool Defeated(int hp, int damage) { return hp - damage <= 100; }
}
