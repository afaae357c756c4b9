using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Math;

// Plays the arena controller's and the zombie mod's part for ZallaDex: spawns the arena's actors,
// lists them in SelranixZombie-actors.tsv and lets each zombie attack the player every tick.
public sealed class ArenaExample : Script
{
    /// <summary>
    /// The hipster ped is spawned and listed, but only the other peds are driven to attack.
    /// </summary>
    readonly List<Ped> zombies = new List<Ped>();
    bool spawned;
    public ArenaExample() { Interval = 100; Tick += Update; }
    void Update(object sender, EventArgs e)
    {
        Ped player = Game.Player.Character;
        if (!player.Exists()) return;
        if (!spawned)
        {
            // Set before spawning so that the spawn runs at most once.
            spawned = true;
            var lines = new List<string>();
            foreach (var (model, role, offset) in new[] { ("ywr_zombies", 0, new Vector3(1.5f, 0f, 0f)), ("ywr_zombies", 0, new Vector3(0f, 8f, 0f)), ("ds_riot", 1, new Vector3(-12f, 0f, 0f)), ("a_m_y_hipster_01", 0, new Vector3(0f, -4f, 0f)) })
            {
                Ped ped = World.CreatePed(new Model(model), player.Position + offset);
                if (ped == null) continue;
                // One tab-separated line per ped: handle, role (1 only for ds_riot), 200.
                lines.Add(ped.Handle + "\t" + role + "\t200");
                if (model != "a_m_y_hipster_01") zombies.Add(ped);
            }
            File.WriteAllLines("SelranixZombie-actors.tsv", lines);
            // Attacks start on the next tick, 100 ms later.
            return;
        }
        foreach (Ped zombie in zombies) ZallaDex.Attack(zombie, player);
    }
}
