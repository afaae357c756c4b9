/*
 * Runs the command-line tools through Tool.Run and checks the exit code, the output and the files
 * they leave. Tool.Run takes a project folder, a working folder and arguments. Test archives are
 * built with Tool.Archive from path and content pairs and read back with the CodeWalker RpfFile
 * classes, including archives nested inside others. The tests cover the extractor, the car
 * installer's self-test and install, the add-on scanner, and the archive library itself.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CodeWalker.GameFiles;
using Xunit;
using static Tools.Tests.Tool;

namespace Tools.Tests;

public class ArchiveToolsTests
{
    [Fact]
    public void CustomExtractorWritesEveryFileUnderItsFolders()
    {
        var dir = TempDir();
        Archive(Path.Combine(dir, "inner.rpf"), ("data/a.txt", Text("inner")));
        // pack.rpf holds inner.rpf as a plain entry, and the extractor must write it out byte for
        // byte.
        Archive(Path.Combine(dir, "pack.rpf"), ("common/data/dlclist.xml", DlcList("x")), ("x64/inner.rpf", File.ReadAllBytes(Path.Combine(dir, "inner.rpf"))), ("readme.txt", Text("top")));

        var (code, output) = Run("001_CustomExtractor/src/CustomExtractor", dir, "-i", "pack.rpf", "-o", "out");

        Assert.Equal(0, code);
        Assert.Contains("SUCCESS", output);
        Assert.Equal("top", File.ReadAllText(Path.Combine(dir, "out", "readme.txt")));
        Assert.Contains("dlcpacks:/x/", File.ReadAllText(Path.Combine(dir, "out", "common", "data", "dlclist.xml")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "inner.rpf")), File.ReadAllBytes(Path.Combine(dir, "out", "x64", "inner.rpf")));
    }

    [Fact]
    public void CustomExtractorRefusesMissingArgumentsAndNonArchives()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "plain.rpf"), "not an archive at all");

        // Without -o the tool exits 1 with its usage line. With both options, a text file that is
        // not an archive exits 3 before any extraction message.
        var (missing, usage) = Run("001_CustomExtractor/src/CustomExtractor", dir, "-i", "plain.rpf");
        var (bad, error) = Run("001_CustomExtractor/src/CustomExtractor", dir, "-i", "plain.rpf", "-o", "out");

        Assert.Equal(1, missing);
        Assert.Contains("Usage: -i <rpf> -o <out>", usage);
        Assert.Equal(3, bad);
        Assert.DoesNotContain("[INFO] Extracting", error);
        Assert.Contains("ERROR:", error);
    }

    [Fact]
    public void CarInstallerSelfTestPasses()
    {
        var (code, output) = Run("007_CarInstaller/src/earlyaccess/CarInstaller", TempDir(), "--self-test");
        Assert.Equal(0, code);
        Assert.Contains("PASS: existing DLC preserved", output);
    }

    static readonly string[] Packs = { "gta5korncar", "specialtf", "gf_dust2", "gfz_arena", "player_zombie" };
    static readonly string[] Support = { "scripts/ZombiesMod.dll", "scripts/RaltaTra.dll", "scripts/ZallaDex.dll", "scripts/NativeUI.dll", "scripts/GTAV_Zombie.ini" };

    /// <summary>
    /// One function makes the manifest digests and hashes the installed copies, so both are
    /// compared in the same upper-case hex form.
    /// </summary>
    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void CarInstallerInstallsPacksOnceAndRefusesATamperedPack()
    {
        var dir = TempDir();
        var game = Path.Combine(dir, "game");
        var assets = Path.Combine(dir, "assets");
        Directory.CreateDirectory(Path.Combine(game, "update"));
        File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
        // The game's own update.rpf lists two DLCs, which the installer must keep ahead of the
        // five packs.
        Archive(Path.Combine(game, "update", "update.rpf"), ("common/data/dlclist.xml", DlcList("mpbeach", "mpchristmas")));
        // manifest.json maps car packs by name and support files by relative path to the SHA-256
        // digests of the files made below.
        var digests = new Dictionary<string, Dictionary<string, string>> { ["carPacks"] = new(), ["supportFiles"] = new() };
        foreach (var p in Packs)
        {
            var pack = Path.Combine(assets, "cars", p, "dlc.rpf");
            Directory.CreateDirectory(Path.GetDirectoryName(pack)!);
            Archive(pack, ("setup2.xml", Text("<SSetupData><name>" + p + "</name></SSetupData>")));
            digests["carPacks"][p] = Sha(pack);
        }
        foreach (var f in Support)
        {
            var file = Path.Combine(assets, f);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "support " + f);
            digests["supportFiles"][f] = Sha(file);
        }
        File.WriteAllText(Path.Combine(assets, "manifest.json"), JsonSerializer.Serialize(digests));

        var (code, output) = Run("007_CarInstaller/src/earlyaccess/CarInstaller", dir, game, assets);

        Assert.Equal(0, code);
        Assert.StartsWith("{\"success\":true,\"backup\":", output);
        var installed = Path.Combine(game, "mods", "update", "update.rpf");
        var items = System.Xml.Linq.XDocument.Parse(Read(Open(installed), @"common\data\dlclist.xml")).Descendants("Item").Select(i => i.Value).ToArray();
        // The expected order is mpbeach, then mpchristmas, then the packs in Packs order, each
        // written as dlcpacks:/name/.
        Assert.Equal(new[] { "dlcpacks:/mpbeach/", "dlcpacks:/mpchristmas/" }.Concat(Packs.Select(p => "dlcpacks:/" + p + "/")), items);
        Assert.All(Packs, p => Assert.Equal(digests["carPacks"][p], Sha(Path.Combine(game, "mods", "update", "x64", "dlcpacks", p, "dlc.rpf"))));
        Assert.Single(Directory.GetFiles(Path.Combine(game, "Selranix-backups"), "result.json", SearchOption.AllDirectories));

        // A second run over an edited support file must not add list items again, so 2 plus 5
        // stays 7, and it must leave the user's file as it is.
        File.WriteAllText(Path.Combine(game, "scripts", "GTAV_Zombie.ini"), "user settings");
        Assert.Equal(0, Run("007_CarInstaller/src/earlyaccess/CarInstaller", dir, game, assets).Code);
        Assert.Equal(7, System.Xml.Linq.XDocument.Parse(Read(Open(installed), @"common\data\dlclist.xml")).Descendants("Item").Count());
        Assert.Equal("user settings", File.ReadAllText(Path.Combine(game, "scripts", "GTAV_Zombie.ini")));

        var before = Sha(installed);
        // Appending to gf_dust2's archive breaks its digest. The run then exits 1, and the
        // installed update.rpf keeps its earlier hash.
        File.AppendAllText(Path.Combine(assets, "cars", Packs[2], "dlc.rpf"), "tampered");
        var (failed, message) = Run("007_CarInstaller/src/earlyaccess/CarInstaller", dir, game, assets);
        Assert.Equal(1, failed);
        Assert.Contains("Car pack integrity failed: gf_dust2", message);
        Assert.Equal(before, Sha(installed));
    }

    [Fact]
    public void ScannerCountsEachAddOnCaseAndWritesSortedModels()
    {
        var game = TempDir();
        File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
        Directory.CreateDirectory(Path.Combine(game, "update"));
        Archive(Path.Combine(game, "update", "update.rpf"), ("common/data/dlclist.xml", DlcList("mpbeach")));
        // The modded list adds five DLCs to the base mpbeach, matching the counts asserted below.
        // carsa and carsb hold models, maps has no vehicles.meta, empty has a meta without
        // modelName, and gone has no dlc.rpf at all.
        Archive(Path.Combine(game, "mods", "update", "update.rpf"), ("common/data/dlclist.xml", DlcList("mpbeach", "carsa", "carsb", "maps", "empty", "gone")));
        string Pack(string name) { var d = Path.Combine(game, "mods", "update", "x64", "dlcpacks", name); Directory.CreateDirectory(d); return Path.Combine(d, "dlc.rpf"); }
        // carsa's meta sits deeper than data/, and its Adder2 is mixed case. The written list is
        // lower-cased and sorted: adder2, banshee3, zentorno2.
        Archive(Pack("carsa"), ("common/data/levels/vehicles.meta", Text("<Items><Item><modelName>zentorno2</modelName></Item><Item><modelName>Adder2</modelName></Item></Items>")));
        Archive(Pack("carsb"), ("data/vehicles.meta", Text("<Items><Item><modelName>banshee3</modelName></Item></Items>")));
        Archive(Pack("maps"), ("x64/map.txt", Text("map")));
        Archive(Pack("empty"), ("data/vehicles.meta", Text("<Items><Item><type>VEHICLE_TYPE_CAR</type></Item></Items>")));

        var (_, output) = Run("011_Scanner/src/Projects/Scanner", game);

        Assert.Contains("[+] Add-ons Found: 5", output);
        Assert.Contains("DLC Scanned             : 5", output);
        Assert.Contains("Vehicle DLCs (has models): 2", output);
        Assert.Contains("Non-Vehicle DLCs        : 1", output);
        Assert.Contains("Empty vehicles.meta     : 1", output);
        Assert.Contains("Missing dlc.rpf         : 1", output);
        Assert.Contains("Models=adder2,banshee3,zentorno2", File.ReadAllText(Path.Combine(game, @"scripts\AddonToRoad.ini")));

        // A folder without GTA5.exe gets the placement message instead of a scan.
        Assert.Contains("Please place this tool inside your main GTA V folder", Run("011_Scanner/src/Projects/Scanner", TempDir()).Output);
    }

    [Fact]
    public void ArchivesNestReplaceInPlaceAndRefuseEncryption()
    {
        var dir = TempDir();
        Archive(Path.Combine(dir, "dlc.rpf"), ("common/data/vehicles.meta", Text("<modelName>one</modelName>")));
        var outer = Archive(Path.Combine(dir, "update.rpf"), ("x64/dlcpacks/a/dlc.rpf", File.ReadAllBytes(Path.Combine(dir, "dlc.rpf"))), ("keep.txt", Text("kept")));

        // The nested dlc.rpf appears as the outer archive's one child, and entry paths join both
        // archive names with backslashes.
        var child = Assert.Single(outer.Children);
        var meta = child.AllEntries.OfType<RpfFileEntry>().Single(e => e.Name == "vehicles.meta");
        Assert.Equal(@"update.rpf\x64\dlcpacks\a\dlc.rpf\common\data\vehicles.meta", meta.Path);
        // Replacing the entry with longer text must rewrite the inner archive inside the outer
        // one, while keep.txt still reads back unchanged.
        RpfFile.CreateFile(meta.Parent, meta.Name, Text("<modelName>two, a longer text than before</modelName>"), true);

        var reread = Open(Path.Combine(dir, "update.rpf"));
        Assert.Equal("<modelName>two, a longer text than before</modelName>", Read(Assert.Single(reread.Children), "vehicles.meta"));
        Assert.Equal("kept", Read(reread, "keep.txt"));

        // Opening an AES-encrypted archive leaves a LastException whose message mentions
        // encryption.
        RpfFile.CreateNew(dir, "locked.rpf", RpfEncryption.AES);
        var locked = Open(Path.Combine(dir, "locked.rpf"));
        Assert.Contains("encrypted", locked.LastException!.Message);
    }
}
