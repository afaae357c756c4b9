/*
 * Helpers that run the solution's built programs as child processes and that build or read the
 * archives those programs work on. Run finds the build output by walking up to the solution folder
 * and takes the configuration from the test binaries' own folder. Vtcore and VtcoreOk build on
 * Run, adding a JSON request file and a parsed JSON answer. Archive, Open and Read wrap the
 * archive library, so tests can write nested entries by path and read text back.
 */
using System.Diagnostics;
using System.Text;
using CodeWalker.GameFiles;

namespace Tools.Tests;

/// <summary>Runs the suite's built programs and makes the archives and folders they work on.</summary>
static class Tool
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The test binaries sit in bin/&lt;configuration&gt;/&lt;framework&gt;. The parent folder's
    /// name, for example Debug, therefore selects the same configuration for the programs under
    /// test.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    /// <summary>
    /// Walks up from the test binaries until it reaches a folder that holds the solution file.
    /// </summary>
    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "GamesGraphicsMedia.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>Runs a program of the suite by its project folder; net48 programs run under Mono.</summary>
    public static (int Code, string Output) Run(string project, string cwd, params string[] args)
    {
        var dir = Path.Combine(Root, project, "bin", Configuration);
        // A build whose path contains net48 is chosen when one exists under the configuration
        // folder. Otherwise the net10.0 build runs through dotnet.
        var exe = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories).FirstOrDefault(f => f.Contains("net48"));
        var psi = new ProcessStartInfo(exe != null ? "mono" : "dotnet") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        // The dll name comes from the single runtimeconfig file: vtcore.runtimeconfig.json loses
        // .json, then .runtimeconfig becomes .dll, giving vtcore.dll.
        psi.ArgumentList.Add(exe ?? Path.ChangeExtension(Directory.GetFiles(Path.Combine(dir, "net10.0"), "*.runtimeconfig.json").Single(), null).Replace(".runtimeconfig", ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Closing input means a program that reads stdin sees its end at once instead of waiting.
        p.StandardInput.Close();
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill and stall the child. The two are joined with standard output first.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>Runs vtcore with a request file; the answer is its JSON line.</summary>
    public static (int Code, System.Text.Json.Nodes.JsonNode Answer) Vtcore(string dir, string command, object request)
    {
        // A unique file name per call keeps several requests in one folder apart.
        var req = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(req, System.Text.Json.JsonSerializer.Serialize(request));
        var (code, output) = Run("004_vtcore/src/vtcore", dir, command, req);
        // The whole output is parsed as one JSON node, so the program must print nothing besides
        // its answer.
        return (code, System.Text.Json.Nodes.JsonNode.Parse(output)!);
    }

    public static System.Text.Json.Nodes.JsonNode VtcoreOk(string dir, string command, object request)
    {
        var (code, answer) = Vtcore(dir, command, request);
        // The answer text becomes the failure message, so a refused request shows vtcore's error.
        Xunit.Assert.True(code == 0, answer.ToJsonString());
        return answer;
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "ggm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Makes an archive at path holding the given files ('/'-separated entry paths).</summary>
    public static RpfFile Archive(string path, params (string Entry, byte[] Data)[] files)
    {
        var rpf = RpfFile.CreateNew(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        foreach (var (entry, data) in files)
        {
            var parts = entry.Split('/');
            var dir = rpf.Root;
            // Every segment but the last becomes a directory under the previous one. The last
            // segment names the file.
            foreach (var p in parts[..^1]) dir = RpfFile.CreateDirectory(dir, p);
            RpfFile.CreateFile(dir, parts[^1], data, true);
        }
        return rpf;
    }

    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    public static byte[] DlcList(params string[] packs) =>
        Text("<SMandatoryPacksData><Paths>" + string.Concat(packs.Select(p => "<Item>dlcpacks:/" + p + "/</Item>")) + "</Paths></SMandatoryPacksData>");

    public static RpfFile Open(string path)
    {
        var rpf = new RpfFile(path, Path.GetFileName(path));
        rpf.ScanStructure(null, null);
        return rpf;
    }

    public static string Read(RpfFile rpf, string pathEnd)
    {
        // Entry paths use backslashes. Single fails when no entry, or more than one, ends with the
        // given text.
        var e = rpf.AllEntries.OfType<RpfFileEntry>().Single(x => x.Path.EndsWith(pathEnd));
        return Encoding.UTF8.GetString(rpf.ExtractFile(e));
    }
}
