/*
 * Runs the traffic script in two ways. In the first, Game starts the world in this process and the
 * test builds AddonToRoad and AddonToRoadMenu itself. In the second, Host runs the built script
 * and LemonUI assemblies, and the test types keys and commands into it. Every test goes through
 * Game, so all of them share one model list, one AddonToRoad.ini and one no-spawn rectangle, and
 * only Setting.ini differs. Results are read from settings copies, a private menu field, world
 * prints from the host and the ini files left behind.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LemonUI.Menus;
using Xunit;

namespace Scripts.Tests
{
    public class TrafficTests
    {
        /// <summary>
        /// Each entry is a model name, a kind and two numbers, written to models.txt by
        /// World.GameFolder. Only adder and zentorno are expected as traffic. The nosuchcar listed
        /// in AddonToRoad.ini has no entry here, and it is the one invalid model the menu test
        /// counts.
        /// </summary>
        static readonly string[] Models = { "adder car 7 4", "zentorno car 7 4", "dinghy boat 14 4", "firetruk car 18 6", "utillitruck car 11 6", "a_m_y_hipster_01 ped 0 1" };

        /// <summary>A game folder with the scanner's model list and the script's settings, under the names the scripts build.</summary>
        static string Game(bool started, string settings)
        {
            // With started set, the world runs in this process and the folder becomes the current
            // directory; otherwise only the folder is made, for a Host to run in.
            var dir = started ? World.Start(Models) : World.GameFolder(Models);
            File.WriteAllLines(Path.Combine(dir, @"scripts\AddonToRoad.ini"), new[] { "[Vehicles]", "Models=adder,zentorno,dinghy,firetruk,utillitruck,nosuchcar" });
            File.WriteAllText(Path.Combine(dir, @"scripts\AddonToRoad\Setting.ini"), settings);
            // The corners (25,-100), (300,-100), (300,100) and (25,100) form a rectangle from x 25
            // to 300, and the spawn test checks that every vehicle has x at most 25.
            File.WriteAllLines(Path.Combine(dir, @"scripts\AddonToRoad\NoSpawnArea.ini"), new[] { "[East]", "25,-100", "300,-100", "300,100", "25,100" });
            return dir;
        }

        /// <summary>
        /// SpawnChance 1 with a 200 ms interval makes traffic appear within seconds. MaxSpawned 3
        /// caps each world dump, and DespawnDistance 45 sits just past SpawnRadiusMax 40.
        /// </summary>
        const string Fast = "[General]\nEnabled=True\n[Spawn]\nSpawnChance=1\nSpawnIntervalMs=200\nMaxSpawned=3\nSpawnRadiusMin=20\nSpawnRadiusMax=40\nDespawnDistance=45\n[Behavior]\nSpeed=10\n[Block]\nEmergency=True\n";

        [Fact]
        public void SettingsAreClampedFreePlatesEnforcedAndSettingIniReadBack()
        {
            var dir = Game(true, Fast);
            var core = new AddonToRoad();
            Assert.Equal(AddonToRoad.LicenseTier.Free, core.CurrentTier);
            var s = core.GetSettingsCopy();
            // These values are out of range, and their clamped results are asserted below: a
            // maximum of 20 under a minimum of 50 comes back as 60, SpawnChance 1.7 becomes 1,
            // NeonOnChance -1 becomes 0, TrackerMode 7 becomes 2 and colour 99 becomes 85.
            s.SpawnRadiusMin = 50; s.SpawnRadiusMax = 20; s.DespawnDistance = 100; s.SpawnChance = 1.7f; s.NeonOnChance = -1f;
            s.TrackerMode = 7; s.TrackerBlipColor = 99; s.PlateCustomEnabled = true; s.PlatePatternsCsv = "ROADxx";
            core.ApplyRuntimeSettings(s);

            var applied = core.GetSettingsCopy();
            Assert.Equal((50f, 60f, 100f), (applied.SpawnRadiusMin, applied.SpawnRadiusMax, applied.DespawnDistance));
            Assert.Equal((1f, 0f, 2, 85), (applied.SpawnChance, applied.NeonOnChance, applied.TrackerMode, applied.TrackerBlipColor));
            // In the Free tier, custom plates are switched back off and the requested ROADxx
            // pattern is replaced by DEXTERxx.
            Assert.Equal((false, "DEXTERxx"), (applied.PlateCustomEnabled, applied.PlatePatternsCsv));

            // A second pass shows the upper bounds: a minimum of 95 is cut to 90 and a maximum of
            // 300 to 100.
            s.SpawnRadiusMin = 95; s.SpawnRadiusMax = 300;
            core.ApplyRuntimeSettings(s);
            Assert.Equal((90f, 100f), (core.GetSettingsCopy().SpawnRadiusMin, core.GetSettingsCopy().SpawnRadiusMax));

            // A second core reads Setting.ini from the current folder, so matching values prove
            // that ApplyRuntimeSettings wrote them out.
            var reread = new AddonToRoad().GetSettingsCopy();
            Assert.Equal((90f, 100f, 1f, 2, 85, "DEXTERxx"), (reread.SpawnRadiusMin, reread.SpawnRadiusMax, reread.SpawnChance, reread.TrackerMode, reread.TrackerBlipColor, reread.PlatePatternsCsv));
            Assert.Contains("SpawnRadiusMax=100", File.ReadAllText(Path.Combine(dir, @"scripts\AddonToRoad\Setting.ini")));
        }

        [Fact]
        public void MenuBuiltBeforeTheCoreShowsTheCoresSettingsOnceBound()
        {
            Game(true, Fast);
            // Clearing the static Instance makes the menu start with no core to read. The tick
            // after the core exists must bind it, and MaxSpawned then shows the 3 from the Fast
            // settings.
            typeof(AddonToRoad).GetProperty("Instance").SetValue(null, null);
            var menu = new AddonToRoadMenu();
            new AddonToRoad();
            menu.RaiseTick();
            var main = (NativeMenu)typeof(AddonToRoadMenu).GetField("mainMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
            Assert.Equal(3, main.Items.OfType<NativeListItem<int>>().Single(i => i.Title == "MaxSpawned").SelectedItem);
        }

        /// <summary>The vehicles of one world print: handle, model, x, y and plate.</summary>
        static List<(int Handle, string Model, float X, string Plate)> Vehicles(string dump)
            => dump.Split('\n').Where(l => l.Contains(" vehicle at ")).Select(l => l.Trim().Split(' '))
                .Select(p => (int.Parse(p[1]), p[2], float.Parse(p[5], CultureInfo.InvariantCulture), p.Length > 10 ? p[11] : "")).ToList();

        [Fact]
        public void TrafficSpawnsAllowedModelsOutsideNoSpawnAreasAndDespawnsFarOnes()
        {
            var game = Game(false, Fast);
            using (var host = new Host(game, World.Built("010_Source/src", "AddonToRoad.dll"), World.Built("stubs/LemonUI", "LemonUI.dll")))
            {
                Assert.True(host.Until(() => host.Output.Contains("started AddonToRoadMenu"), 20), host.Output);
                var dumps = new List<string>();
                for (int i = 0; i < 3; i++)
                {
                    // Dumps are taken about 3, 7.5 and 12 seconds in. Only the text after the
                    // recorded output length is kept, so each dump holds just its own world print.
                    Thread.Sleep(i == 0 ? 3000 : 4500);
                    int before = host.Output.Length;
                    host.Type("world");
                    host.Until(() => host.Output.Substring(before).Contains("[world] end"), 5);
                    dumps.Add(host.Output.Substring(before));
                }
                var seen = dumps.Select(Vehicles).ToList();
                Assert.All(seen, vehicles => Assert.InRange(vehicles.Count, 1, 3));
                Assert.All(seen.SelectMany(v => v), v =>
                {
                    Assert.Contains(v.Model, new[] { "adder", "zentorno" });
                    Assert.True(v.X <= 25f, "spawned inside the no-spawn area at x " + v.X);
                    Assert.Matches("^DEXTER[0-9]{2}$", v.Plate);
                });
                // At least one handle from the first dump is gone by the third, which shows that
                // vehicles are removed over time.
                Assert.NotEmpty(seen[0].Select(v => v.Handle).Except(seen[2].Select(v => v.Handle)));
            }
            Assert.Contains("DespawnDistance=45", File.ReadAllText(Path.Combine(game, @"scripts\AddonToRoad\Setting.ini")));
        }

        [Fact]
        public void MenuChangesSettingsAndExportsTheValidModels()
        {
            // SpawnChance 0 keeps the world empty, which the menu later reports as Active
            // vehicles: 0.
            var game = Game(false, "[General]\nEnabled=True\n[Spawn]\nSpawnChance=0\nMaxSpawned=3\n");
            using (var host = new Host(game, World.Built("010_Source/src", "AddonToRoad.dll"), World.Built("stubs/LemonUI", "LemonUI.dll")))
            {
                Assert.True(host.Until(() => host.Output.Contains("started AddonToRoadMenu"), 20), host.Output);
                void Keys(params string[] keys) { foreach (var k in keys) { host.Type(k); Thread.Sleep(150); } }
                // F6 opens the menu and three Downs reach MaxSpawned, where Right raises it from 3
                // to 4.
                Keys("F6", "Down", "Down", "Down", "Right");
                Assert.True(host.Until(() => host.Output.Contains("MaxSpawned < 4 >"), 5), host.Output);
                Assert.Contains("Thanks for Buy: Free Edition", host.Output);
                Keys("Up", "Up", "Up", "Up", "Return", "Down", "Down", "Down", "Return", "Down", "Return");
                Assert.True(host.Until(() => host.Output.Contains("Exported valid models to INI~n~(5 models)"), 5), host.Output);
                Assert.Contains("Validation complete~n~Valid: 5 | Invalid: 1", host.Output);
                Assert.Contains("Active vehicles: 0", host.Output);
                Keys("Back", "Up", "Up", "Up", "Up", "Up", "Up", "Return", "Down", "Return");
                Assert.True(host.Until(() => host.Output.Contains("[x] CALM CITY TRAFFIC"), 5), host.Output);
                Keys("F6");
            }
            // These files are read after the host has quit, so they show what the script saved:
            // the MaxSpawned change, the DrivingStyleRaw value expected after the calm city
            // choice, the exported list without nosuchcar, and a new Hotkey.ini.
            var settings = File.ReadAllText(Path.Combine(game, @"scripts\AddonToRoad\Setting.ini"));
            Assert.Contains("MaxSpawned=4", settings);
            Assert.Contains("DrivingStyleRaw=524419", settings);
            Assert.Contains("Models=adder,zentorno,dinghy,firetruk,utillitruck", File.ReadAllText(Path.Combine(game, @"scripts\AddonToRoad.ini")));
            Assert.True(File.Exists(Path.Combine(game, @"scripts\AddonToRoad\Hotkey.ini")));
        }
    }
}
