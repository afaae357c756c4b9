/*
 * Tests the zombie scripts, mostly with the world run in this process and last in a Host.
 * ZallaDex.Attack is called directly on spawned peds, while RaltaTra and ArenaExample are driven
 * by raising their ticks. The scripts work through files in the game folder:
 * SelranixZombie-actors.tsv lists actors as handle, role and health, SelranixZombie-defeat.tsv
 * marks a defeat, and SelranixZombie-hit.log records hits.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GTA;
using Xunit;

namespace Scripts.Tests
{
    public class ZombieTests
    {
        static readonly string[] Arena = { "ywr_zombies ped 0 1", "ds_riot ped 0 1", "ds_shredder ped 0 1", "a_m_y_hipster_01 ped 0 1" };

        [Fact]
        public void ZallaDexHitsOnItsClockApproachesFromAfarAndStopsAtDefeat()
        {
            var dir = World.Start(Arena);
            var player = Game.Player.Character;
            var near = World.Spawn("ywr_zombies", 1f, 0f);
            var far = World.Spawn("ywr_zombies", 0f, 20f);

            // The far ped, 20 units away, is not hit but is set to follow the player.
            ZallaDex.Attack(far, player);
            Assert.Equal(player.Handle, GameWorld.Get(far.Handle).FollowHandle);

            // Two attacks in a row deal only one hit of 8, from 200 to 192. After 900 ms the clock
            // allows another, from 192 to 184.
            ZallaDex.Attack(near, player);
            ZallaDex.Attack(near, player);
            Assert.Equal(192, player.Health);
            Thread.Sleep(900);
            ZallaDex.Attack(near, player);
            Assert.Equal(184, player.Health);

            // From 108 the hit leaves 101 rather than 100. It also writes the defeat file, with
            // the player's and the attacker's handles in its second and third fields; later
            // attacks change nothing.
            player.Health = 108;
            Thread.Sleep(900);
            ZallaDex.Attack(near, player);
            Assert.Equal(101, player.Health);
            var defeat = File.ReadAllText(Path.Combine(dir, "SelranixZombie-defeat.tsv")).Split('\t');
            Assert.Equal(new[] { player.Handle.ToString(), near.Handle.ToString() }, defeat.Skip(1).Take(2));
            Thread.Sleep(900);
            ZallaDex.Attack(near, player);
            Assert.Equal(101, player.Health);
            Assert.Contains("HIT hp=200->192", File.ReadAllText(Path.Combine(dir, "SelranixZombie-hit.log")));
        }

        [Fact]
        public void RaltaTraInfectsListedArenaActorsOnceAndKeepsItsRules()
        {
            var dir = World.Start(Arena);
            var script = new RaltaTra();
            void Tick() => typeof(Script).GetMethod("RaiseTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(script, null);

            // Without the zombie mod nothing happens but the logged failure until it is tried again five seconds later.
            Tick();
            Assert.Contains("FileNotFoundException", File.ReadAllText("RaltaTra.log"));
            File.Copy(World.Built("stubs/ZombiesMod", "ZombiesMod.dll"), Path.Combine(dir, "scripts", "ZombiesMod.dll"));
            var mod = Assembly.LoadFrom(Path.Combine(dir, "scripts", "ZombiesMod.dll"));
            // Zombies is a static list inside the loaded ZombiesMod assembly, and it is cleared so
            // the counts below start at zero.
            var zombies = (System.Collections.IList)mod.GetType("ZombiesMod.Scripts.ZombieCreator").GetField("Zombies", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            zombies.Clear();
            Activator.CreateInstance(mod.GetType("ZombiesMod.Scripts.ScriptEventHandler"));
            // Resetting retry lets the next tick try again at once instead of after the
            // five-second wait.
            typeof(RaltaTra).GetField("retry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(script, DateTime.MinValue);

            var zombie = World.Spawn("ywr_zombies", 5f, 0f);
            var tank = World.Spawn("ds_riot", 6f, 0f);
            var other = World.Spawn("a_m_y_hipster_01", 7f, 0f);
            var roleTwo = World.Spawn("ywr_zombies", 8f, 0f);
            var weak = World.Spawn("ywr_zombies", 9f, 0f);
            // Rows are handle, role and health, plus one line that is not a row. While the
            // models-only flag exists, the tick infects nobody.
            File.WriteAllLines("SelranixZombie-actors.tsv", new[] { zombie.Handle + "\t0\t300", tank.Handle + "\t1\t900", other.Handle + "\t0\t200", roleTwo.Handle + "\t2\t200", weak.Handle + "\t0\t60", "junk" });
            File.WriteAllText("SelranixZombieModelsOnly.flag", "");
            Tick();
            Assert.Empty(zombies);

            File.Delete("SelranixZombieModelsOnly.flag");
            Tick();
            Tick();
            Assert.Contains("Arena AI ready; controller-owned actors only", File.ReadAllText("RaltaTra.log"));
            // Of the five listed actors only zombie and tank are infected, so the hipster model,
            // the role-2 row and the 60-health row are skipped. The tank takes its listed health,
            // and the first zombie targets the player.
            Assert.Equal(2, zombies.Count);
            Assert.Equal(900, tank.Health);
            Assert.True(zombie.IsFireProof && zombie.IsPersistent);
            Assert.Equal(player(zombies[0]), Game.Player.Character.Handle);
            Assert.Equal(8, mod.GetType("ZombiesMod.Zombies.ZombiePed").GetField("ZombieDamage").GetValue(null));

            // Here 101 repeats of an infected row are followed by a new actor, and the count stays
            // at 2. So no actor is infected twice, and the actor on the 102nd line is not taken
            // in.
            File.WriteAllLines("SelranixZombie-actors.tsv", Enumerable.Repeat(zombie.Handle + "\t0\t300", 101));
            var more = World.Spawn("ywr_zombies", 3f, 3f);
            File.AppendAllText("SelranixZombie-actors.tsv", more.Handle + "\t0\t300\n");
            Tick();
            Assert.Equal(2, zombies.Count);

            int player(object z) => ((Ped)z.GetType().GetProperty("Target").GetValue(z)).Handle;
        }

        [Fact]
        public void ArenaExampleSpawnsItsActorsOnceWhenTheZombieModelsAreMissing()
        {
            World.Start("a_m_y_hipster_01 ped 0 1");
            var example = (Script)Activator.CreateInstance(Assembly.LoadFrom(World.Built("006_zombieai/src/tooling/zombie-ai/example", "ZallaDex.Example.dll")).GetType("ArenaExample"));
            // Three ticks still give one actors row and two world entities, so the example spawns
            // only once.
            for (int i = 0; i < 3; i++) example.RaiseTick();
            Assert.Single(File.ReadAllLines("SelranixZombie-actors.tsv"));
            Assert.Equal(2, GameWorld.Entities.Count);
        }

        [Fact]
        public void ArenaRunsInTheHostUntilThePlayerIsDefeated()
        {
            var game = World.GameFolder(Arena);
            using (var host = new Host(game, World.Built("stubs/ZombiesMod", "ZombiesMod.dll"), World.Built("005_arenascripts/src/arena_scripts", "RaltaTra.dll"),
                World.Built("006_zombieai/src/tooling/zombie-ai", "ZallaDex.dll"), World.Built("006_zombieai/src/tooling/zombie-ai/example", "ZallaDex.Example.dll")))
            {
                // The host runs for up to 40 seconds until the arena writes its defeat file, and
                // ZombiesMod must then have reported three infections.
                Assert.True(host.Until(() => File.Exists(Path.Combine(game, "SelranixZombie-defeat.tsv")), 40), host.Output);
                Assert.Contains("Arena AI ready", File.ReadAllText(Path.Combine(game, "RaltaTra.log")));
                Assert.Equal(3, host.Output.Split('\n').Count(l => l.StartsWith("[ZombiesMod] infected")));
                Assert.Contains("HIT hp=200->192", File.ReadAllText(Path.Combine(game, "SelranixZombie-hit.log")));
            }
        }
    }
}
