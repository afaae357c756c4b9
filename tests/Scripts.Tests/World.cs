/*
 * Helpers shared by the script tests. World finds the repository by walking up to the solution
 * file, and it locates build outputs for the configuration the tests run under. It also makes a
 * fresh temp game folder with models.txt and can start GameWorld in this process there. Host runs
 * the script host's run.sh under bash in such a folder and collects everything it prints. Test
 * parallelisation is off because Start changes the process's current directory and clears static
 * GameWorld state that every test shares.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GTA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scripts.Tests
{
    /// <summary>A game folder for the stand-in world, and the host run in it.</summary>
    static class World
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The base folder ends in bin/&lt;configuration&gt;/net48/, and trimming the slash makes
        /// Parent that configuration folder, for example Release.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "GamesGraphicsMedia.sln"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>
        /// Example: under a Release run, Built("stubs/LemonUI", "LemonUI.dll") gives
        /// Root/stubs/LemonUI/bin/Release/net48/LemonUI.dll.
        /// </summary>
        public static string Built(string project, string file) => Path.Combine(Root, project, "bin", Configuration, "net48", file);

        /// <summary>A new game folder with a model list, made the working folder of the test.</summary>
        public static string GameFolder(params string[] models)
        {
            // A new GUID per call gives each test its own folder, so no files carry over between
            // tests.
            var dir = Path.Combine(Path.GetTempPath(), "ggm-game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "scripts"));
            File.WriteAllLines(Path.Combine(dir, "models.txt"), models);
            return dir;
        }

        /// <summary>Starts the stand-in world in the folder for scripts driven by the test itself.</summary>
        public static string Start(params string[] models)
        {
            var dir = GameFolder(models);
            // Tests and scripts open files by relative name, so the folder becomes the current
            // directory. Entities and models are cleared so that a previous test's world does not
            // carry over.
            Environment.CurrentDirectory = dir;
            GameWorld.Entities.Clear();
            GameWorld.Models.Clear();
            GameWorld.Start(dir);
            return dir;
        }

        public static Ped Spawn(string model, float x, float y) => GTA.World.CreatePed(new Model(model), new GTA.Math.Vector3(x, y, 0f));
    }

    /// <summary>The script host run through its run script, with lines typed into it.</summary>
    sealed class Host : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Host(string game, params string[] files)
        {
            var psi = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // The arguments are run.sh, the game folder and then each assembly, each wrapped in
            // single quotes for bash.
            psi.Arguments = string.Join(" ", new[] { Path.Combine(World.Root, "stubs", "ScriptHost", "run.sh"), game }.Concat(files).Select(a => "'" + a + "'"));
            process = Process.Start(psi);
            // The handlers run on other threads, so these appends and the Output getter share one
            // lock.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        /// <summary>Waits until the condition holds, for at most the given seconds.</summary>
        public bool Until(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            // The condition is checked once more after the time is up, so one met during the last
            // sleep still counts.
            return condition();
        }

        public void Dispose()
        {
            // Writing quit throws IOException once the process has already exited. After quit, the
            // process gets ten seconds before it is killed.
            try { Type("quit"); } catch (IOException) { }
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }
}
