/*
 * Finds vehicle model names added by add-on DLC packs and writes them to an INI file. Main checks
 * that it runs from the game folder and loads the CodeWalker keys. It then reads dlclist.xml from
 * the vanilla and the mods update.rpf through GetDlcListFromUpdateRpf. Both lists are normalized
 * with NormalizeDlcItem, and the add-ons are the mod entries missing from the vanilla list. Each
 * add-on goes through ScanDlcForVehicles, which opens its dlc.rpf, feeds each vehicles.meta to
 * ExtractModelsFromMeta and tallies the outcome in counters and lists passed by ref. The pooled
 * model names are sorted and written by SaveToIni.
 */
using CodeWalker.GameFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AddonScanner
{
    internal class Program
    {
        /// <summary>
        /// Set once from the working directory in Main and read by ScanDlcForVehicles and
        /// SaveToIni, so both must run after the folder check.
        /// </summary>
        private static string gtaPath;
        /// <summary>
        /// Relative to gtaPath; SaveToIni combines the two and creates the scripts folder when it
        /// is absent.
        /// </summary>
        private static string OutputIniPath = @"scripts\AddonToRoad.ini";

        static void Main(string[] args)
        {
            Console.Title = "AddonToRoad Auto Scanner by TalveLix";

            Console.WriteLine("==========================================================================================================");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"
           _____  _____   ____  _   _   _______ ____    _____   ____          _____                   
     /\   |  __ \|  __ \ / __ \| \ | | |__   __/ __ \  |  __ \ / __ \   /\   |  __ \                  
    /  \  | |  | | |  | | |  | |  \| |    | | | |  | | | |__) | |  | | /  \  | |  | |                 
   / /\ \ | |  | | |  | | |  | | . ` |    | | | |  | | |  _  /| |  | |/ /\ \ | |  | |                 
  / ____ \| |__| | |__| | |__| | |\  |    | | | |__| | | | \ \| |__| / ____ \| |__| |                 
 /_/    \_\_____/|_____/ \____/|_|_\_|    |_|__\____/ _|_|_ \_\\____/_/    \_\_____/  _ ______ _____  
 \ \    / /  ____| |  | |_   _/ ____| |    |  ____|  / ____|/ ____|   /\   | \ | | \ | |  ____|  __ \ 
  \ \  / /| |__  | |__| | | || |    | |    | |__    | (___ | |       /  \  |  \| |  \| | |__  | |__) |
   \ \/ / |  __| |  __  | | || |    | |    |  __|    \___ \| |      / /\ \ | . ` | . ` |  __| |  _  / 
    \  /  | |____| |  | |_| || |____| |____| |____   ____) | |____ / ____ \| |\  | |\  | |____| | \ \ 
     \/   |______|_|  |_|_____\_____|______|______| |_____/ \_____/_/    \_\_| \_|_| \_|______|_|  \_\
");
            Console.ResetColor();
            Console.WriteLine("==========================================================================================================");

            // The current directory is taken as the install root, and a GTA5.exe file there is the
            // only proof required.
            gtaPath = Directory.GetCurrentDirectory();
            if (!File.Exists(Path.Combine(gtaPath, "GTA5.exe")))
            {
                Fail("Please place this tool inside your main GTA V folder (where GTA5.exe is).");
                Pause();
                return;
            }

            Ok("GTA V Detected: " + gtaPath);

            // Load keys (needed for CodeWalker/ RPF debug)
            Console.WriteLine("[~] Initializing Global Keys...");
            try
            {
                // A failure here does not stop the run; any RPF that then cannot be opened ends in
                // the catch blocks of GetDlcListFromUpdateRpf or ScanDlcForVehicles.
                GTA5Keys.LoadFromPath(gtaPath, null);
                Ok("Keys loaded.");
            }
            catch (Exception ex)
            {
                Warn("Failed to load keys: " + ex.Message);
                Warn("Continuing... (keys may already be cached)");
            }

            try
            {
                Console.WriteLine();
                Console.WriteLine("[~] Reading dlclist.xml (Vanilla vs Mods)...");

                // VANILLA: <GameInstall>/update/update.rpf  (dlclist.xml INSIDE rpf)
                var vanillaMounts = GetDlcListFromUpdateRpf(Path.Combine(gtaPath, "update", "update.rpf"));

                // Without the vanilla list every DLC would pass for an add-on
                if (vanillaMounts.Count == 0)
                {
                    Fail("update\\update.rpf not found or dlclist not readable.");
                    Pause();
                    return;
                }

                // MODS: <GameInstall>/mods/update/update.rpf  (dlclist.xml INSIDE rpf)
                var modMounts = GetDlcListFromUpdateRpf(Path.Combine(gtaPath, "mods", "update", "update.rpf"));

                // If mods list not found, fallback to vanilla (prevents crash)
                if (modMounts.Count == 0)
                {
                    Warn("mods\\update\\update.rpf not found or dlclist not readable. Using vanilla list only.");
                    // With this copy the set difference below is empty, so the run stops at the
                    // no-add-ons check instead of scanning anything.
                    modMounts = new List<string>(vanillaMounts);
                }

                // Normalize + distinct
                vanillaMounts = vanillaMounts
                    .Select(NormalizeDlcItem)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                modMounts = modMounts
                    .Select(NormalizeDlcItem)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Add-on DLC = yang ada di mods tapi tidak ada di vanilla
                var addonMounts = modMounts
                    .Except(vanillaMounts, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Console.WriteLine($"[+] Vanilla DLCs : {vanillaMounts.Count}");
                Console.WriteLine($"[+] Modded DLCs  : {modMounts.Count}");
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[+] Add-ons Found: {addonMounts.Count}");
                Console.ResetColor();

                if (addonMounts.Count == 0)
                {
                    Warn("No new add-on DLCs detected (mods dlclist equals vanilla).");
                    Pause();
                    return;
                }

                Console.WriteLine();
                Console.WriteLine("[~] Scanning vehicles.meta inside add-on DLCs...");

                // Shared by all DLC scans, so a model named in several packs is saved once.
                var collection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // A DLC whose folder name resolves normally lands in one of five groups: vehicle,
                // non-vehicle, empty meta, missing or failed. Each group except vehicle also
                // records the folder name in a list for the detail report.
                int scannedTotal = 0;
                int missingRpfCount = 0;
                int nonVehicleCount = 0;
                int emptyMetaCount = 0;
                int vehicleDlcCount = 0;
                int failedReadCount = 0;

                var missingRpfList = new List<string>();
                var nonVehicleList = new List<string>();
                var emptyMetaList = new List<string>();
                var failedReadList = new List<string>();

                foreach (var dlcItem in addonMounts)
                {
                    ScanDlcForVehicles(
                        dlcItem, collection,
                        ref scannedTotal, ref missingRpfCount, ref nonVehicleCount, ref emptyMetaCount,
                        ref vehicleDlcCount, ref failedReadCount,
                        missingRpfList, nonVehicleList, emptyMetaList, failedReadList
                    );
                }

                // Print Detail lists
                PrintList("Missing DLC RPF", missingRpfList);
                PrintList("Non-Vehicle DLCs (No vehicles.meta)", nonVehicleList);
                PrintList("Empty vehicles.meta (no <modelName>)", emptyMetaList);
                PrintList("Failed to read RPF", failedReadList);

                Console.WriteLine();
                Console.WriteLine("============= SCAN SUMMARY =============");
                Console.WriteLine($"DLC Scanned             : {scannedTotal}");
                Console.WriteLine($"Vehicle DLCs (has models): {vehicleDlcCount}");
                Console.WriteLine($"Non-Vehicle DLCs        : {nonVehicleCount}");
                Console.WriteLine($"Empty vehicles.meta     : {emptyMetaCount}");
                Console.WriteLine($"Missing dlc.rpf         : {missingRpfCount}");
                Console.WriteLine($"Failed read dlc.rpf     : {failedReadCount}");
                Console.WriteLine("========================================");

                Console.WriteLine();
                Console.WriteLine("-----------------------------------------");

                if (collection.Count > 0)
                {
                    // Sorted with the default comparer, so the Models line keeps the same order
                    // between runs with the same content.
                    var outList = collection.OrderBy(x => x).ToList();
                    SaveToIni(outList);
                    Ok($"SUCCESS! Saved {outList.Count} vehicle models to {OutputIniPath}");
                }
                else
                {
                    Warn("No vehicle models found inside the detected add-on DLCs.");
                }
            }
            catch (Exception ex)
            {
                // Any uncaught error in listing, scanning or saving ends here, and the INI is
                // written only when everything before SaveToIni succeeded.
                Fail("[!] CRITICAL ERROR: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }

            Pause();
        }

        // --- HELPERS ---

        private static void PrintList(string title, List<string> list)
        {
            if (list == null || list.Count == 0) return;
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Cyan;
            // The header count includes duplicates, while the printed lines are deduplicated
            // case-insensitively and sorted.
            Console.WriteLine($"---- {title} ({list.Count}) ----");
            Console.ResetColor();
            foreach (var x in list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                Console.WriteLine(" - " + x);
        }

        // Baca dlclist.xml yang ADA DI DALAM update.rpf -> return daftar Paths/Item
        private static List<string> GetDlcListFromUpdateRpf(string fullRpfPath)
        {
            // Every exit returns this list, and it stays empty on any failure, so callers treat an
            // empty result as unreadable instead of catching.
            var paths = new List<string>();

            if (!File.Exists(fullRpfPath))
                return paths;

            RpfFile rpf = null;
            try
            {
                // Signature CodeWalker: new RpfFile(name, path)
                rpf = new RpfFile(fullRpfPath, fullRpfPath);
                // Reads the archive's directory so AllEntries can be searched; no file content is
                // extracted yet.
                rpf.ScanStructure(null, null);

                // Find dlclist.xml anywhere inside RPF
                var entry = rpf.AllEntries.Where(e => e.Name.Equals("dlclist.xml", StringComparison.OrdinalIgnoreCase)).OfType<RpfFileEntry>().ToList();
                if (entry.Count == 0)
                    return paths;

                // Usually there is only one dlclist.xml
                var ent = entry[0];
                string xmlText = GetTextFromEntry(rpf, ent);
                if (string.IsNullOrWhiteSpace(xmlText))
                    return paths;

                // Parse minimal: cari <Paths> <Item>...</Item> </Paths>
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(xmlText);

                    // The XPath matches Item elements under a Paths element at any depth, and
                    // blank items are skipped.
                    var nodes = doc.SelectNodes("//Paths/Item");
                    if (nodes != null)
                    {
                        foreach (XmlNode n in nodes)
                        {
                            var val = n?.InnerText?.Trim();
                            if (!string.IsNullOrEmpty(val))
                                paths.Add(val);
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
                // silent
            }

            return paths;
        }

        private static string NormalizeDlcItem(string s)
        {
            // Example: ' dlcpacks:\abc ' becomes 'dlcpacks:/abc/'; blank input gives an empty
            // string, which Main filters out.
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim();

            // Normalize slashes to forward slash
            s = s.Replace(@"\", "/");

            // Ensure it ends with a slash
            if (!s.EndsWith("/"))
                s += "/";

            return s;
        }

        /// <summary>
        /// Scan add-on DLC folder from dlclist item:
        /// item example: dlcpacks:/DLC_AddOn_Veh_01/
        /// We open: <GameInstall>\mods\update\x64\dlcpacks\DLC_AddOn_Veh_01\dlc.rpf
        /// or, if that is missing: <GameInstall>\update\x64\dlcpacks\DLC_AddOn_Veh_01\dlc.rpf
        /// </summary>
        private static void ScanDlcForVehicles(string dlcGamePath, HashSet<string> collection,
            ref int scannedTotal, ref int missingRpfCount, ref int nonVehicleCount, ref int emptyMetaCount,
            ref int vehicleDlcCount, ref int failedReadCount,
            List<string> missingRpfList, List<string> nonVehicleList, List<string> emptyMetaList, List<string> failedReadList)
        {
            if (string.IsNullOrWhiteSpace(dlcGamePath)) return;

            scannedTotal++;

            // Extract folder name only (DLC_AddOn_Veh_01)
            string dlcFolder = dlcGamePath.Trim();
            // Trace: 'dlcpacks:/DLC_AddOn_Veh_01/' loses the prefix through the StringExt
            // overload, giving '/DLC_AddOn_Veh_01/', and then every slash is removed, leaving
            // 'DLC_AddOn_Veh_01'.
            dlcFolder = dlcFolder.Replace("dlcpacks:", "", StringComparison.OrdinalIgnoreCase);
            dlcFolder = dlcFolder.Replace("/", "").Replace(@"\", "");
            dlcFolder = dlcFolder.Trim();
            if (string.IsNullOrEmpty(dlcFolder)) return;

            string modRpfPath = Path.Combine(gtaPath, "mods", "update", "x64", "dlcpacks", dlcFolder, "dlc.rpf");
            string vanillaRpfPath = Path.Combine(gtaPath, "update", "x64", "dlcpacks", dlcFolder, "dlc.rpf");
            // The mods copy wins when both exist; the vanilla path is used only when the mods file
            // is absent.
            string rpfPath = File.Exists(modRpfPath) ? modRpfPath : vanillaRpfPath;

            if (!File.Exists(rpfPath))
            {
                missingRpfCount++;
                missingRpfList.Add(dlcFolder);
                Warn($"[!] Missing DLC RPF: {dlcFolder} (dlc.rpf not found)");
                return;
            }

            Console.Write($"Scanning {dlcFolder}... ");

            try
            {
                var rpf = new RpfFile(rpfPath, rpfPath);
                rpf.ScanStructure(null, null);

                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // this DLC's models, also those an earlier DLC added
                // Separates DLCs with no vehicles.meta at all from those whose files yield no
                // accepted names.
                bool foundAnyVehiclesMeta = false;

                foreach (var entry in rpf.AllEntries)
                {
                    if (!entry.Name.Equals("vehicles.meta", StringComparison.OrdinalIgnoreCase))
                        continue;

                    foundAnyVehiclesMeta = true;

                    // A directory entry with this name is not read, but it still sets
                    // foundAnyVehiclesMeta.
                    if (entry is RpfFileEntry fileEntry)
                    {
                        // GetTextFromEntry returns null only when extraction throws; this
                        // exception sends the DLC to the failed-read group, while an empty file
                        // gives an empty string and ends as empty meta.
                        string textContent = GetTextFromEntry(rpf, fileEntry) ?? throw new InvalidDataException("vehicles.meta could not be extracted");
                        ExtractModelsFromMeta(textContent, found);
                        collection.UnionWith(found);
                    }
                }

                // Example: two vehicles.meta files naming 3 and 2 distinct models give 5 and a
                // vehicle DLC; no such file gives the non-vehicle branch; files with no accepted
                // names give the empty-meta branch.
                int delta = found.Count;

                if (delta > 0)
                {
                    vehicleDlcCount++;
                    Console.WriteLine($"Found {delta} models.");
                }
                else if (!foundAnyVehiclesMeta)
                {
                    nonVehicleCount++;
                    nonVehicleList.Add(dlcFolder);
                    Console.WriteLine("No vehicles.meta (non-vehicle DLC).");
                }
                else
                {
                    emptyMetaCount++;
                    emptyMetaList.Add(dlcFolder);
                    Console.WriteLine("vehicles.meta found but no <modelName>.");
                }
            }
            catch
            {
                // Any exception while opening or extracting lands here; models already merged into
                // collection from earlier files of this DLC stay there.
                failedReadCount++;
                failedReadList.Add(dlcFolder);
                Console.WriteLine("Failed to read RPF.");
            }
        }

        private static string GetTextFromEntry(RpfFile rpf, RpfFileEntry entry)
        {
            try
            {
                // Signature CodeWalker: ExtractFile(entry)
                byte[] fileBytes = rpf.ExtractFile(entry);
                // A null or empty extraction gives an empty string, not null, so only a thrown
                // error counts as a failed read.
                if (fileBytes == null || fileBytes.Length == 0) return "";
                // GetString keeps a leading byte-order mark as a character, which the modelName
                // regex simply ignores.
                return Encoding.UTF8.GetString(fileBytes);
            }
            catch
            {
                return null;
            }
        }

        private static void ExtractModelsFromMeta(string content, HashSet<string> collection)
        {
            if (string.IsNullOrWhiteSpace(content)) return;

            // The capture allows no whitespace or '<', so '<modelName> adder </modelName>' gives
            // 'adder', while a value with inner spaces does not match at all.
            var matches = Regex.Matches(content, @"<modelName>\s*([^<\s]+)\s*</modelName>", RegexOptions.IgnoreCase);

            foreach (Match m in matches)
            {
                // Lowercasing makes the output uniform and lets the filter below compare against
                // lowercase literals.
                string modelName = (m.Groups[1].Value ?? "").Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(modelName)) continue;

                // Filter sampah dasar
                if (modelName == "player" || modelName == "null" || modelName == "none" || modelName.EndsWith("_lod") || modelName.Length <= 1)
                    continue;

                collection.Add(modelName);
            }
        }

        private static void SaveToIni(List<string> models)
        {
            string fullPath = Path.Combine(gtaPath, OutputIniPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

            if (File.Exists(fullPath))
            {
                try
                {
                    string backupPath = fullPath + ".bak";
                    // The previous INI is copied to .bak, overwriting any older backup; a failed
                    // copy is ignored and the write still goes ahead.
                    File.Copy(fullPath, backupPath, true);
                }
                catch { }
            }

            // Models is one comma-joined line under [Vehicles]; the scan time is local time in the
            // current culture's format.
            var lines = new List<string>
            {
                "[Vehicles]",
                "Models=" + string.Join(",", models),
                "",
                "; [AUTO-GENERATED FILE]",
                "; Generated by AddonToRoad Scanner",
                $"; Last Scan: {DateTime.Now}",
                $"; Total Vehicles: {models.Count}",
                "",
                "[General]",
                "; Runtime settings are in AddonToRoad/Setting.ini"
            };

            // Replaces the whole file, so earlier hand edits survive only in the .bak copy.
            File.WriteAllLines(fullPath, lines);
        }

        /// <summary>
        /// Ok, Warn and Fail differ only in color and prefix, and each resets the color so later
        /// output is unaffected.
        /// </summary>
        private static void Ok(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[+] " + msg);
            Console.ResetColor();
        }

        private static void Warn(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("[~] " + msg);
            Console.ResetColor();
        }

        private static void Fail(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("[!] " + msg);
            Console.ResetColor();
        }

        private static void Pause()
        {
            Console.WriteLine("\nPress any key to close...");
            // Blocks until a key is pressed, keeping the console output visible before the program
            // exits.
            Console.ReadKey();
        }
    }
}
