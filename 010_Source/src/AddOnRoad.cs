/*
 * Spawns persistent vehicles from a configured model list onto streets around the player and
 * manages them until they are removed. The constructor loads the model list, the license tier, the
 * runtime settings and the no-spawn polygons in that order, then hooks OnTick. About every 200 ms
 * OnTick runs distance and dead-vehicle cleanup, refreshes map blips and, when the spawn interval
 * and a wanted-level-scaled chance allow, calls TrySpawnOne. Each vehicle with its driver and
 * passengers lives in a SpawnRecord in _spawned, while side dictionaries keyed by vehicle handle
 * hold blips and despawn timers. Menus get a Settings copy and hand it back through
 * ApplyRuntimeSettings, which clamps the values and writes Setting.ini; turning Enabled off starts
 * a timed shutdown that deletes every tracked vehicle.
 */
using System;
using System.Collections.Generic; // dictionary for blips
using System.IO;
using System.Linq; // tolist
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;

using GTA.Native;
using System.Security.Cryptography;
using System.Text;

public class AddonToRoad : Script
{
    // ==========================================================
    // License tier
    // ==========================================================
    private const string PlatePrefix = "DEXTER";
    /// <summary>
    /// Tier is chosen in LoadLicense from the key's prefix, after the key's hash passes the
    /// whitelist. It sets how many plate patterns are kept (1, 3, 10 or all), and Free falls back
    /// to the single fixed default plate pattern.
    /// </summary>
    public enum LicenseTier
    {
        Free = 0,
        Supporter = 1,
        Plus = 2,
        Pro = 3,
        Max = 4
    }

    public LicenseTier CurrentTier => _licenseTier;

    public string LicenseUser => _licenseUser;

    /// <summary>
    /// True for every tier except Free; it gates custom plates when settings are loaded and
    /// applied, and in ApplySupporterPlate.
    /// </summary>
    public bool IsSupporterOrHigher =>
        _licenseTier == LicenseTier.Supporter ||
        _licenseTier == LicenseTier.Plus ||
        _licenseTier == LicenseTier.Pro ||
        _licenseTier == LicenseTier.Max;

    /// <summary>
    /// Rereads only the [Vehicles] Models list; vehicles already on the road keep their records.
    /// </summary>
    public void ReloadModelsFromIni()
    {
        ReloadModelsFromIniInternal();
    }

    /// <summary>
    /// Rereads Setting.ini over the current values: a key missing from the file keeps its current
    /// value, except Plate Enabled, which falls back to false.
    /// </summary>
    public void PublicReloadRuntimeSettings()
    {
        LoadRuntimeSettingsFromIni();
    }

    /// <summary>
    /// Game time of the last blip pass; UpdateTrackerBlips skips work until BlipRefreshMs has
    /// passed. OnTick reuses BlipRefreshMs as the cleanup period too.
    /// </summary>
    private int _lastBlipRefresh = 0;
    private const int BlipRefreshMs = 500;

    // =========================
    // NO SPAWN AREAS
    // =========================
    private const string NoSpawnIniPath = "scripts\\AddonToRoad\\NoSpawnArea.ini";

    /// <summary>
    /// One named area read from NoSpawnArea.ini, as X/Y points in file order; height is ignored.
    /// RecalcBounds must run after Points is filled, because Contains2D first rejects points
    /// outside the stored box.
    /// </summary>
    private class NoSpawnPolygon
    {
        public string Name;
        public List<Vector2> Points = new List<Vector2>();

        public float MinX, MinY, MaxX, MaxY;

        /// <summary>
        /// Computes the axis-aligned box around all points; an empty list leaves an all-zero box.
        /// </summary>
        public void RecalcBounds()
        {
            if (Points == null || Points.Count == 0)
            {
                MinX = MinY = MaxX = MaxY = 0f;
                return;
            }

            MinX = MaxX = Points[0].X;
            MinY = MaxY = Points[0].Y;

            for (int i = 1; i < Points.Count; i++)
            {
                Vector2 p = Points[i];
                if (p.X < MinX) MinX = p.X;
                if (p.X > MaxX) MaxX = p.X;
                if (p.Y < MinY) MinY = p.Y;
                if (p.Y > MaxY) MaxY = p.Y;
            }
        }

        /// <summary>
        /// Uses even-odd ray casting: a ray from pt toward +X is tested against each edge (i, j),
        /// with j trailing i and wrapping from the last point to the first, and each crossing flips
        /// inside. Example with square (0,0),(10,0),(10,10),(0,10) and pt (5,5): only the edges at
        /// x=0 and x=10 span y=5, their crossing X values are 0 and 10, and only 5 &lt; 10 holds,
        /// so one flip gives true.
        /// </summary>
        public bool Contains2D(Vector2 pt)
        {
            // Cheap box test before the edge loop.
            if (pt.X < MinX || pt.X > MaxX || pt.Y < MinY || pt.Y > MaxY) return false;

            bool inside = false;
            int n = Points.Count;

            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 pi = Points[i];
                Vector2 pj = Points[j];

                // The first clause needs the edge to straddle pt.Y, so exactly one endpoint lies
                // above it. The second clause computes the edge's X at pt.Y and counts a crossing
                // when pt lies to its left. The 0.00001 divisor only keeps a zero height from
                // dividing by zero.
                bool intersect =
                    ((pi.Y > pt.Y) != (pj.Y > pt.Y)) &&
                    (pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / ((pj.Y - pi.Y) == 0 ? 0.00001f : (pj.Y - pi.Y)) + pi.X);

                if (intersect) inside = !inside;
            }
            return inside;
        }
    }

    private const string SettingsIniPath = "scripts\\AddonToRoad\\Setting.ini";
    private const string LicenseIniPath = "scripts\\AddonToRoad\\License.ini";

    /// <summary>
    /// Model names from the [Vehicles] section. TrySpawnOne picks uniformly by index, so a name
    /// listed on more than one Models line is picked more often.
    /// </summary>
    private readonly List<string> _modelNames = new List<string>();

    private readonly Random _rng = new Random();
    /// <summary>
    /// Every vehicle this script tracks; cleanup walks it backward so RemoveAt does not skip
    /// entries.
    /// </summary>
    private readonly List<SpawnRecord> _spawned = new List<SpawnRecord>();
    /// <summary>
    /// Blips keyed by vehicle handle, so a handle can own at most one blip.
    /// </summary>
    private readonly Dictionary<int, Blip> _blips = new Dictionary<int, Blip>();

    private readonly List<NoSpawnPolygon> _noSpawnPolys = new List<NoSpawnPolygon>();

    /// <summary>
    /// Game times of the last spawn attempt and the last cleanup pass, compared by subtraction in
    /// OnTick.
    /// </summary>
    private int _lastSpawnGameTime = 0;
    private int _lastCleanupGameTime = 0;
    /// <summary>
    /// Live settings, updated field by field by ApplyRuntimeSettings and
    /// LoadRuntimeSettingsFromIni; the Settings object itself is not replaced.
    /// </summary>
    private Settings _s = new Settings();

    /// <summary>
    /// Driving style values; when RandomDrivingPreset is on, one is drawn per spawn and replaces
    /// DrivingStyleRaw for that vehicle only.
    /// </summary>
    private readonly int[] _randomDrivingPresets = new int[]
    {
        786603,
        524419,
        786468,
        262144,
        1074528293
    };

    /// <summary>
    /// Set by BeginShutdown. While true and vehicles remain, a disabled OnTick runs
    /// ProcessShutdownCleanup instead of the normal loop.
    /// </summary>
    private bool _isShuttingDown = false;
    private int _shutdownStartTime = 0;

    // ============================================================
    // SERVER UPDATE CHECK
    // ============================================================
    private bool _updateCheckedThisSession = false;
    /// <summary>
    /// Set from the background update task, then read and cleared on the next OnTick, so
    /// notifications are posted from the script thread.
    /// </summary>
    private bool _pendingUpdateNotify = false;
    private bool _pendingUpdateFailed = false;
    private string _remoteVersion = "";

    /// <summary>
    /// Dead and shutdown despawn delays are drawn uniformly from this inclusive range once the
    /// timer is armed.
    /// </summary>
    private const int DeadDespawnMinMs = 20000; // 20s
    private const int DeadDespawnMaxMs = 30000; // 30s
    /// <summary>
    /// How long a vehicle handle may report as not existing before its record is dropped, so a
    /// brief gap does not lose the record.
    /// </summary>
    private const int MissingGraceMs = 2500;
    /// <summary>
    /// Player distance in metres within which a dead vehicle's countdown is cancelled.
    /// </summary>
    private const float DeadPauseRadius = 40f;
    /// <summary>
    /// _despawnAt holds shutdown deadlines, _deadDespawnAt holds deadlines for dead vehicles or
    /// drivers, and _missingSince holds the first time a handle stopped existing; all three map
    /// vehicle handle to game time.
    /// </summary>
    private readonly Dictionary<int, int> _despawnAt = new Dictionary<int, int>();
    private readonly Dictionary<int, int> _deadDespawnAt = new Dictionary<int, int>();
    private readonly Dictionary<int, int> _missingSince = new Dictionary<int, int>();

    // ==========================================================
    // UPDATE CHECK
    // ==========================================================

    // รูปแบบไฟล์ version.txt: บรรทัดเดียว เช่น "1.0.3"
    private const string CURRENT_VERSION = "0.8";
    /// <summary>
    /// Fetched once by CheckUpdateOncePerSession; the body is trimmed and parsed as a dotted
    /// version.
    /// </summary>
    private const string UPDATE_URL = "https://updates.example/version.txt";

    // =========================
    // KEY VALIDATION (SHA-256 WHITELIST)
    // =========================
    private static readonly HashSet<string> VALID_KEY_SHA256 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // SUP-  0
        "D78937B78F15DBF4537E532557D8AD0679072CC1BBE63A0DA4FF8B45573C8459", "0ADCF0A09FBACCA11C598719CB3227C67AE2CEF744668131020BC1EB3F6D08EC", "21EB745CAE523BD79B982551D64E86F1FF90789511DFEF8DD4887048B8A55DCA", "7C6E0EC1C234D5DDC62988E8E8FB13EC76BA8665ABFC76612B704CAD16705C97"
    };

    /// <summary>
    /// Static, so a second instance in the same process skips DECOR_REGISTER. The flag is set
    /// before the call, so a failing call is not retried.
    /// </summary>
    private static bool _decorRegistered = false;
    /// <summary>
    /// Starts as Free and stays Free until LoadLicense accepts a key.
    /// </summary>
    private LicenseTier _licenseTier = LicenseTier.Free;
    private string _licenseUser = "User";
    private bool _licenseToastShown = false;
    private string _licenseKey = "";

    /// <summary>
    /// Points at the most recently constructed script so menu code can reach the public API;
    /// OnAborted sets it back to null.
    /// </summary>
    public static AddonToRoad Instance { get; private set; }

    /// <summary>
    /// Load order matters here: LoadLicense runs before LoadRuntimeSettingsFromIni because the
    /// plate pattern limits and the default-pattern fallback read _licenseTier.
    /// </summary>
    public AddonToRoad()
    {
        Instance = this;
        // Register decorator once globally: DecorRegister(name, type) => type 2 = bool
        if (!_decorRegistered)
        {
            _decorRegistered = true;
            try
            {
                Function.Call(Hash.DECOR_REGISTER, "ATR_VEHICLE", 2);
            }
            catch { }
        }

        // Tick fires about every 200 ms; spawn and cleanup periods below are measured against game
        // time, not tick count.
        Interval = 200;

        ReloadModelsFromIni();
        LoadLicense();
        LoadRuntimeSettingsFromIni();
        ReloadNoSpawnPolygons();

        // เช็คอัปเดตจาก Server (แค่ 1 ครั้งต่อ session: ตอนโหลดสคริปต์)
        Task.Run(async () =>
        {
            await Task.Delay(15000); // รอให้เกม/สคริปต์นิ่งก่อน
            // Network I/O happens here, off the script thread. Results reach the game only through
            // the pending flags read in OnTick.
            CheckUpdateOncePerSession();
        });

        // Handlers are attached last, after all state has been loaded.
        Tick += OnTick;
        Aborted += OnAborted;
    }

    // ==========================================================
    // PUBLIC API (for Menu / Quick toggle)
    // ==========================================================
    public Settings GetSettingsCopy()
    {
        // Returns a new Settings object, so menu edits do not touch live values until they are
        // passed back to ApplyRuntimeSettings. PlatePatterns travels only as the comma-joined
        // PlatePatternsCsv; the copy's own PlatePatterns list stays empty.
        return new Settings
        {
            // General
            Enabled = _s.Enabled,
            // Spawn
            SpawnChance = _s.SpawnChance,
            SpawnIntervalMs = _s.SpawnIntervalMs,
            MaxSpawned = _s.MaxSpawned,
            SpawnRadiusMin = _s.SpawnRadiusMin,
            SpawnRadiusMax = _s.SpawnRadiusMax,
            DespawnDistance = _s.DespawnDistance,
            // Behavior
            Speed = _s.Speed,
            RandomSpeedEnabled = _s.RandomSpeedEnabled,
            MinSpeed = _s.MinSpeed,
            MaxSpeed = _s.MaxSpeed,
            DrivingStyleRaw = _s.DrivingStyleRaw,
            RandomDrivingPreset = _s.RandomDrivingPreset,
            // Custom
            FullCustom = _s.FullCustom,
            PerformanceMods = _s.PerformanceMods,
            VisualMods = _s.VisualMods,
            VisualModsMax = _s.VisualModsMax,
            RandomPaint = _s.RandomPaint,
            RandomNeon = _s.RandomNeon,
            NeonOnChance = _s.NeonOnChance,
            // Tracker
            TrackerEnabled = _s.TrackerEnabled,
            TrackerMode = _s.TrackerMode,
            TrackerBlipColor = _s.TrackerBlipColor,
            // Blacklist
            BlockEmergency = _s.BlockEmergency,
            BlockIndustrial = _s.BlockIndustrial,
            BlockMilitary = _s.BlockMilitary,
            BlockService = _s.BlockService,
            BlockCommercial = _s.BlockCommercial,
            BlockUtility = _s.BlockUtility,

            // Plate
            PlateCustomEnabled = _s.PlateCustomEnabled,
            PlatePatternsCsv = string.Join(",", _s.PlatePatterns),
            PassengerEnabled = _s.PassengerEnabled,
            PassengerChance = _s.PassengerChance
        };
    }

    /// <summary>
    /// Returns the live list, so a later ReloadModelsFromIni changes what the caller sees.
    /// </summary>
    public IReadOnlyList<string> GetModels()
    {
        return _modelNames;
    }

    public int GetActiveSpawnedCount()
    {
        return _spawned.Count;
    }

    /// <summary>
    /// Copies a menu-edited Settings into the live one, clamping each value, then saves to
    /// Setting.ini, so every apply is persisted. A null argument changes nothing.
    /// </summary>
    public void ApplyRuntimeSettings(Settings s)
    {
        if (s == null) return;

        // ---- Handle shutdown/cancel shutdown behavior ----
        bool wasEnabled = _s.Enabled;
        // Enabled transitions are handled before the new value is stored: on to off arms the
        // shutdown timers, and off to on cancels any shutdown in progress.
        bool nowEnabled = s.Enabled;

        // Turning OFF
        if (wasEnabled && !nowEnabled)
        {
            // Script keeps ticking to clean up the spawned vehicles.
            BeginShutdown();
        }

        // Turning ON
        if (!wasEnabled && nowEnabled)
        {
            // Cancel shutdown and resume normal behavior
            CancelShutdown();
        }

        _s.Enabled = s.Enabled;

        // Spawn
        _s.SpawnChance = Clamp01(s.SpawnChance);
        // A negative interval or cap becomes 0. A MaxSpawned of 0 stops spawning, since the count
        // is always at the cap, and clears the tracker blips.
        _s.SpawnIntervalMs = Math.Max(0, s.SpawnIntervalMs);
        _s.MaxSpawned = Math.Max(0, s.MaxSpawned);

        _s.DespawnDistance = Math.Max(0f, s.DespawnDistance);

        // Spawn distance with safety buffer (300-380 default when despawn=600)
        _s.SpawnRadiusMin = Math.Max(0f, s.SpawnRadiusMin);
        // Keeps SpawnRadiusMax at least 10 above SpawnRadiusMin but never beyond DespawnDistance;
        // despawn wins when the two disagree. Example: despawn 200, min 300, max 380 gives
        // max(310, 380)=380, then min(200, 380)=200; min 300 exceeds 200-10, so min drops to 190.
        float spawnBuffer = 10f;           // hard minimum buffer inside despawn
        float maxAllowedMax = _s.DespawnDistance;
        float minAllowedMax = _s.SpawnRadiusMin + spawnBuffer;

        _s.SpawnRadiusMax = s.SpawnRadiusMax;
        _s.SpawnRadiusMax = Math.Max(minAllowedMax, _s.SpawnRadiusMax);
        _s.SpawnRadiusMax = Math.Min(maxAllowedMax, _s.SpawnRadiusMax);

        // Also push Min lower if it would conflict
        if (_s.SpawnRadiusMin > (_s.SpawnRadiusMax - spawnBuffer))
        {
            _s.SpawnRadiusMin = Math.Max(0f, _s.SpawnRadiusMax - spawnBuffer);
        }

        // Behavior
        _s.Speed = Math.Max(0f, s.Speed);
        _s.RandomSpeedEnabled = s.RandomSpeedEnabled;
        _s.MinSpeed = Math.Max(0f, s.MinSpeed);
        _s.MaxSpeed = Math.Max(0f, s.MaxSpeed);
        // MaxSpeed is clamped to zero first, then raised to MinSpeed if lower, so a range given
        // backwards collapses to a single speed; for example, min 30 and max 20 both become 30.
        if (_s.MaxSpeed < _s.MinSpeed) _s.MaxSpeed = _s.MinSpeed;
        _s.DrivingStyleRaw = s.DrivingStyleRaw;
        _s.RandomDrivingPreset = s.RandomDrivingPreset;

        // Custom
        _s.FullCustom = s.FullCustom;
        _s.PerformanceMods = s.PerformanceMods;
        _s.VisualMods = s.VisualMods;
        _s.VisualModsMax = s.VisualModsMax;
        _s.RandomPaint = s.RandomPaint;
        _s.RandomNeon = s.RandomNeon;
        _s.NeonOnChance = Clamp01(s.NeonOnChance);

        // Tracker
        _s.TrackerEnabled = s.TrackerEnabled;
        // Mode is held to 0..2 and the colour index to 0..85 before being cast to BlipColor.
        _s.TrackerMode = Math.Max(0, Math.Min(2, s.TrackerMode));
        _s.TrackerBlipColor = Math.Max(0, Math.Min(85, s.TrackerBlipColor));

        // Blacklist
        _s.BlockEmergency = s.BlockEmergency;
        _s.BlockIndustrial = s.BlockIndustrial;
        _s.BlockMilitary = s.BlockMilitary;
        _s.BlockService = s.BlockService;
        _s.BlockCommercial = s.BlockCommercial;
        _s.BlockUtility = s.BlockUtility;

        // Plate
        _s.PlateCustomEnabled = s.PlateCustomEnabled;

        // Normalize patterns by LicensePlan (Supporter=1, Plus=3, Pro=10)
        string normalized = NormalizeAndClampPlateCsv(s.PlatePatternsCsv, _licenseTier);

        // The list is rebuilt from PlatePatternsCsv, not from the incoming PlatePatterns, so the
        // CSV is the only way patterns reach the live settings.
        _s.PlatePatterns.Clear();
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            _s.PlatePatterns = normalized
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        // Enforce plan on apply (runtime safety)
        if (!IsSupporterOrHigher)
        {
            // On the Free tier NormalizeAndClampPlateCsv has already returned empty; here the list
            // is replaced by the single fixed default pattern and the feature is turned off.
            _s.PlateCustomEnabled = false;
            _s.PlatePatterns = new List<string> { "DEXTERxx" };
        }
        _s.PassengerEnabled = s.PassengerEnabled;
        _s.PassengerChance = Clamp01(s.PassengerChance);
        SaveRuntimeSettingsToIni();
    }
    /// <summary>
    /// Normalizes a comma-separated pattern list for the given tier. Dots are stripped, entries
    /// trimmed and empties dropped, and the list is cut to the tier's slot count. Inner spaces are
    /// then removed, letters uppercased with every X turned into the lowercase x placeholder, and
    /// each entry cut to 8 characters. Example for Plus: "abc.d , a bx x, longerthaneight, z" gives
    /// "ABCD,ABxx,LONGERTH", and the fourth entry falls past the 3 slots.
    /// </summary>
    private static string NormalizeAndClampPlateCsv(string raw, LicenseTier tier)
    {
        if (raw == null) raw = "";
        raw = raw.Trim();

        if (tier == LicenseTier.Free)
            return ""; // Free ไม่ใช้

        // ลบจุด
        raw = raw.Replace(".", "");

        // แยกลิสต์
        List<string> parts = raw
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();

        // Max maps to int.MaxValue, so that tier keeps every entry.
        int maxSlots =
            (tier == LicenseTier.Supporter) ? 1 :
            (tier == LicenseTier.Plus) ? 3 :
            (tier == LicenseTier.Pro) ? 10 :
            (tier == LicenseTier.Max) ? int.MaxValue :
            0;

        // จำกัดจำนวน
        if (parts.Count > maxSlots)
            parts = parts.Take(maxSlots).ToList();

        // normalize อักขระแต่ละอัน
        for (int i = 0; i < parts.Count; i++)
        {
            // All letters are uppercased before X becomes x, so a pattern cannot keep a literal
            // letter X; every X turns into a random digit at spawn time.
            string p = parts[i];

            // ตัด space ภายใน
            p = p.Replace(" ", "");

            // ตัวพิมพ์ใหญ่ + x ตัวเล็ก
            p = p.ToUpperInvariant().Replace("X", "x");

            // จำกัด 8 ตัว
            if (p.Length > 8)
                p = p.Substring(0, 8);

            parts[i] = p;
        }

        return string.Join(",", parts);
    }
    // ==========================================================
    // SETTINGS I/O
    // ==========================================================
    private void EnsureSettingsFolder()
    {
        // Creates the scripts\AddonToRoad folder when it is missing; Setting.ini, License.ini and
        // NoSpawnArea.ini all sit in that folder.
        try
        {
            string dir = Path.GetDirectoryName(SettingsIniPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
        catch { }
    }

    /// <summary>
    /// Each read uses the current live value as its default, so missing keys keep what was there.
    /// Floats and ints get the same clamps as in ApplyRuntimeSettings, except that spawn radii are
    /// only held at 0 or above, without the buffer against DespawnDistance. Any exception is
    /// swallowed, leaving whatever fields were read before it.
    /// </summary>
    private void LoadRuntimeSettingsFromIni()
    {
        try
        {
            EnsureSettingsFolder();
            var ss = ScriptSettings.Load(SettingsIniPath);

            _s.Enabled = ss.GetValue<bool>("General", "Enabled", _s.Enabled);

            _s.SpawnChance = Clamp01(ss.GetValue<float>("Spawn", "SpawnChance", _s.SpawnChance));
            _s.SpawnIntervalMs = Math.Max(0, ss.GetValue<int>("Spawn", "SpawnIntervalMs", _s.SpawnIntervalMs));
            _s.MaxSpawned = Math.Max(0, ss.GetValue<int>("Spawn", "MaxSpawned", _s.MaxSpawned));
            _s.SpawnRadiusMin = Math.Max(0f, ss.GetValue<float>("Spawn", "SpawnRadiusMin", _s.SpawnRadiusMin));
            _s.SpawnRadiusMax = Math.Max(0f, ss.GetValue<float>("Spawn", "SpawnRadiusMax", _s.SpawnRadiusMax));
            _s.DespawnDistance = Math.Max(0f, ss.GetValue<float>("Spawn", "DespawnDistance", _s.DespawnDistance));

            _s.Speed = Math.Max(0f, ss.GetValue<float>("Behavior", "Speed", _s.Speed));
            _s.RandomSpeedEnabled = ss.GetValue<bool>("Behavior", "RandomSpeedEnabled", _s.RandomSpeedEnabled);
            _s.MinSpeed = Math.Max(0f, ss.GetValue<float>("Behavior", "MinSpeed", _s.MinSpeed));
            _s.MaxSpeed = Math.Max(0f, ss.GetValue<float>("Behavior", "MaxSpeed", _s.MaxSpeed));
            if (_s.MaxSpeed < _s.MinSpeed) _s.MaxSpeed = _s.MinSpeed;
            _s.DrivingStyleRaw = ss.GetValue<int>("Behavior", "DrivingStyleRaw", _s.DrivingStyleRaw);
            _s.RandomDrivingPreset = ss.GetValue<bool>("Behavior", "RandomDrivingPreset", _s.RandomDrivingPreset);

            _s.FullCustom = ss.GetValue<bool>("Custom", "FullCustom", _s.FullCustom);
            _s.PerformanceMods = ss.GetValue<bool>("Custom", "PerformanceMods", _s.PerformanceMods);
            _s.VisualMods = ss.GetValue<bool>("Custom", "VisualMods", _s.VisualMods);
            _s.VisualModsMax = ss.GetValue<bool>("Custom", "VisualModsMax", _s.VisualModsMax);
            _s.RandomPaint = ss.GetValue<bool>("Custom", "RandomPaint", _s.RandomPaint);
            _s.RandomNeon = ss.GetValue<bool>("Custom", "RandomNeon", _s.RandomNeon);
            _s.NeonOnChance = Clamp01(ss.GetValue<float>("Custom", "NeonOnChance", _s.NeonOnChance));

            _s.TrackerEnabled = ss.GetValue<bool>("Tracker", "Enabled", _s.TrackerEnabled);
            _s.TrackerMode = Math.Max(0, Math.Min(2, ss.GetValue<int>("Tracker", "Mode", _s.TrackerMode)));
            _s.TrackerBlipColor = Math.Max(0, Math.Min(85, ss.GetValue<int>("Tracker", "BlipColor", _s.TrackerBlipColor)));

            _s.BlockEmergency = ss.GetValue<bool>("Block", "Emergency", _s.BlockEmergency);
            _s.BlockIndustrial = ss.GetValue<bool>("Block", "Industrial", _s.BlockIndustrial);
            _s.BlockMilitary = ss.GetValue<bool>("Block", "Military", _s.BlockMilitary);
            _s.BlockService = ss.GetValue<bool>("Block", "Service", _s.BlockService);
            _s.BlockCommercial = ss.GetValue<bool>("Block", "Commercial", _s.BlockCommercial);
            _s.BlockUtility = ss.GetValue<bool>("Block", "Utility", _s.BlockUtility);

            _s.PassengerEnabled = ss.GetValue<bool>("Passenger", "Enabled", _s.PassengerEnabled);
            _s.PassengerChance = Clamp01(ss.GetValue<float>("Passenger", "PassengerChance", _s.PassengerChance));

            // Plate Enabled defaults to false instead of the current value. Patterns are only
            // trimmed here, not uppercased or cut to 8 characters as in NormalizeAndClampPlateCsv.
            _s.PlateCustomEnabled = ss.GetValue<bool>("Plate", "Enabled", false);
            _s.PlatePatterns.Clear();
            string platesCsv = ss.GetValue<string>("Plate", "Patterns", "");
            if (!string.IsNullOrWhiteSpace(platesCsv))
            {
                var parts = platesCsv
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList();

                // Clamp by LicensePlan
                int max = GetMaxPlateSlots();
                // Take cuts the list to the tier's slot count: 1, 3, 10 or 999, or 0 for Free,
                // which empties the list before the fallback below.
                _s.PlatePatterns = parts.Take(max).ToList();

                // enforce per-tier
                if (_licenseTier == LicenseTier.Supporter && _s.PlatePatterns.Count > 1) _s.PlatePatterns = _s.PlatePatterns.Take(1).ToList();
                if (_licenseTier == LicenseTier.Plus && _s.PlatePatterns.Count > 3) _s.PlatePatterns = _s.PlatePatterns.Take(3).ToList();
            }

            // Enforce by Supporter/Patreon status
            if (!IsSupporterOrHigher)
            {
                // Without a paid tier the saved patterns are discarded and replaced by the single
                // default pattern.
                _s.PlateCustomEnabled = false;
                _s.PlatePatterns = new List<string> { "DEXTERxx" };
            }
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file from the live settings rather than editing keys in place, so
    /// comments or unknown keys in Setting.ini are lost on each save. Floats use the invariant
    /// culture, so they read back with a dot decimal separator whatever the system locale; bools
    /// are written as True or False.
    /// </summary>
    public void SaveRuntimeSettingsToIni()
    {
        try
        {
            EnsureSettingsFolder();

            var lines = new List<string>
            {
                "[General]",
                $"Enabled={_s.Enabled}",
                "",
                "[Spawn]",
                $"SpawnChance={_s.SpawnChance.ToString(CultureInfo.InvariantCulture)}",
                $"SpawnIntervalMs={_s.SpawnIntervalMs}",
                $"MaxSpawned={_s.MaxSpawned}",
                $"SpawnRadiusMin={_s.SpawnRadiusMin.ToString(CultureInfo.InvariantCulture)}",
                $"SpawnRadiusMax={_s.SpawnRadiusMax.ToString(CultureInfo.InvariantCulture)}",
                $"DespawnDistance={_s.DespawnDistance.ToString(CultureInfo.InvariantCulture)}",
                "",
                "[Behavior]",
                $"Speed={_s.Speed.ToString(CultureInfo.InvariantCulture)}",
                $"RandomSpeedEnabled={_s.RandomSpeedEnabled}",
                $"MinSpeed={_s.MinSpeed.ToString(CultureInfo.InvariantCulture)}",
                $"MaxSpeed={_s.MaxSpeed.ToString(CultureInfo.InvariantCulture)}",
                $"DrivingStyleRaw={_s.DrivingStyleRaw}",
                $"RandomDrivingPreset={_s.RandomDrivingPreset}",
                "",
                "[Custom]",
                $"FullCustom={_s.FullCustom}",
                $"PerformanceMods={_s.PerformanceMods}",
                $"VisualMods={_s.VisualMods}",
                $"VisualModsMax={_s.VisualModsMax}",
                $"RandomPaint={_s.RandomPaint}",
                $"RandomNeon={_s.RandomNeon}",
                $"NeonOnChance={_s.NeonOnChance.ToString(CultureInfo.InvariantCulture)}",
                "",
                "[Passenger]",
                $"Enabled={_s.PassengerEnabled}",
                $"PassengerChance={_s.PassengerChance.ToString(CultureInfo.InvariantCulture)}",
                "",
                "[Tracker]",
                $"Enabled={_s.TrackerEnabled}",
                $"Mode={_s.TrackerMode}",
                $"BlipColor={_s.TrackerBlipColor}",
                "",
                "; Custom Plate feature is part of the Patreon edition.",
                "[Plate]",
                $"Enabled={_s.PlateCustomEnabled}",
                "Patterns=" + string.Join(",", _s.PlatePatterns),
                "",
                "[Block]",
                $"Emergency={_s.BlockEmergency}",
                $"Industrial={_s.BlockIndustrial}",
                $"Military={_s.BlockMilitary}",
                $"Service={_s.BlockService}",
                $"Commercial={_s.BlockCommercial}",
                $"Utility={_s.BlockUtility}",
                ""
            };

            // Called from ApplyRuntimeSettings and OnAborted; any I/O exception is swallowed.
            File.WriteAllLines(SettingsIniPath, lines);
        }
        catch { }
    }

    // ==========================================================
    // MODEL LOADING / SPAWN
    // ==========================================================
    private bool IsAlwaysBlocked(Model model)
    {
        // These checks apply whatever the Block settings say: boats, planes, helicopters, trains
        // and class 21 are never spawned.
        int h = model.Hash;

        // boats / planes / helicopters / trains
        if (Function.Call<bool>(Hash.IS_THIS_MODEL_A_BOAT, h)) return true;
        if (Function.Call<bool>(Hash.IS_THIS_MODEL_A_PLANE, h)) return true;
        if (Function.Call<bool>(Hash.IS_THIS_MODEL_A_HELI, h)) return true;
        if (Function.Call<bool>(Hash.IS_THIS_MODEL_A_TRAIN, h)) return true;

        // vehicle class 21 (trains)
        int vehType = Function.Call<int>(Hash.GET_VEHICLE_CLASS_FROM_NAME, h);
        if (vehType == 21) return true;

        return false;
    }

    private bool IsCategoryBlocked(Model m)
    {
        // Gets the model's vehicle class, whose numbers are named by the trailing comments; each
        // category is skipped only when its Block flag is on.
        int vehType = Function.Call<int>(Hash.GET_VEHICLE_CLASS_FROM_NAME, m.Hash);

        if (_s.BlockService && vehType == 17) return true;      // Service
        if (_s.BlockEmergency && vehType == 18) return true;    // Emergency
        if (_s.BlockMilitary && vehType == 19) return true;     // Military
        if (_s.BlockCommercial && vehType == 20) return true;   // Commercial
        if (_s.BlockUtility && vehType == 11) return true;      // Utility
        if (_s.BlockIndustrial && vehType == 10) return true;   // Industrial

        return false;
    }

    private bool ShouldBlockModel(Model m)
    {
        // Evaluated in TrySpawnOne before the model is requested, using only hash-based natives.
        return IsAlwaysBlocked(m) || IsCategoryBlocked(m);
    }

    private string PickDriverPedModelName(Vehicle veh)
    {
        // Returns a ped model name only for class 18 and 19 vehicles. Null for everything else
        // tells TrySpawnOne to seat a random driver.
        if (veh == null || !veh.Exists()) return null;

        // Matching uses the lowercased model name: substrings for most checks, exact names for fbi
        // and fbi2. Example: a class 18 model named "police4" gets the swat ped, while one named
        // "police" falls through to the cop ped.
        string vehModel = veh.Model.ToString().ToLowerInvariant();
        int vehType = -1;
        // vehType stays -1 if the call throws, and -1 matches neither branch.
        try { vehType = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh.Handle); } catch { }

        // Emergency
        if (vehType == 18)
        {
            if (vehModel.Contains("ambulance")) return "s_m_m_paramedic_01";
            if (vehModel.Contains("firetruk") || vehModel.Contains("firetruck")) return "s_m_y_fireman_01";
            if (vehModel.Contains("riot") || vehModel == "fbi" || vehModel == "fbi2" || vehModel.Contains("police4")) return "s_m_y_swat_01";
            return "s_m_y_cop_01";
        }

        // Military
        if (vehType == 19)
        {
            string[] pool = new[] { "s_m_m_marine_01", "s_m_y_marine_01", "s_m_m_marine_02", "s_m_y_marine_03" };
            // Each military vehicle draws one of the four marine models with equal odds.
            return pool[_rng.Next(pool.Length)];
        }

        return null;
    }

    private void ReloadModelsFromIniInternal()
    {
        // Cleared before reading, so a missing or unreadable file leaves no models, and
        // TrySpawnOne then returns at once.
        _modelNames.Clear();

        try
        {
            string iniPath = @"scripts\AddonToRoad.ini";
            if (!File.Exists(iniPath))
                return;

            string currentSection = "";
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();

                if (line.Length == 0)
                    continue;
                if (line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // Section header
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are trimmed and compared without case, so "[ vehicles ]" also
                    // matches.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                // เก็บเฉพาะ Models ใน [Vehicles] เท่านั้น
                if (!currentSection.Equals("Vehicles", StringComparison.OrdinalIgnoreCase))
                    continue;

                int idx = line.IndexOf('=');
                if (idx < 0)
                    continue;

                string key = line.Substring(0, idx).Trim();
                string value = line.Substring(idx + 1).Trim();

                // Only keys named Models count; other keys in [Vehicles] are ignored, and several
                // Models lines append to one list.
                if (!key.Equals("Models", StringComparison.OrdinalIgnoreCase))
                    continue;

                // รองรับทั้ง comma/semicolon และ ignore empty
                IEnumerable<string> parts = value
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                // Distinct removes repeats within this one line only; names already added from an
                // earlier Models line are not checked. Example: "Models=car1;CAR1, car2" adds car1
                // and car2.
                _modelNames.AddRange(parts);
            }
        }
        catch
        {
            // ignore
        }
    }

    private void AddTrackerBlip(Vehicle veh)
    {
        // Reuses a live blip for this handle and creates one only when none exists; a stale entry
        // whose blip is gone is removed first.
        if (veh == null || !veh.Exists()) return;

        int handle = veh.Handle;

        // ถ้ามี blip เก่าที่ parse ได้ แต่ blip หายไปแล้ว ให้ลบออกจากดิก
        if (_blips.TryGetValue(handle, out Blip existing))
        {
            if (existing == null || !existing.Exists())
            {
                try { existing?.Delete(); } catch { }
                _blips.Remove(handle);
            }
            else
            {
                return;
            }
        }

        // Mode 1 makes the blip short range; any other mode leaves IsShortRange off.
        Blip b = veh.AddBlip();
        b.IsShortRange = (_s.TrackerMode == 1);
        b.Scale = 0.75f;
        b.Color = (BlipColor)_s.TrackerBlipColor;
        b.Name = "Addon Vehicle";
        _blips[handle] = b;
    }

    private void RemoveTrackerBlip(int handle)
    {
        // The dictionary entry is removed even when deleting the blip fails, so a handle never
        // keeps a stale entry.
        if (_blips.TryGetValue(handle, out Blip b))
        {
            try { if (b != null && b.Exists()) b.Delete(); } catch { }
            _blips.Remove(handle);
        }
    }

    private void ClearAllTrackerBlips()
    {
        // Keys are copied first because RemoveTrackerBlip changes the dictionary during the loop.
        var keys = _blips.Keys.ToList();
        foreach (var k in keys)
            RemoveTrackerBlip(k);
    }

    private bool IsPlayerDrivingVehicle(Vehicle veh)
    {
        // True when the player's CurrentVehicle has this handle.
        if (veh == null || !veh.Exists()) return false;
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return false;
        Vehicle pv = player.CurrentVehicle;
        return pv != null && pv.Exists() && pv.Handle == veh.Handle;
    }

    private void UpdateTrackerBlips()
    {
        // Elapsed time is taken as a difference, so wrap-around in the int value does not break
        // the throttle.
        int now = unchecked((int)Game.GameTime);
        if (now - _lastBlipRefresh < BlipRefreshMs) return;
        _lastBlipRefresh = now;

        // Tracker off, mode 0 or a zero cap removes every blip this script created.
        if (!_s.TrackerEnabled || _s.TrackerMode == 0 || _s.MaxSpawned <= 0)
        {
            ClearAllTrackerBlips();
            return;
        }

        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return;

        // Only existing, non-dead vehicles are candidates, sorted nearest to the player first.
        // Dead vehicles drop out here and lose their blips in the final pass.
        var aliveSpawned = _spawned
            .Where(r => r.Veh != null && r.Veh.Exists() && !r.Veh.IsDead)
            .OrderBy(r => player.Position.DistanceTo(r.Veh.Position))
            .ToList();

        // Caps the count at MaxSpawned blips. Spawning stops at the cap, so this usually covers
        // every live vehicle, but a lowered cap leaves blips only on the nearest ones. Example:
        // cap lowered to 5 with 8 live vehicles keeps blips on the 5 nearest.
        int wantCount = Math.Min(_s.MaxSpawned, aliveSpawned.Count);

        // Drops entries whose blip no longer exists so that AddTrackerBlip creates a fresh one.
        foreach (var k in _blips.Keys.ToList())
        {
            var b = _blips[k];
            if (b == null || !b.Exists()) _blips.Remove(k);
        }

        var keep = new HashSet<int>();

        for (int i = 0; i < wantCount; i++)
        {
            var r = aliveSpawned[i];
            Vehicle veh = r.Veh;

            // ถ้ากำลังขับรถ ADDON อยู่ ไม่ต้องมี blip
            if (IsPlayerDrivingVehicle(veh))
            {
                // A vehicle the player is sitting in loses its blip and is left out of keep.
                RemoveTrackerBlip(veh.Handle);
                continue;
            }

            keep.Add(veh.Handle);
            AddTrackerBlip(veh);

            // update params
            if (_blips.TryGetValue(veh.Handle, out Blip b) && b != null && b.Exists())
            {
                // Existing blips pick up mode and colour changes made since they were created.
                b.IsShortRange = (_s.TrackerMode == 1);
                b.Color = (BlipColor)_s.TrackerBlipColor;
            }
        }

        foreach (var k in _blips.Keys.ToList())
        {
            // Removes blips for handles that no longer exist or were not chosen above.
            bool exists = Function.Call<bool>(Hash.DOES_ENTITY_EXIST, k);
            if (!exists || !keep.Contains(k))
                RemoveTrackerBlip(k);
        }
    }

    // ==========================================================
    // NO-SPAWN AREA HELPERS
    // ==========================================================

    private void ReloadNoSpawnPolygons()
    {
        // Cleared first, so a reload replaces the polygon list instead of adding to it.
        _noSpawnPolys.Clear();

        try
        {
            if (!File.Exists(NoSpawnIniPath))
                return;

            NoSpawnPolygon current = null;

            foreach (string rawLine in File.ReadAllLines(NoSpawnIniPath))
            {
                string line = rawLine.Trim();

                if (line.Length == 0)
                    continue;
                if (line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // [AreaName] starts a new polygon
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The previous area is kept only with at least three points; smaller areas are
                    // dropped silently.
                    if (current != null && current.Points.Count >= 3)
                    {
                        current.RecalcBounds();
                        _noSpawnPolys.Add(current);
                    }

                    string name = line.Substring(1, line.Length - 2).Trim();
                    current = new NoSpawnPolygon { Name = name };
                    continue;
                }

                // Point lines before the first [Area] header are ignored.
                if (current == null)
                    continue;

                // point line: "x,y" or "key=x,y"
                string value = line;
                // Text after the first = is used when present, so both "12.5,-30" and
                // "p1=12.5,-30" give the point (12.5, -30); a third value such as a height is
                // ignored.
                int idx = line.IndexOf('=');
                if (idx >= 0)
                    value = line.Substring(idx + 1).Trim();

                string[] parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    continue;

                float x, y;
                // Parsed with the invariant culture, so decimals must use a dot; a line that fails
                // to parse is skipped.
                if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                    continue;
                if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    continue;

                current.Points.Add(new Vector2(x, y));
            }

            // The last area has no following header, so it is closed here under the same
            // three-point rule.
            if (current != null && current.Points.Count >= 3)
            {
                current.RecalcBounds();
                _noSpawnPolys.Add(current);
            }
        }
        catch { }
    }

    private bool IsInNoSpawnArea(Vector3 pos)
    {
        // No areas loaded means every position is allowed.
        if (_noSpawnPolys == null || _noSpawnPolys.Count == 0) return false;

        // Only X and Y are tested, so an area blocks all heights above and below it.
        var pt = new Vector2(pos.X, pos.Y);
        for (int i = 0; i < _noSpawnPolys.Count; i++)
        {
            if (_noSpawnPolys[i].Contains2D(pt))
                return true;
        }
        return false;
    }

    // ==========================================================
    // DISPAWN HELPERS
    // ==========================================================
    private bool IsDriverDeadOrMissing(SpawnRecord rec)
    {
        // คนขับ "ตาย" หรือ "หาย/ไม่มีแล้ว" ให้ถือว่า ADDON delete ได้
        try
        {
            // A driver that no longer exists counts as dead, and so does any exception while
            // checking, which makes such vehicles eligible for the dead countdown.
            if (rec.Driver == null || !rec.Driver.Exists())
                return true;

            return rec.Driver.IsDead;
        }
        catch
        {
            return true;
        }
    }


    // ==========================================================
    // HELPERS
    // ==========================================================
    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    /// <summary>
    /// With t from NextDouble in [0,1), Lerp(300, 380, 0.25) gives 320; t=1 is never drawn, so the
    /// result stays below b.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    // ==========================================================
    // LICENSE HELPERS (OFFLINE)
    // ==========================================================
    private bool IsPlayerInThisVehicle(Vehicle veh)
    {
        // Same handle comparison as IsPlayerDrivingVehicle, but any exception returns false; the
        // dead-vehicle countdown uses it.
        try
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || veh == null || !veh.Exists()) return false;
            Vehicle pv = player.CurrentVehicle;
            return pv != null && pv.Exists() && pv.Handle == veh.Handle;
        }
        catch { return false; }
    }

    private void LoadLicense()
    {
        // Reset to Free first, so a missing file, an empty key or a rejected key all leave the
        // Free tier.
        _licenseTier = LicenseTier.Free;
        _licenseUser = "User";

        try
        {
            if (!File.Exists(LicenseIniPath)) return;

            var ss = ScriptSettings.Load(LicenseIniPath);
            _licenseUser = ss.GetValue<string>("License", "User", "User");
            // The key is trimmed and uppercased here; IsValidWhitelistedKey also removes spaces,
            // tabs and line breaks before hashing.
            string key = ss.GetValue<string>("License", "Key", "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(key))
                return;

            if (!IsValidWhitelistedKey(key))
                return;

            // The prefix picks the tier only after the hash check has passed; a whitelisted key
            // with none of these prefixes stays Free.
            if (key.StartsWith("SUP-")) _licenseTier = LicenseTier.Supporter;
            else if (key.StartsWith("PLS-")) _licenseTier = LicenseTier.Plus;
            else if (key.StartsWith("PRO-")) _licenseTier = LicenseTier.Pro;
            else if (key.StartsWith("MAX-")) _licenseTier = LicenseTier.Max;
            else _licenseTier = LicenseTier.Free;
        }
        catch
        {
            _licenseTier = LicenseTier.Free;
            _licenseUser = "User";
        }
    }
    /// <summary>
    /// Returns an empty string for null or blank input, which IsValidWhitelistedKey rejects before
    /// hashing.
    /// </summary>
    private static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        key = key.Trim().ToUpperInvariant();

        // ตัดช่องว่าง/ขึ้นบรรทัดใหม่ (กันไฟล์เสีย แต่ยังคงรูปแบบเดิม)
        key = key.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
        return key;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and writes each byte as two uppercase hex digits, giving a
    /// 64-character string.
    /// </summary>
    private static string Sha256Hex(string input)
    {
        using (var sha = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = sha.ComputeHash(bytes);

            var sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));
            return sb.ToString();
        }
    }

    private static bool IsValidWhitelistedKey(string key)
    {
        key = NormalizeKey(key);
        if (key.Length == 0) return false;

        string hash = Sha256Hex(key);
        // Only the digest is compared against the set, so the accepted keys are not held in plain
        // form; the set's comparer ignores hex case.
        return VALID_KEY_SHA256.Contains(hash);
    }

    /// <summary>
    /// Replaces each lowercase x with a random digit, then centres the result in 8 characters.
    /// Example: "ABCxx" may become "ABC47", then " ABC47  " with one leading and two trailing
    /// spaces. A blank pattern falls back to the default pattern.
    /// </summary>
    private string BuildPlateFromPattern(string pattern)
    {
        // pattern may include x placeholders.
        if (string.IsNullOrWhiteSpace(pattern)) pattern = "DEXTERxx";
        pattern = pattern.Trim();

        // Replace each x with a random digit
        char[] chars = pattern.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Only a lowercase x is a placeholder; an uppercase X stays as text.
            if (chars[i] == 'x') chars[i] = (char)('0' + _rng.Next(0, 10));
        }
        string raw = new string(chars);

        return CenterToPlate8(raw);
    }

    /// <summary>
    /// Strips all spaces, then either cuts the text to 8 characters or pads it with spaces to
    /// exactly 8, putting the odd space on the right. An empty result becomes "1", padded as three
    /// spaces, 1, four spaces.
    /// </summary>
    private static string CenterToPlate8(string input)
    {
        if (input == null) input = "";
        input = input.Trim();

        // remove spaces inside (การเว้นครึ่งเว้นครึ่ง คือ space ตรงกลาง 2 ตัว)
        input = input.Replace(" ", "");

        if (input.Length == 0) input = "1";
        if (input.Length > 8) return input.Substring(0, 8);

        int total = 8;
        int pad = total - input.Length;
        int left = pad / 2;
        int right = pad - left;

        return new string(' ', left) + input + new string(' ', right);
    }

    /// <summary>
    /// Slot counts per tier, used by LoadRuntimeSettingsFromIni; Free gets 0.
    /// </summary>
    private int GetMaxPlateSlots()
    {
        switch (_licenseTier)
        {
            case LicenseTier.Supporter: return 1;
            case LicenseTier.Plus: return 3;
            case LicenseTier.Pro: return 10;
            case LicenseTier.Max: return 999;
            default: return 0;
        }
    }

    /// <summary>
    /// Runs after ApplyDexterPlate in TrySpawnOne. When the tier, the switch and at least one
    /// pattern allow it, this plate replaces the default one; otherwise the default plate stays.
    /// </summary>
    private void ApplySupporterPlate(Vehicle veh)
    {
        if (veh == null || !veh.Exists()) return;

        // supporter only
        if (!IsSupporterOrHigher) return;

        // เปิด/ปิดด้วยสวิตช์
        if (!_s.PlateCustomEnabled) return;

        if (_s.PlatePatterns == null || _s.PlatePatterns.Count == 0) return;

        try
        {
            // random: pick any pattern from slots
            string pickedPattern = _s.PlatePatterns[_rng.Next(_s.PlatePatterns.Count)];

            string plate = BuildPlateFromPattern(pickedPattern);

            // IMPORTANT: SetVehicleNumberPlateText expects 8 chars (keep it exact 8)
            // exact Set plate text
            Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh.Handle, plate);
        }
        catch { }
    }

    private void ApplyCustom(Vehicle veh)
    {
        if (veh == null || !veh.Exists()) return;

        try
        {
            // Only called when FullCustom is on, and each step below has its own flag. Mod kit 0
            // is set first so the later SET_VEHICLE_MOD calls have a kit to apply to.
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, veh.Handle, 0);

            if (_s.PerformanceMods) ApplyPerformanceModsMax(veh);

            // Visual mods: MaxVisualMods overrides random VisualMods
            if (_s.VisualModsMax) ApplyVisualModsMax(veh);
            else if (_s.VisualMods) ApplyRandomVisualMods(veh);

            if (_s.RandomPaint) ApplyRandomUnifiedPaint(veh);
            if (_s.RandomNeon) ApplyRandomNeon(veh, _s.NeonOnChance);

            // Dirt and body deformation are reset last, after all mods have been applied.
            veh.DirtLevel = 0f;
            Function.Call(Hash.SET_VEHICLE_DEFORMATION_FIXED, veh.Handle);
        }
        catch { }
    }

    /// <summary>
    /// Sets each listed mod slot to its last index, skipping slots where the model has no options,
    /// then applies the darkest tint.
    /// </summary>
    private void ApplyVisualModsMax(Vehicle veh)
    {
        try
        {
            // Common visual groups (skip perf like engine/turbo/brakes/suspension/armor)
            // 0..10 (spoiler..roof), 48 (livery)
            int[] modTypes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 48 };

            foreach (int modType in modTypes)
            {
                int count = Function.Call<int>(Hash.GET_NUM_VEHICLE_MODS, veh.Handle, modType);
                if (count <= 0) continue;

                // count options means indices 0..count-1; for example, 4 spoilers sets index 3.
                int maxIdx = count - 1;
                Function.Call(Hash.SET_VEHICLE_MOD, veh.Handle, modType, maxIdx, false);
            }

            // Max window tint (darkest)
            ApplyMaxWindowTint(veh);
        }
        catch { }
    }
    /// <summary>
    /// Same last-index rule as the visual groups, applied to the performance slots, with turbo
    /// switched on at the end.
    /// </summary>
    private void ApplyPerformanceModsMax(Vehicle veh)
    {
        try
        {
            // 11=EngineUpgrade, 12=BrakeUpgrade, 13=TransmissionUpgrade, 15=SuspensionUpgrade, 16=ArmorUpgrade
            int[] perfTypes = { 11, 12, 13, 15, 16 };

            foreach (int modType in perfTypes)
            {
                int count = Function.Call<int>(Hash.GET_NUM_VEHICLE_MODS, veh.Handle, modType);
                if (count > 0)
                    Function.Call(Hash.SET_VEHICLE_MOD, veh.Handle, modType, count - 1, false);
            }

            // Turbo ON (18 = VehicleToggleTurbo)
            Function.Call(Hash.TOGGLE_VEHICLE_MOD, veh.Handle, 18, true);
        }
        catch { }
    }
    private void ApplyRandomVisualMods(Vehicle veh)
    {
        try
        {
            int[] visualTypes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 48 };
            foreach (int modType in visualTypes)
            {
                int count = Function.Call<int>(Hash.GET_NUM_VEHICLE_MODS, veh.Handle, modType);
                if (count <= 0) continue;

                // The upper bound is exclusive, so count 3 gives one of -1, 0, 1 or 2 with equal
                // odds.
                int idx = _rng.Next(-1, count); // -1 = stock
                Function.Call(Hash.SET_VEHICLE_MOD, veh.Handle, modType, idx, false);
            }

            // Random window tint (0..6)
            ApplyRandomWindowTint(veh);
        }
        catch { }
    }

    private void ApplyRandomUnifiedPaint(Vehicle veh)
    {
        try
        {
            // One index is used for primary, secondary, pearlescent and wheel colour, so the car
            // comes out in a single colour.
            int p = _rng.Next(0, 160); // GTA ~160 colors
            Function.Call(Hash.SET_VEHICLE_COLOURS, veh.Handle, p, p);
            Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, veh.Handle, p, p);
        }
        catch { }
    }

    private void ApplyRandomNeon(Vehicle veh, float onChance)
    {
        try
        {
            // One roll decides all four neon strips together; for example, NeonOnChance 0.35
            // lights about 35 percent of vehicles.
            bool on = _rng.NextDouble() < Clamp01(onChance);

            for (int i = 0; i < 4; i++)
                Function.Call(Hash.SET_VEHICLE_NEON_ENABLED, veh.Handle, i, on);

            // Colour is set only when the strips are on.
            if (!on) return;

            int r = _rng.Next(0, 256);
            int g = _rng.Next(0, 256);
            int b = _rng.Next(0, 256);
            Function.Call(Hash.SET_VEHICLE_NEON_COLOUR, veh.Handle, r, g, b);
        }
        catch { }
    }

    private void ApplyDexterPlate(Vehicle veh)
    {
        try
        {
            // D2 pads to two digits, so 7 gives 07 and the plate is the prefix plus 00..99.
            int too = _rng.Next(0, 100);          // 00..99
            string plate = PlatePrefix + too.ToString("D2");

            Function.Call(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT, veh.Handle, plate);
        }
        catch { }
    }

    private void ApplyRandomWindowTint(Vehicle veh)
    {
        try
        {
            // Random stock window tint 0..6
            int tint = _rng.Next(0, 7);
            // The upper bound 7 is exclusive, so tints run 0..6.
            Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, veh.Handle, tint);
        }
        catch { }
    }

    private void ApplyMaxWindowTint(Vehicle veh)
    {
        try
        {
            // 1 = "Pure Black", the darkest (GTA V tints 0..6: none, pure black, dark smoke, light smoke, stock, limo, green)
            Function.Call(Hash.SET_VEHICLE_WINDOW_TINT, veh.Handle, 1);
        }
        catch { }
    }

    private void CleanupInvalidOrFar()
    {
        // Runs from OnTick every BlipRefreshMs while enabled. Each record goes through the
        // stalled-vehicle nudge, then the missing-entity grace period, then either the dead
        // countdown or the distance check. Walking backward lets RemoveAt drop entries without
        // skipping the next one.
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return;

        int now = unchecked((int)Game.GameTime);

        for (int i = _spawned.Count - 1; i >= 0; i--)
        {
            SpawnRecord rec = _spawned[i];
            Vehicle veh = rec.Veh;

            // A record without a vehicle is dropped at once without touching any timers.
            if (veh == null)
            {
                _spawned.RemoveAt(i);
                continue;
            }

            int handle = veh.Handle;

            // --- force drive when stalled (driving style 524419) ---
            try
            {
                // Applies only for the one DrivingStyleRaw value tested here. A vehicle slower
                // than 0.5 that has not moved for over 6000 ms, while the player is over 25 m
                // away, gets a new wander task at Speed + 6, capped at 35.
                if (_s.DrivingStyleRaw == 524419)
                {
                    float dist = player.Position.DistanceTo(veh.Position);

                    // Only when the player is farther than 25m
                    if (dist > 25f)
                    {
                        float curSpeed = veh.Speed;

                        if (curSpeed > 0.5f)
                        {
                            rec.LastMoveTime = now;
                        }
                        else
                        {
                            // stalled for 6s and player > 25m => force drive
                            if (now - rec.LastMoveTime > 6000)
                            {
                                // Example: Speed 19 wanders at 25, and Speed 40 at the cap of 35.
                                // LastMoveTime is reset so the nudge repeats at most every 6 s.
                                Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, rec.Driver.Handle, veh.Handle,
                                    Math.Min(35f, (_s.Speed + 6f)), 786468);
                                rec.LastMoveTime = now;
                            }
                        }
                    }
                }
            }
            catch { }
            // --- /force drive ---
            if (!veh.Exists())
            {
                // กันการหายแบบ “กระพริบ” เพราะหาย/กลับมา/หาย → ให้รอ grace ก่อน
                if (!_missingSince.ContainsKey(handle))
                    _missingSince[handle] = now;

                // Example: first seen missing at 50000, the record survives until 52500. If the
                // vehicle reappears in between, the entry is cleared below and the clock starts
                // again next time.
                if (now - _missingSince[handle] < MissingGraceMs)
                    continue;

                // The entity is already gone, so nothing is deleted here; only its timers, blip
                // and record are cleared.
                _missingSince.Remove(handle);
                _deadDespawnAt.Remove(handle);

                RemoveTrackerBlip(handle);
                _spawned.RemoveAt(i);
                continue;
            }

            // vehicle ยังอยู่ => เลิกนับ grace แล้วปล่อยให้ระบบอื่นจัดการตามปกติ
            _missingSince.Remove(handle);

            bool driverDead = IsDriverDeadOrMissing(rec);
            // A vehicle counts as finished when either it or its driver is dead or gone.
            bool vehDeadOrDriverDead = veh.IsDead || driverDead;

            // ==========================
            // DEAD/STUCK DESPAWN (20–30s)
            // แต่ "หยุดนับ" ถ้าผู้เล่นอยู่ในรถคันเดียวกันหรืออยู่ใกล้
            // ==========================
            if (vehDeadOrDriverDead)
            {
                // ถ้าผู้เล่นอยู่ในรถคันนี้หรืออยู่ใกล้ => pause countdown
                bool playerInside = IsPlayerInThisVehicle(veh);
                float pDist = player.Position.DistanceTo(veh.Position);
                bool playerNext = (pDist <= DeadPauseRadius);

                // The player being inside or within 40 m cancels the deadline entirely, so after
                // the player leaves a fresh 20-30 s delay is drawn rather than the old one
                // resuming.
                if (playerInside || playerNext)
                {
                    _deadDespawnAt.Remove(handle);
                }
                else
                {
                    if (!_deadDespawnAt.ContainsKey(handle))
                    {
                        // Armed once; for example, now 100000 gives a deadline between 120000 and
                        // 130000.
                        _deadDespawnAt[handle] = now + _rng.Next(DeadDespawnMinMs, DeadDespawnMaxMs + 1);
                    }
                    else if (now >= _deadDespawnAt[handle])
                    {
                        // Passengers, blip, driver and vehicle are removed together, so nothing
                        // tracked outlives its record.
                        foreach (var p in rec.Passengers)
                            SafeDelete(p);
                        rec.Passengers.Clear();

                        RemoveTrackerBlip(handle);
                        SafeDelete(rec.Driver);
                        SafeDelete(veh);
                        _deadDespawnAt.Remove(handle);
                        _spawned.RemoveAt(i);
                        continue;
                    }
                }
            }
            else
            {
                // อยู่ดี/ไม่ stuck => เคลียร์ timer
                _deadDespawnAt.Remove(handle);

                // --- FORCE DRIVE when stalled far away ---
                // ถ้า driverStyle = 524419 และรถ "หยุดนาน" ให้บังคับขับต่อ
                try
                {
                    if (_s.DrivingStyleRaw == 524419)
                    {
                        float dist = player.Position.DistanceTo(veh.Position);

                        // Only when the player is farther than 25m
                        if (dist > 25f)
                        {
                            float curSpeed = veh.Speed;

                            if (curSpeed > 0.5f)
                            {
                                rec.LastMoveTime = now;
                            }
                            else
                            {
                                // stalled for 6s and player > 25m => force drive
                                if (now - rec.LastMoveTime > 6000)
                                {
                                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, rec.Driver.Handle, veh.Handle,
                                        Math.Min(35f, (_s.Speed + 6f)), 786468);
                                    rec.LastMoveTime = now;
                                }
                            }
                        }
                    }
                }
                catch { }
                // --- /FORCE DRIVE ---

                if (player.Position.DistanceTo(veh.Position) > _s.DespawnDistance)
                {
                    // Live vehicles farther than DespawnDistance are deleted at once; dead ones
                    // are left to the countdown above, whatever their distance.
                    foreach (var p in rec.Passengers)
                        SafeDelete(p);
                    rec.Passengers.Clear();

                    RemoveTrackerBlip(handle);
                    SafeDelete(rec.Driver);
                    SafeDelete(veh);
                    _deadDespawnAt.Remove(handle);
                    _spawned.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Deletes an entity only if it still exists and swallows any failure, so cleanup loops can
    /// call it on stale references.
    /// </summary>
    private void SafeDelete(Entity ent)
    {
        try
        {
            if (ent != null && ent.Exists())
                ent.Delete();
        }
        catch { }
    }

    /// <summary>
    /// Runs when the script is aborted: settings are saved, every blip is removed and every tracked
    /// ped and vehicle is deleted, then Instance is cleared.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        // save latest settings when script ends
        SaveRuntimeSettingsToIni();
        ClearAllTrackerBlips();

        foreach (var rec in _spawned)
        {
            foreach (var p in rec.Passengers)
                SafeDelete(p);
            rec.Passengers.Clear();

            SafeDelete(rec.Driver);
            SafeDelete(rec.Veh);
        }

        _spawned.Clear();
        _deadDespawnAt.Clear();
        Instance = null;
    }

    // ==========================================================
    // SERVER UPDATE CHECK 
    // ==========================================================
    private void CheckUpdateOncePerSession()
    {
        // The flag is set before the request, so even a failed check is not retried this session.
        if (_updateCheckedThisSession) return;
        _updateCheckedThisSession = true;

        try
        {
            // Sets the process-wide protocol for WebClient requests to TLS 1.2 before the
            // download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "AddonToRoadUpdateCheck");
                wc.Proxy = null;

                // The trimmed body becomes _remoteVersion, which the notification shows.
                string remote = wc.DownloadString(UPDATE_URL).Trim();
                _remoteVersion = remote;

                // An unparsable remote string makes IsRemoteNewer return false, so neither the
                // update notice nor the failure message appears.
                if (IsRemoteNewer(remote, CURRENT_VERSION))
                {
                    // set pending to show next game tick (ensures it appears)
                    _pendingUpdateNotify = true;
                }
            }
        }
        catch
        {
            // shown on the next game tick: natives may only be called from the script thread
            _pendingUpdateFailed = true;
        }
    }

    private void Notify(string text, bool sticky = false)
    {
        Notification.PostTicker(text, sticky, true);
    }

    // compare like 1.0.3 vs 1.0.2
    private bool IsRemoteNewer(string remote, string local)
    {
        try
        {
            // Both sides are padded to three parts and compared as System.Version. Example: a
            // remote "1.0" becomes 1.0.0 and is compared with the padded local value; a remote
            // with letters throws and returns false.
            Version vr = new Version(NormalizeVersion(remote));
            Version vl = new Version(NormalizeVersion(local));
            return vr > vl;
        }
        catch
        {
            return false;
        }
    }

    // allow remote as "1.0" => "1.0.0"
    private string NormalizeVersion(string v)
    {
        // Counts dot-separated parts: one part gets .0.0 appended, two parts get .0, and three or
        // more stay as they are.
        string[] p = v.Split('.');
        if (p.Length == 1) return v + ".0.0";
        if (p.Length == 2) return v + ".0";
        return v;
    }

    /// <summary>
    /// Everything one spawn owns. LastMoveTime is the last game time the vehicle moved faster than
    /// 0.5, and the stall nudge reads it.
    /// </summary>
    private class SpawnRecord
    {
        public Vehicle Veh;
        public Ped Driver;
        public int LastMoveTime;
        public List<Ped> Passengers = new List<Ped>();
    }

    private void OnTick(object sender, EventArgs e)
    {
        // update check notify (show next tick)
        if (_pendingUpdateNotify)
        {
            // Cleared before posting, so the message appears once.
            _pendingUpdateNotify = false;
            Notification.PostTicker("~y~Addon To Road~s~~n~~g~New version available!~n~~s~Latest: " + _remoteVersion + " | You: " + CURRENT_VERSION, false, true);
        }
        if (_pendingUpdateFailed)
        {
            _pendingUpdateFailed = false;
            Notification.PostTicker("Update check failed", false, true);
        }

        int now = unchecked((int)Game.GameTime);

        // If disabled:
        //  - If a shutdown is in progress, keep cleaning until all are gone.
        //  - Otherwise, do nothing (no spawns, no cleanup loop).
        if (!_s.Enabled)
        {
            // While disabled, only a pending shutdown does work; with no vehicles left nothing
            // runs, and cleanup and blip updates are skipped.
            if (_isShuttingDown && _spawned.Count > 0)
            {
                ProcessShutdownCleanup(now);
            }
            return;
        }

        // Cleanup shares BlipRefreshMs as its period, so with the 200 ms tick it runs on about
        // every third tick.
        if (now - _lastCleanupGameTime >= BlipRefreshMs)
        {
            CleanupInvalidOrFar();
            _lastCleanupGameTime = now;
        }

        UpdateTrackerBlips();


        // All the spawn branches below set _lastSpawnGameTime, so the interval separates attempts
        // whether or not a vehicle was made.
        if (now - _lastSpawnGameTime < _s.SpawnIntervalMs)
            return;

        // ---- Wanted-level spawn suppression (AddonToRoad only) ----
        if (_spawned.Count >= _s.MaxSpawned)
        {
            // At the cap the attempt is skipped, but the timer still resets.
            _lastSpawnGameTime = now;
        }
        else
        {
            int wanted = Game.Player.Wanted.WantedLevel; // 0..5
            // Wanted levels 0 and 1 keep the full chance. Example: SpawnChance 1.0 at level 3
            // gives 0.4, so about 60 percent of attempts are skipped.
            float mult = 1.0f;

            // Bias: 4-5 มีโอกาสต่ำ, 5 ไม่มีเลย
            switch (wanted)
            {
                case 2: mult = 0.60f; break;
                case 3: mult = 0.40f; break;
                case 4: mult = 0.15f; break; // low chance
                case 5: mult = 0.00f; break; // no new spawns
            }

            float effectiveChance = _s.SpawnChance * mult;

            // หมดโอกาสสุ่ม -> ยัง "พยายาม" ตาม interval โดยเลื่อน lastSpawnGameTime ไปทันที
            if (_rng.NextDouble() > effectiveChance)
            {
                // A roll above the chance skips this attempt; at level 5 the chance is 0, so only
                // a roll of exactly 0.0 would pass.
                _lastSpawnGameTime = now;
            }
            else
            {
                // TrySpawnOne may still return without spawning, for example with no street point,
                // a no-spawn area, or a blocked or unloaded model.
                TrySpawnOne();
                _lastSpawnGameTime = now;
            }
        }
    }

    // ==========================================================
    // SHUTDOWN
    // ==========================================================
    private void ProcessShutdownCleanup(int now)
    {
        // Similar to CleanupInvalidOrFar(), but NO Max/Distance/Stuck rules.
        // Goal: all spawned vehicles get deleted once their timer runs out (or they die/vanish).
        for (int i = _spawned.Count - 1; i >= 0; i--)
        {
            // Shutdown pass: vehicles that are dead, invalid or gone are removed at once, and live
            // ones when their _despawnAt deadline passes. A live vehicle without a deadline gets
            // one armed now, and the normal distance and stall rules do not apply.
            SpawnRecord rec = _spawned[i];
            bool remove = false;

            // If veh was already deleted/invalid, remove record
            if (rec.Veh == null || !rec.Veh.Exists() || rec.Veh.IsDead)
            {
                remove = true;
            }
            else
            {
                // Wait for the despawn timer (20–30s)
                int h = rec.Veh.Handle;

                if (_despawnAt.TryGetValue(h, out int despawnAt))
                {
                    if (now >= despawnAt) remove = true;
                }
                else
                {
                    // arm the despawn timer immediately on shutdown
                    _despawnAt[h] = now + _rng.Next(DeadDespawnMinMs, DeadDespawnMaxMs + 1);
                }
            }

            if (remove)
            {
                // Remove blip safely
                if (rec.Veh != null && rec.Veh.Exists())
                    RemoveTrackerBlip(rec.Veh.Handle);

                // Delete passengers + driver + vehicle
                foreach (var p in rec.Passengers)
                    SafeDelete(p);
                rec.Passengers.Clear();

                SafeDelete(rec.Driver);
                SafeDelete(rec.Veh);

                _spawned.RemoveAt(i);
            }
        }

        // Once the list is empty the shutdown flag is cleared, so OnTick stops calling this until
        // the next shutdown.
        if (_spawned.Count == 0)
        {
            // All done: allow user to re-enable later
            CancelShutdown();
        }
    }

    private void BeginShutdown()
    {
        // Reached only from ApplyRuntimeSettings on an on-to-off change; reading Enabled=false
        // from the file does not start a shutdown.
        _isShuttingDown = true;
        _shutdownStartTime = unchecked((int)Game.GameTime);

        // Clear existing timers and arm despawn timers for all current vehicles
        _despawnAt.Clear();

        int now = unchecked((int)Game.GameTime);

        // Each existing vehicle gets its own 20-30 s deadline, so the vehicles vanish spread over
        // time rather than all at once.
        foreach (var rec in _spawned)
        {
            if (rec.Veh != null && rec.Veh.Exists())
            {
                int delay = _rng.Next(DeadDespawnMinMs, DeadDespawnMaxMs + 1);
                _despawnAt[rec.Veh.Handle] = now + delay;
            }
        }

        // Hide all tracker blips while shutting down
        ClearAllTrackerBlips();
    }

    /// <summary>
    /// Clears the shutdown flag and deadlines; vehicles still tracked fall back to the normal
    /// cleanup rules once spawning is enabled.
    /// </summary>
    private void CancelShutdown()
    {
        _isShuttingDown = false;
        _shutdownStartTime = 0;
        _despawnAt.Clear();
    }

    /// <summary>
    /// One spawn attempt: choose a street point at a random distance, reject no-spawn areas and
    /// points too near, pick and check a model, create the vehicle and driver, apply plates and
    /// custom options, start wandering, add passengers, then record and blip the vehicle. Early
    /// returns before the try release the model themselves; inside the try the finally block does
    /// it.
    /// </summary>
    private void TrySpawnOne()
    {
        // Guard: must have at least 1 model in INI
        if (_modelNames.Count == 0)
            return;

        Ped player = Game.Player.Character;
        if (player == null || !player.Exists())
            return;

        // ----- pick spawn position on road near player -----
        float dist = Lerp(_s.SpawnRadiusMin, _s.SpawnRadiusMax, (float)_rng.NextDouble());
        // Around picks a point at this distance in a random direction; for example, radii 300..380
        // with t 0.5 give 340 m.
        Vector3 around = player.Position.Around(dist);

        Vector3 spawnPos;
        try
        {
            // Snaps to the nearest street, which can pull the point closer to the player; the 75
            // percent check below guards against that.
            spawnPos = World.GetNextPositionOnStreet(around);
        }
        catch
        {
            return; // try again later
        }

        // Skip no-spawn areas
        if (IsInNoSpawnArea(spawnPos))
            return;

        // Require spawn to be at least 75% of SpawnRadiusMin away from player
        if (player.Position.DistanceTo(spawnPos) < _s.SpawnRadiusMin * 0.75f)
            return;

        // ----- pick model -----
        string modelName = _modelNames[_rng.Next(_modelNames.Count)];
        Model m = new Model(modelName); // <-- instance

        // Names missing from the game files or not naming vehicles are dropped before any loading.
        if (!m.IsInCdImage || !m.IsVehicle)
        {
            m.MarkAsNoLongerNeeded(); // <-- instance
            return;
        }

        if (ShouldBlockModel(m))
        {
            m.MarkAsNoLongerNeeded(); // <-- instance
            return;
        }

        // Waits up to 1200 ms for the model to load; a model still unloaded skips this attempt.
        m.Request(1200);
        if (!m.IsLoaded)
        {
            m.MarkAsNoLongerNeeded(); // <-- instance
            return;
        }

        Vehicle veh = null;
        Ped driver = null;

        try
        {
            // The vehicle faces the player's heading. The no-spawn check is repeated on its actual
            // position because that can differ from spawnPos.
            veh = World.CreateVehicle(m, spawnPos, player.Heading);
            if (veh == null || !veh.Exists())
                return;

            // If the created vehicle ended up inside a "no-spawn" polygon, delete it.
            if (IsInNoSpawnArea(veh.Position))
            {
                veh.Delete();
                m.MarkAsNoLongerNeeded(); // <-- instance
                return;
            }

            // ===== ADDON only: DEF ATR_VEHICLE = TRUE (always) =====
            try
            {
                // Marks the vehicle with the bool decorator registered in the constructor; a
                // failure is ignored.
                Function.Call(Hash.DECOR_SET_BOOL, veh.Handle, "ATR_VEHICLE", true);
            }
            catch { }
            // ===== /ADDON ATR_VEHICLE =====

            veh.IsPersistent = true;
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh.Handle, true, true, false);

            // Default plate first; ApplySupporterPlate may overwrite it.
            ApplyDexterPlate(veh);

            // ✅ APPLY CUSTOM PLATE (Supporter only)
            ApplySupporterPlate(veh);

            if (_s.FullCustom)
                ApplyCustom(veh);

            // สำหรับรถราชการ: ขอ ped ตามแผนก
            string pedModel = PickDriverPedModelName(veh);

            // Tries a class-specific driver first and a random ped if that model fails to load or
            // seat; the vehicle is deleted when neither gives a driver.
            if (!string.IsNullOrEmpty(pedModel))
            {
                Model pm = new Model(pedModel);
                pm.Request(1200);
                if (pm.IsLoaded)
                {
                    driver = veh.CreatePedOnSeat(VehicleSeat.Driver, pm);
                }
                pm.MarkAsNoLongerNeeded();
            }

            if (driver == null || !driver.Exists())
            {
                // ถ้ายังไม่มีคนขับ ให้สุ่ม ped
                driver = veh.CreateRandomPedOnSeat(VehicleSeat.Driver);
            }

            if (driver == null || !driver.Exists())
            {
                veh.Delete();
                return;
            }

            // Emergency vehicles
            try
            {
                int vt = Function.Call<int>(Hash.GET_VEHICLE_CLASS, veh.Handle);

                if (vt == 18)
                {
                    driver.BlockPermanentEvents = false;
                }
            }
            catch { }

            // Bikes helmet (บังคับใส่ให้เสมอ)
            try
            {
                if (veh.Model.IsBike)
                {
                    driver.CanWearHelmet = true;

                    // force wear helmet
                    Function.Call(Hash.SET_PED_HELMET, driver.Handle, true);
                }
            }
            catch { }

            // ---- set driver ability to minimum ----
            try
            {
                Function.Call(Hash.SET_DRIVER_ABILITY, driver.Handle, 0f); // 0.0 = min
            }
            catch { } // safe even if native not available or failed

            // Set for every driver, which covers the class 18 case above too.
            driver.BlockPermanentEvents = false;

            // Per-vehicle style: the preset table replaces DrivingStyleRaw only when
            // RandomDrivingPreset is on.
            int style = _s.DrivingStyleRaw;
            if (_s.RandomDrivingPreset)
                style = _randomDrivingPresets[_rng.Next(_randomDrivingPresets.Length)];

            // Speed selection
            float speedToUse = _s.Speed;
            if (_s.RandomSpeedEnabled)
            {
                float minS = Math.Max(0f, _s.MinSpeed);
                float maxS = Math.Max(minS, _s.MaxSpeed);
                // Uniform in [min, max); for example, min 10, max 25 and a roll of 0.4 give 16.
                speedToUse = minS + (float)_rng.NextDouble() * (maxS - minS);
            }

            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver.Handle, veh.Handle, speedToUse, style);

            // Track record
            SpawnRecord rec = new SpawnRecord
            {
                Veh = veh,
                Driver = driver,
                LastMoveTime = Game.GameTime
            };

            // ---- PASSENGERS (ADDON only) ----
            if (_s.PassengerEnabled)
            {
                // Passenger seats run from 0 to maxPass - 1, and each seat rolls separately; for
                // example, chance 0.3 with 3 free seats gives about 0.9 passengers on average.
                int maxPass = Function.Call<int>(Hash.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, veh.Handle);

                // เริ่มที่ seat 0 = โดยสารคนแรก, ส่วน seat -1 คือ driver
                for (int seatIndex = 0; seatIndex < maxPass; seatIndex++)
                {
                    // สุ่มโอกาสขึ้น
                    if (_rng.NextDouble() > _s.PassengerChance)
                        continue;

                    // Only free seats are filled; an occupied seat is left alone.
                    bool empty = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, veh.Handle, seatIndex);
                    if (!empty) continue;

                    try
                    {
                        Ped p = veh.CreateRandomPedOnSeat((VehicleSeat)seatIndex);
                        if (p != null && p.Exists())
                        {
                            // Passengers are made persistent and stored, so cleanup deletes them
                            // along with the vehicle.
                            p.IsPersistent = true;
                            rec.Passengers.Add(p);
                        }
                    }
                    catch { }
                }
            }

            // Recorded only after the driver exists and the drive task has been issued; an
            // exception before this point leaves nothing tracked.
            _spawned.Add(rec);

            // The blip is added now rather than waiting up to 500 ms for UpdateTrackerBlips.
            if (_s.TrackerEnabled && _s.TrackerMode != 0)
            {
                AddTrackerBlip(veh);
            }
        }
        catch
        {
            // cleanup minimal if partial
            if (driver != null && driver.Exists()) driver.Delete();
            // On any exception the driver and vehicle are deleted and no record is kept.
            if (veh != null && veh.Exists()) veh.Delete();
        }
        finally
        {
            // ป้องกันการรั่ว reference เยอะ ๆ บนแมพ
            m.MarkAsNoLongerNeeded(); // <-- instance
        }
    }


    /// <summary>
    /// Plain value holder shared by the menu and the script; these defaults apply when Setting.ini
    /// lacks a key on first load. PlatePatterns is the live list, and PlatePatternsCsv is the
    /// menu's text form that ApplyRuntimeSettings parses.
    /// </summary>
    public class Settings
    {
        // General
        public bool Enabled = true;

        // Spawn
        public float SpawnChance = 1.0f;   // 0..1
        public int SpawnIntervalMs = 400; // คูลดาวน์ระหว่างรอบ spawn (ms)
        public int MaxSpawned = 18;      // จำนวนสูงสุดที่รถ addon จะสเปนใน world (สำคัญสุด)
        /// <summary>
        /// The defaults keep SpawnRadiusMax at least 10 above SpawnRadiusMin and below
        /// DespawnDistance, which matches the clamp in ApplyRuntimeSettings.
        /// </summary>
        public float SpawnRadiusMin = 300f;
        public float SpawnRadiusMax = 380f;
        public float DespawnDistance = 600f;

        // Behavior
        public float Speed = 19f;
        public int DrivingStyleRaw = 786603;
        public bool RandomDrivingPreset = false;
        public bool RandomSpeedEnabled = false;
        public float MinSpeed = 10f;
        public float MaxSpeed = 25f;

        // Custom
        public bool FullCustom = true;
        public bool PerformanceMods = true;
        public bool VisualMods = true;
        public bool VisualModsMax = false;
        public bool RandomPaint = true;
        public bool RandomNeon = true;
        public float NeonOnChance = 0.35f; // 0..1 probability neon on (when neon enabled)

        // Tracker
        public bool TrackerEnabled = false;
        public int TrackerMode = 1; // 0=off, 1=short range, 2=global
        public bool PassengerEnabled = false;
        public float PassengerChance = 0.30f; // 0..1 ต่อ 1 ที่นั่งโดยสาร
        /// <summary>
        /// Clamped to 0..85 and cast to BlipColor when blips are made.
        /// </summary>
        public int TrackerBlipColor = 50; // GTA BlipColor as int
        // Blacklist (by vehicle class)
        public bool BlockEmergency = true;   // police/ems/fire
        public bool BlockIndustrial = true;
        public bool BlockMilitary = true;
        public bool BlockService = true;     // taxi etc.
        public bool BlockCommercial = true;
        public bool BlockUtility = true;

        // ✅ PLATE (รองรับหลายรูปแบบ แต่บังคับตามโควต้า)
        public bool PlateCustomEnabled = false;               // ค่าสำรอง: จะบังคับเป็น false ถ้าไม่ใช่ Supporter
        public List<string> PlatePatterns = new List<string>(); // จะ clamp ตาม LicenseTier
        public string PlatePatternsCsv = ""; // for Menu display/edit ("DEXTERxx,DEXTER.PD")
    }
}
