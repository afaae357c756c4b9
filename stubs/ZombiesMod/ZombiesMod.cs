// Stand-in for the zombie mod: turns peds into zombies that hunt their target, with the members RaltaTra looks up.
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace ZombiesMod.Zombies
{
    public sealed class ZombiePed
    {
        public static int ZombieDamage = 15;

        internal ZombiePed(Ped ped) { Ped = ped; }

        public Ped Ped { get; }
        public Ped Target { get; set; }
        public bool PlayAudio { get; set; }
    }
}

namespace ZombiesMod.Static
{
    public static class Relationships
    {
        /// <summary>Whether zombies and the player's group are set to hate each other.</summary>
        public static bool Hostile { get; private set; }

        public static void SetRelationships() => Hostile = true;
    }
}

namespace ZombiesMod.Scripts
{
    using ZombiesMod.Zombies;

    public static class ZombieCreator
    {
        internal static readonly List<ZombiePed> Zombies = new List<ZombiePed>();

        public static bool Runners { get; set; } = true;

        public static ZombiePed InfectPed(Ped ped, int health, bool overrideAsFastZombie)
        {
            ped.MaxHealth = health;
            ped.Health = health;
            var zombie = new ZombiePed(ped);
            Zombies.Add(zombie);
            Console.WriteLine("[ZombiesMod] infected " + ped.Handle + " with health " + health + (Runners || overrideAsFastZombie ? " (runner)" : ""));
            return zombie;
        }
    }

    /// <summary>The mod's script: each zombie walks to its target, runners faster.</summary>
    public sealed class ScriptEventHandler : Script
    {
        public static ScriptEventHandler Instance { get; private set; }

        public ScriptEventHandler()
        {
            Instance = this;
            Interval = 250;
            Tick += (sender, e) =>
            {
                ZombieCreator.Zombies.RemoveAll(z => !z.Ped.Exists() || z.Ped.IsDead);
                foreach (var z in ZombieCreator.Zombies)
                    if (z.Target != null && z.Target.Exists() && !z.Target.IsDead)
                        Function.Call(Hash.TASK_GO_TO_ENTITY, z.Ped, z.Target, -1, 1.5f, ZombieCreator.Runners ? 3f : 1f, 0f, 0);
            };
        }
    }
}
