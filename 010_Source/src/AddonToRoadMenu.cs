/*
 * Builds and runs an in-game LemonUI menu that edits a copy of the AddonToRoad core settings and
 * pushes every change back with ApplyToCore. The constructor loads the menu hotkey, takes settings
 * from the core if it already exists, and builds the menu tree. A per-frame Tick then binds to the
 * core once its static Instance appears, rebuilds the settings and menus from it, processes the
 * pool, and blocks the enter and exit controls while any menu is open. Numeric options are
 * IntSetting objects, each a fixed grid of values plus a selected index, and AddIntSetting wraps
 * each one in a list item whose change handler writes through a callback. Cross-field rules are
 * enforced inside those callbacks before each apply: spawn radius against despawn distance, random
 * speed min against max, the full-custom master switch and one-preset-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// A Script of its own that holds no spawning logic, only the settings copy `s` and the UI items;
/// ApplyToCore does nothing while AddonToRoad.Instance is null, so edits made before the core
/// exists stay local.
/// </summary>
public class AddonToRoadMenu : Script
{
    // Keep your LemonUI hierarchy: ObjectPool -> NativeMenu -> NativeSubmenuItem
    private readonly ObjectPool pool = new ObjectPool();

    /// <summary>
    /// Kept as fields so the radius callbacks can move the other item's selection when they adjust
    /// its value.
    /// </summary>
    private NativeListItem<int> spawnRadiusMinItem;
    private NativeListItem<int> spawnRadiusMaxItem;
    private NativeListItem<int> despawnDistanceItem;
    private NativeMenu mainMenu;
    private NativeMenu speedMenu;
    private NativeMenu speedRandomMenu;
    /// <summary>
    /// Min and max random-speed grids, both 0..200 in steps of 1; their callbacks keep min no
    /// greater than max.
    /// </summary>
    private IntSetting minSpeed;
    private IntSetting maxSpeed;
    /// <summary>
    /// Saved so UpdateSpeedRandomLock can grey out the fixed-speed item while random speed is on.
    /// </summary>
    private NativeListItem<int> speedVehicleItem;
    private NativeListItem<int> minSpeedItem;
    private NativeListItem<int> maxSpeedItem;
    private NativeCheckboxItem randomSpeedItem;
    private NativeMenu drivingStyleMenu;
    private NativeMenu modelsMenu;
    private NativeMenu modelListMenu;
    private NativeMenu validModelsMenu;
    private NativeMenu invalidModelsMenu;
    private NativeMenu trackerMenu;
    private NativeMenu trackerModeMenu;
    private NativeMenu trackerColorMenu;
    /// <summary>
    /// Read-only lines whose titles RefreshTrackerInfoText rewrites after each mode or color click.
    /// </summary>
    private NativeItem trackerModeCurrentItem;
    private NativeItem trackerColorCurrentItem;
    private NativeMenu passengerMenu;
    private IntSetting passengerChancePct;

    private NativeMenu blockMenu;
    private NativeCheckboxItem trackerEnabledItem;
    private Keys _menuHotkey = Keys.F6;
    /// <summary>
    /// Models INI that ExportValidModelsToIni overwrites as a whole.
    /// </summary>
    private const string IniPath = @"scripts\AddonToRoad.ini";
    /// <summary>
    /// Hotkey INI kept apart from the models INI; LoadMenuHotkey creates it with F6 when it is
    /// absent.
    /// </summary>
    private const string HotkeyIniPath = @"scripts\AddonToRoad\Hotkey.ini";

    /// <summary>
    /// Titles are rewritten every frame by RefreshLiveStats.
    /// </summary>
    private NativeItem modelsCountItem;
    private NativeItem spawnedCountItem;
    /// <summary>
    /// Filled by ValidateModelsFromCore, which clears both lists first; the "Models loaded" title
    /// counts only validModels.
    /// </summary>
    private List<string> validModels = new List<string>();
    private List<string> invalidModels = new List<string>();

    /// <summary>
    /// Percent settings (spawn, neon, passenger) use 0..100 in steps of 5 and are stored in the
    /// core as fractions, so 25 becomes 0.25.
    /// </summary>
    private IntSetting spawnChancePct;
    private IntSetting neonChancePct;
    private IntSetting spawnIntervalMs;
    private IntSetting maxSpawned;
    private IntSetting spawnRadiusMin;
    private IntSetting spawnRadiusMax;
    private IntSetting despawnDistance;
    private IntSetting speed;

    // ===== Driving Style presets =====
    private NativeCheckboxItem cbNormal;
    private NativeCheckboxItem cbCalm;
    private NativeCheckboxItem cbFast;
    private NativeCheckboxItem cbIgnore;
    private NativeCheckboxItem cbCrazy;
    private NativeCheckboxItem cbRandom;
    private NativeListItem<int> neonChanceItem;

    // remember toggles while disabling CUSTOM
    private bool _savedPerf, _savedVisual, _savedPaint, _savedNeon;

    private NativeMenu customMenu;
    private NativeMenu plateMenu;
    private NativeCheckboxItem plateEnableItem;
    private NativeItem plateEditItem;
    private NativeItem plateReloadValidateItem;
    private NativeItem plateHelpItem;
    private NativeItem plateCurrentItem;
    private NativeListItem<int> _passengerChanceItem;
    /// <summary>
    /// Items enabled or disabled together by UpdateCustomChildrenLock; null until BuildMenus
    /// reaches the Full Custom section.
    /// </summary>
    private List<NativeItem> _customChildren;

    /// <summary>
    /// DisableControlThisFrame only lasts for the current frame, so the Tick calls this on every
    /// frame while a menu is visible.
    /// </summary>
    private void DisableGameplayControls()
    {
        Game.DisableControlThisFrame(GTA.Control.Enter);       // enter vehicle
        Game.DisableControlThisFrame(GTA.Control.VehicleExit); // exit vehicle
    }
    /// <summary>
    /// Neon chance saved when Full Custom is turned off; 0.35 is also the value restored when the
    /// saved chance is 0 or less.
    /// </summary>
    private float _savedNeonChance = 0.35f;
    // ===== Core settings model =====
    private AddonToRoad.Settings s = new AddonToRoad.Settings();
    /// <summary>
    /// Re-entry guard for code that sets Checked on checkboxes: while it is true, the preset
    /// handlers don't force a box back on and the visual-mods handlers return at once.
    /// </summary>
    private bool _presetUiLock = false;
    /// <summary>
    /// String copy of the numeric driving style, set from DrivingStyleRaw and parsed back by
    /// AddDrivingPreset.
    /// </summary>
    private string drivingStyleValue = "786603";
    /// <summary>
    /// The welcome ticker is posted only on the first hotkey open in the script's lifetime.
    /// </summary>
    private bool _introShown = false;
    /// <summary>
    /// Makes the core-binding branch in the Tick run only once.
    /// </summary>
    private bool _coreBound = false;

    // Maps menu items to handlers
    private readonly Dictionary<NativeListItem<int>, Action<Keys>> arrowHandlers =
        new Dictionary<NativeListItem<int>, Action<Keys>>();

    /// <summary>
    /// Order matters: BuildSettingsFromCore creates the IntSetting objects that BuildMenus reads,
    /// so it must run first. If the core is not loaded yet, `s` keeps a default-constructed
    /// Settings until the Tick binds.
    /// </summary>
    public AddonToRoadMenu()
    {
        // The menu only reads/writes settings and calls the core API through direct UI actions.
        Interval = 0;

        // Hotkey is stored in a separate INI
        LoadMenuHotkey();

        // Read current settings from core (optional but keeps menu in sync)
        BuildSettingsFromCore();

        BuildMenus();

        // Submenus created inside BuildMenus are added to the pool there; these are the ones it
        // does not add itself.
        pool.Add(mainMenu);
        pool.Add(drivingStyleMenu);
        pool.Add(modelsMenu);
        pool.Add(modelListMenu);
        pool.Add(validModelsMenu);
        pool.Add(invalidModelsMenu);
        pool.Add(trackerMenu);

        // Interval 0 makes this run every frame, so each step below costs per-frame time.
        Tick += (s, e) =>
        {
            // Bind to core instance when it becomes ready (script start order)
            if (!_coreBound && AddonToRoad.Instance != null)
            {
                // The flag is set before rebuilding so a later frame never repeats the binding,
                // even if the core stays non-null.
                _coreBound = true;
                BuildSettingsFromCore();
                // The settings were replaced: build the menus again on them.
                BuildMenus();
                // BuildMenus creates new NativeMenu objects, so they must be registered again; the
                // instances registered by the constructor are different objects.
                foreach (var menu in new[] { mainMenu, drivingStyleMenu, modelsMenu, modelListMenu, validModelsMenu, invalidModelsMenu, trackerMenu }) pool.Add(menu);
                RebuildModelList();
                // Updates the count titles straight after binding rather than waiting for the next
                // frame.
                RefreshLiveStats(force: true);
            }

            // Process the pool first and only disable controls while the menu is visible.
            pool.Process();
            // Returns early until the core exists; after that it refreshes the "Models loaded" and
            // "Active vehicles" titles each frame.
            RefreshLiveStats();
            if (pool.AreAnyVisible)
                DisableGameplayControls();
        };

        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Replaces `s` with the core's copy when the core exists, then recreates every IntSetting from
    /// it. Fractions become percents: NeonOnChance 0.35 rounds to 35, which is on the 0,5,..,100
    /// grid. A value off the grid falls back to the first option, so SpawnChance 0.33 gives 33,
    /// which is missing from the grid, and the item starts at 0%.
    /// </summary>
    private void BuildSettingsFromCore()
    {
        var core = AddonToRoad.Instance;
        if (core != null)
            s = core.GetSettingsCopy();

        spawnChancePct = IntSetting.Create("SpawnChance", 0, 100, 5, ((int)Math.Round(s.SpawnChance * 100f)), "Spawn chance (%)");
        neonChancePct = IntSetting.Create("NeonOnChance", 0, 100, 5, ((int)Math.Round(s.NeonOnChance * 100f)), "Neon ON chance (%)");
        spawnIntervalMs = IntSetting.Create("SpawnIntervalMs", 100, 10000, 50, s.SpawnIntervalMs, "Spawn interval (ms)");
        maxSpawned = IntSetting.Create("MaxSpawned", 0, 50, 1, s.MaxSpawned, "Max vehicles alive");
        // The float radii are truncated by the cast, so 305.9 becomes 305; Create then finds 305
        // missing from the step-10 grid and selects 0.
        spawnRadiusMin = IntSetting.Create("SpawnRadiusMin", 0, 1000, 10, (int)s.SpawnRadiusMin, "Minimum spawn distance\n(cannot exceed Max)");
        spawnRadiusMax = IntSetting.Create("SpawnRadiusMax", 0, 2000, 10, (int)s.SpawnRadiusMax, "Maximum spawn distance\n(cannot be lower than Min)");
        despawnDistance = IntSetting.Create("DespawnDistance", 0, 3000, 10, (int)s.DespawnDistance, "Despawn distance");
        // Speeds are rounded rather than truncated, so 24.6 becomes 25 on the step-1 grid.
        speed = IntSetting.Create("Speed", 0, 200, 1, (int)Math.Round(s.Speed), "NPC driving speed");
        minSpeed = IntSetting.Create("MinSpeed", 0, 200, 1, (int)Math.Round(s.MinSpeed), "Minimum random speed");
        maxSpeed = IntSetting.Create("MaxSpeed", 0, 200, 1, (int)Math.Round(s.MaxSpeed), "Maximum random speed");
        passengerChancePct = IntSetting.Create("PassengerChance", 0, 100, 5, ((int)Math.Round(s.PassengerChance * 100f)), "Chance per seat to spawn a passenger");

        // Sync style raw string
        drivingStyleValue = s.DrivingStyleRaw.ToString();
    }

    /// <summary>
    /// Resets to F6, then either writes a fresh INI holding F6 or reads Menu/Hotkey from the
    /// existing one. The read is case-insensitive, so "f7" gives Keys.F7; any name that fails to
    /// parse, and any IO or parse exception, leaves F6.
    /// </summary>
    private void LoadMenuHotkey()
    {
        _menuHotkey = Keys.F6;

        try
        {
            // Create hotkey INI automatically when missing.
            string folder = System.IO.Path.GetDirectoryName(HotkeyIniPath);
            // GetDirectoryName of the relative path gives the folder, which is created under the
            // game's working directory when it is absent.
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            if (!System.IO.File.Exists(HotkeyIniPath))
            {
                System.IO.File.WriteAllLines(HotkeyIniPath, new string[]
                {
                    "[Menu]",
                    "Hotkey=F6",
                    "",
                    "; Hotkey options: F1..F12, Insert, Delete, Home, End, PageUp, PageDown,",
                    "; NumPad0..NumPad9, Oem3, etc. (must match C# Keys enum name)."
                });
                // The file just written holds the default, so there is nothing to read back.
                return;
            }

            var ss = ScriptSettings.Load(HotkeyIniPath);
            string val = ss.GetValue<string>("Menu", "Hotkey", "F6");

            Keys parsed;
            if (Enum.TryParse<Keys>(val, true, out parsed))
                _menuHotkey = parsed;
            else
                _menuHotkey = Keys.F6;
        }
        catch
        {
            // ignore, keep default
            _menuHotkey = Keys.F6;
        }
    }

    /// <summary>
    /// Builds a complete new menu tree and assigns it to the fields, replacing earlier items. Item
    /// order in each menu follows the order of the Add calls. Several steps below call ApplyToCore,
    /// so building the menus also pushes the current settings to the core when it exists.
    /// </summary>
    private void BuildMenus()
    {
        // License tier-based header (read from core)
        string licenseHeader = "LemonUI";
        var core = AddonToRoad.Instance;
        // Chooses the banner subtitle by tier; a Free tier matches no branch and keeps the
        // "LemonUI" default.
        if (core == null)
            licenseHeader = "LemonUI";
        else if (core.CurrentTier == AddonToRoad.LicenseTier.Supporter)
            licenseHeader = "LemonUI";
        else if (core.CurrentTier == AddonToRoad.LicenseTier.Plus)
            licenseHeader = "Plus Edition";
        else if (core.CurrentTier == AddonToRoad.LicenseTier.Pro)
            licenseHeader = "Pro Edition - " + core.LicenseUser;
        else if (core.CurrentTier == AddonToRoad.LicenseTier.Max)
            licenseHeader = "Welcome Back - " + core.LicenseUser;

        string title = (core != null && core.CurrentTier == AddonToRoad.LicenseTier.Max)
            ? "AddonToRoad MAX"
            : "AddonToRoad";

        mainMenu = new NativeMenu(title, licenseHeader);

        var enabledItem = new NativeCheckboxItem(
            "Enabled",
            "Enable / disable the script",
            s.Enabled
        );
        // The checkbox state is read back from the item rather than from the event arguments.
        enabledItem.CheckboxChanged += (sender, args) =>
        {
            s.Enabled = enabledItem.Checked;
            ApplyToCore();
        };
        mainMenu.Add(enabledItem);

        // The callback gets the grid value, for example 25, which is stored as 0.25.
        AddIntSetting(mainMenu, spawnChancePct, v =>
        {
            s.SpawnChance = v / 100f;
            ApplyToCore();
        });

        AddIntSetting(mainMenu, spawnIntervalMs, v =>
        {
            s.SpawnIntervalMs = v;
            ApplyToCore();
        });

        AddIntSetting(mainMenu, maxSpawned, v =>
        {
            s.MaxSpawned = v;
            ApplyToCore();
        });

        // Keeps Max at least one step above Min; the step comes from the Min grid, which is 10.
        // Example: Max 300 and Min moved to 300 gives need 310, so Max becomes 310 and its list
        // item moves to match. Min is not checked against DespawnDistance here.
        spawnRadiusMinItem = AddIntSetting(mainMenu, spawnRadiusMin, v =>
        {
            s.SpawnRadiusMin = v;
            // Ensure MIN + step is <= MAX
            int step = GetStep(spawnRadiusMin);
            int need = (int)s.SpawnRadiusMin + step;
            if (s.SpawnRadiusMax < need)
            {
                s.SpawnRadiusMax = need;
                spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);
                if (spawnRadiusMaxItem != null)
                {
                    spawnRadiusMaxItem.SelectedItem = spawnRadiusMax.Value;
                }
            }
            ApplyToCore();
        });

        // Clamps first to DespawnDistance, then keeps Min at least one step below. Example:
        // Despawn 500, Min 500 and the user picks 600: v becomes 500, allowedMin is 490 so Min
        // drops to 490. Max is then written back so the item shows 500 rather than 600.
        spawnRadiusMaxItem = AddIntSetting(mainMenu, spawnRadiusMax, v =>
        {
            // Clamp MAX so it can never exceed DespawnDistance
            if (v > (int)s.DespawnDistance)
                v = (int)s.DespawnDistance;

            s.SpawnRadiusMax = v;
            // Ensure MAX - step is >= MIN
            int step = GetStep(spawnRadiusMin);
            // Math.Max keeps the lower bound at 0 when Max is under one step, for example Max 0
            // gives allowedMin 0.
            int allowedMin = Math.Max(0, (int)s.SpawnRadiusMax - step);
            if (s.SpawnRadiusMin > allowedMin)
            {
                s.SpawnRadiusMin = allowedMin;
                spawnRadiusMin.SetValue((int)s.SpawnRadiusMin);
                if (spawnRadiusMinItem != null)
                {
                    spawnRadiusMinItem.SelectedItem = spawnRadiusMin.Value;
                }
            }
            spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);
            if (spawnRadiusMaxItem != null)
            {
                spawnRadiusMaxItem.SelectedItem = spawnRadiusMax.Value;
            }
            ApplyToCore();
        });

        // Force-sync UI selection from core to avoid any stale UI index after restart
        despawnDistance.SetValue((int)s.DespawnDistance);
        if (despawnDistanceItem != null) despawnDistanceItem.SelectedItem = despawnDistance.Value;

        spawnRadiusMin.SetValue((int)s.SpawnRadiusMin);
        if (spawnRadiusMinItem != null) spawnRadiusMinItem.SelectedItem = spawnRadiusMin.Value;

        spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);
        if (spawnRadiusMaxItem != null) spawnRadiusMaxItem.SelectedItem = spawnRadiusMax.Value;

        // Force-sync UI index from core
        spawnRadiusMin.SetValue((int)s.SpawnRadiusMin);
        spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);

        // A lower despawn distance pulls Max down, then Min keeps one step below Max. Example: Min
        // 350, Max 400 and Despawn set to 200: Max becomes 200, need2 is 360, which is above 200,
        // so Min becomes 190.
        despawnDistanceItem = AddIntSetting(mainMenu, despawnDistance, v =>
        {
            s.DespawnDistance = v;
            // Ensure lower bounds: if MAX > DespawnDistance, clamp MAX
            int step2 = GetStep(spawnRadiusMin);
            if (s.SpawnRadiusMax > s.DespawnDistance)
            {
                s.SpawnRadiusMax = s.DespawnDistance;
                spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);
                if (spawnRadiusMaxItem != null)
                {
                    spawnRadiusMaxItem.SelectedItem = spawnRadiusMax.Value;
                }
            }
            // Also ensure MIN <= MAX - step2
            int need2 = (int)s.SpawnRadiusMin + step2;
            if (s.SpawnRadiusMax < need2)
            {
                s.SpawnRadiusMin = Math.Max(0, (int)s.SpawnRadiusMax - step2);
                spawnRadiusMin.SetValue((int)s.SpawnRadiusMin);
                if (spawnRadiusMinItem != null)
                {
                    spawnRadiusMinItem.SelectedItem = spawnRadiusMin.Value;
                }
            }
            ApplyToCore();
        });

        // Speed submenu
        speedMenu = new NativeMenu("Speed", "Vehicle speed settings");
        mainMenu.Add(new NativeSubmenuItem(speedMenu, mainMenu, "Open"));
        // Registered here because the constructor's pool list does not include the speed menus.
        pool.Add(speedMenu);

        // Stored as float in the core; the warning ticker is posted after the apply, on every
        // change that lands above 50.
        speedVehicleItem = AddIntSetting(speedMenu, speed, v =>
        {
            s.Speed = v;
            ApplyToCore();
            if (v > 50)
                GTA.UI.Notification.PostTicker("~y~Warning~s~: too high a speed will cause chaos", false, true);
        });

        speedRandomMenu = new NativeMenu("Speed Random", "Random speed range");
        speedMenu.Add(new NativeSubmenuItem(speedRandomMenu, speedMenu, "Open"));
        pool.Add(speedRandomMenu);

        randomSpeedItem = new NativeCheckboxItem(
            "Enable Random",
            "Randomize speed per spawned vehicle",
            s.RandomSpeedEnabled
        );

        // The lock update comes before the apply, so the fixed-speed item is greyed out as soon as
        // random speed is turned on.
        randomSpeedItem.CheckboxChanged += (sender, args) =>
        {
            s.RandomSpeedEnabled = randomSpeedItem.Checked;
            UpdateSpeedRandomLock();
            ApplyToCore();
        };

        speedRandomMenu.Add(randomSpeedItem);

        // Unlike the radius rules, no gap is required: Min 60 with Max 40 sets Max to 60, equal to
        // Min.
        minSpeedItem = AddIntSetting(speedRandomMenu, minSpeed, v =>
        {
            s.MinSpeed = v;

            // keep consistency: Min <= Max
            if (s.MaxSpeed < s.MinSpeed)
            {
                s.MaxSpeed = s.MinSpeed;
                maxSpeed.SetValue((int)s.MaxSpeed);
                if (maxSpeedItem != null)
                    maxSpeedItem.SelectedItem = maxSpeed.Value;
            }

            ApplyToCore();
        });

        // Mirror of the Min rule: Max 30 with Min 50 pulls Min down to 30.
        maxSpeedItem = AddIntSetting(speedRandomMenu, maxSpeed, v =>
        {
            s.MaxSpeed = v;

            // keep consistency: Max >= Min
            if (s.MaxSpeed < s.MinSpeed)
            {
                s.MinSpeed = s.MaxSpeed;
                minSpeed.SetValue((int)s.MinSpeed);
                if (minSpeedItem != null)
                    minSpeedItem.SelectedItem = minSpeed.Value;
            }

            ApplyToCore();

            if (v > 50)
                GTA.UI.Notification.PostTicker("~y~Warning~s~: too high a speed will cause chaos", false, true);
        });

        // Runs after both items exist so the initial lock matches RandomSpeedEnabled.
        UpdateSpeedRandomLock();

        // DrivingStyle menu
        drivingStyleMenu = new NativeMenu("DrivingStyle", "Presets");
        // drivingStyleMenu goes into the pool from the constructor and Tick lists, not here.
        mainMenu.Add(new NativeSubmenuItem(drivingStyleMenu, mainMenu, "Open"));

        // Six checkboxes used as a radio group: SelectPreset clears all of them and checks one.
        cbNormal = new NativeCheckboxItem("NORMAL TRAFFIC (default)", "Select this preset", false);
        cbCalm = new NativeCheckboxItem("CALM CITY TRAFFIC", "Select this preset", false);
        cbFast = new NativeCheckboxItem("FAST / HIGHWAY", "Select this preset", false);
        cbIgnore = new NativeCheckboxItem("IGNORE TRAFFIC RULES", "Select this preset", false);
        cbCrazy = new NativeCheckboxItem("VERY AGGRESSIVE / CRAZY", "Select this preset", false);
        cbRandom = new NativeCheckboxItem("RANDOM", "Each spawned vehicle gets a random preset", false);

        // Checking a box selects its preset. Unchecking by the user outside the lock re-checks it,
        // so one box always stays selected. Inside SelectPreset the lock is set, so boxes can be
        // cleared without being forced back on.
        cbNormal.CheckboxChanged += (a, b) =>
        {
            if (cbNormal.Checked) SelectPreset("NORMAL");
            else if (!_presetUiLock) cbNormal.Checked = true;
        };
        cbCalm.CheckboxChanged += (a, b) =>
        {
            if (cbCalm.Checked) SelectPreset("CALM");
            else if (!_presetUiLock) cbCalm.Checked = true;
        };
        cbFast.CheckboxChanged += (a, b) =>
        {
            if (cbFast.Checked) SelectPreset("FAST");
            else if (!_presetUiLock) cbFast.Checked = true;
        };
        cbIgnore.CheckboxChanged += (a, b) =>
        {
            if (cbIgnore.Checked) SelectPreset("IGNORE");
            else if (!_presetUiLock) cbIgnore.Checked = true;
        };
        cbCrazy.CheckboxChanged += (a, b) =>
        {
            if (cbCrazy.Checked) SelectPreset("CRAZY");
            else if (!_presetUiLock) cbCrazy.Checked = true;
        };
        cbRandom.CheckboxChanged += (a, b) =>
        {
            if (cbRandom.Checked) SelectPreset("RANDOM");
            else if (!_presetUiLock) cbRandom.Checked = true;
        };

        drivingStyleMenu.Add(cbNormal);
        drivingStyleMenu.Add(cbCalm);
        drivingStyleMenu.Add(cbFast);
        drivingStyleMenu.Add(cbIgnore);
        drivingStyleMenu.Add(cbCrazy);
        // Once the boxes exist, the chain below picks the box that matches the stored value.
        // Because it goes through SelectPreset, any DrivingStyleRaw other than the five known
        // values is replaced by the NORMAL value and applied.
        drivingStyleMenu.Add(cbRandom);

        // initial preset selection from settings
        if (s.RandomDrivingPreset) SelectPreset("RANDOM");
        else if (s.DrivingStyleRaw == 524419) SelectPreset("CALM");
        else if (s.DrivingStyleRaw == 786468) SelectPreset("FAST");
        else if (s.DrivingStyleRaw == 262144) SelectPreset("IGNORE");
        else if (s.DrivingStyleRaw == 1074528293) SelectPreset("CRAZY");
        else SelectPreset("NORMAL");

        customMenu = new NativeMenu("Full Custom", "Customization options");
        mainMenu.Add(new NativeSubmenuItem(customMenu, mainMenu, "Open"));
        // Registered here because the constructor's pool list does not include the custom menu.
        pool.Add(customMenu);

        // Declared as null before the master handler so its closure can reach them; they are
        // assigned further down, and the handler's null checks cover any call made earlier.
        NativeCheckboxItem perfItem = null;
        NativeCheckboxItem visualItem = null;
        NativeCheckboxItem paintItem = null;
        NativeCheckboxItem neonItem = null;

        var fullCustomItem = new NativeCheckboxItem("Enable Full Custom", "Master switch for all customization", s.FullCustom);
        // Turning off saves the four child toggles and the neon chance, then clears the toggles in
        // both settings and UI. Turning on restores the saved values, so a round trip off and on
        // brings back the earlier state. VisualModsMax is neither saved nor cleared here.
        fullCustomItem.CheckboxChanged += (x, y) =>
        {
            bool turningOff = !fullCustomItem.Checked;

            if (turningOff)
            {
                _savedPerf = s.PerformanceMods;
                _savedVisual = s.VisualMods;
                _savedPaint = s.RandomPaint;
                _savedNeon = s.RandomNeon;
                _savedNeonChance = s.NeonOnChance;

                s.FullCustom = false;
                s.PerformanceMods = false;
                s.VisualMods = false;
                s.RandomPaint = false;
                s.RandomNeon = false;

                if (perfItem != null) perfItem.Checked = false;
                if (visualItem != null) visualItem.Checked = false;
                if (paintItem != null) paintItem.Checked = false;
                if (neonItem != null) neonItem.Checked = false;
            }
            else
            {
                s.FullCustom = true;

                s.PerformanceMods = _savedPerf;
                s.VisualMods = _savedVisual;
                s.RandomPaint = _savedPaint;
                s.RandomNeon = _savedNeon;
                // A neon chance of 0 saved on the way off comes back as 0.35 and is shown as 35%.
                if (_savedNeonChance <= 0f) _savedNeonChance = 0.35f;
                s.NeonOnChance = _savedNeonChance;

                if (perfItem != null) perfItem.Checked = s.PerformanceMods;
                if (visualItem != null) visualItem.Checked = s.VisualMods;
                if (paintItem != null) paintItem.Checked = s.RandomPaint;
                if (neonItem != null) neonItem.Checked = s.RandomNeon;
                int pct = (int)System.Math.Round(s.NeonOnChance * 100f);
                neonChancePct.SetValue(pct);
                if (neonChanceItem != null) neonChanceItem.SelectedItem = neonChancePct.Value;
            }

            // Children are re-enabled first, then the neon chance item is adjusted again, since it
            // also depends on RandomNeon.
            UpdateCustomChildrenLock();
            UpdateNeonChanceUI();
            ApplyToCore();
        };
        customMenu.Add(fullCustomItem);

        perfItem = new NativeCheckboxItem("Performance Mods", "Max performance upgrades", s.PerformanceMods);
        perfItem.CheckboxChanged += (x, y) => { s.PerformanceMods = perfItem.Checked; ApplyToCore(); };
        customMenu.Add(perfItem);

        // --- Visual / Visual MAX mutual exclusion ---
        visualItem = new NativeCheckboxItem("Visual Mods", "Random body/visual mods", s.VisualMods);
        NativeCheckboxItem visualMaxItem = null;
        // Checking one visual box clears the other in settings and UI; the lock makes the other
        // box's handler return at once when its Checked changes.
        visualItem.CheckboxChanged += (x, y) =>
        {
            if (_presetUiLock) return;
            _presetUiLock = true;
            s.VisualMods = visualItem.Checked;
            if (visualItem.Checked)
            {
                s.VisualModsMax = false;
                if (visualMaxItem != null) visualMaxItem.Checked = false;
            }
            _presetUiLock = false;
            ApplyToCore();
        };
        customMenu.Add(visualItem);

        visualMaxItem = new NativeCheckboxItem("Visual Mods MAX", "Force all visual mods to maximum", s.VisualModsMax);
        visualMaxItem.CheckboxChanged += (x, y) =>
        {
            if (_presetUiLock) return;
            _presetUiLock = true;
            s.VisualModsMax = visualMaxItem.Checked;
            if (visualMaxItem.Checked)
            {
                s.VisualMods = false;
                if (visualItem != null) visualItem.Checked = false;
            }
            _presetUiLock = false;
            ApplyToCore();
        };
        customMenu.Add(visualMaxItem);

        paintItem = new NativeCheckboxItem("Random Paint", "Random unified paint", s.RandomPaint);
        paintItem.CheckboxChanged += (x, y) => { s.RandomPaint = paintItem.Checked; ApplyToCore(); };
        customMenu.Add(paintItem);

        neonItem = new NativeCheckboxItem("Random Neon", "Random neon ON/OFF", s.RandomNeon);
        // The neon chance item is re-locked before applying, so it greys out as soon as Random
        // Neon is turned off.
        neonItem.CheckboxChanged += (x, y) => { s.RandomNeon = neonItem.Checked; UpdateNeonChanceUI(); ApplyToCore(); };
        customMenu.Add(neonItem);

        // Use helper so neonChanceItem gets assigned
        neonChanceItem = AddIntSetting(customMenu, neonChancePct, v => { s.NeonOnChance = v / 100f; ApplyToCore(); });
        // neonChanceItem is included so the master switch toggles it too; UpdateCustomChildrenLock
        // then narrows it to FullCustom && RandomNeon.
        _customChildren = new List<NativeItem>()
        {
            perfItem,
            visualItem,
            visualMaxItem,
            paintItem,
            neonItem,
            neonChanceItem
        };
        UpdateCustomChildrenLock();
        UpdateNeonChanceUI();

        // ----- Tracker -----
        trackerMenu = new NativeMenu("Tracker", "Blips & notifications");
        // trackerMenu goes into the pool from the constructor list.
        mainMenu.Add(new NativeSubmenuItem(trackerMenu, mainMenu, "Open"));

        trackerEnabledItem = new NativeCheckboxItem("Enable Tracker", "Show blips for spawned vehicles\nif you want it to be natural, turn this off", s.TrackerEnabled);
        trackerEnabledItem.CheckboxChanged += (a, b) =>
        {
            s.TrackerEnabled = trackerEnabledItem.Checked;
            ApplyToCore();
        };
        trackerMenu.Add(trackerEnabledItem);

        trackerModeMenu = new NativeMenu("Tracker Mode", "Choose mode");
        trackerColorMenu = new NativeMenu("Blip Color", "Choose color");
        // The mode and color submenus are reached through the entries added to trackerMenu below.
        pool.Add(trackerModeMenu);
        pool.Add(trackerColorMenu);

        // Highlighted submenu entries
        trackerMenu.Add(new NativeSubmenuItem(trackerModeMenu, trackerMenu, "Open"));
        trackerMenu.Add(new NativeSubmenuItem(trackerColorMenu, trackerMenu, "Open"));

        // Current (non-clickable) values
        trackerModeCurrentItem = new NativeItem("Current Mode: -");
        trackerColorCurrentItem = new NativeItem("Current Color: -");
        trackerMenu.Add(trackerModeCurrentItem);
        trackerMenu.Add(trackerColorCurrentItem);

        // Selection entries
        AddTrackerModeOption("OFF", 0);
        AddTrackerModeOption("Minimap", 1);
        AddTrackerModeOption("Map + Minimap", 2);

        // Colors are stored as the int of the BlipColor value.
        AddTrackerColorOption("Blue", BlipColor.Blue);
        AddTrackerColorOption("Yellow", BlipColor.Yellow);
        AddTrackerColorOption("Green", BlipColor.Green);
        AddTrackerColorOption("Red", BlipColor.Red);
        AddTrackerColorOption("White", BlipColor.White);
        AddTrackerColorOption("Purple", BlipColor.Purple);
        AddTrackerColorOption("Orange", BlipColor.Orange);
        AddTrackerColorOption("Pink", BlipColor.Pink);

        RefreshTrackerInfoText();

        // ===== Plate (Custom Plate) =====
        plateMenu = new NativeMenu("Plate", "Custom plate patterns");
        mainMenu.Add(new NativeSubmenuItem(plateMenu, mainMenu, "Open"));
        // Registered here because the constructor's pool list does not include the plate menu.
        pool.Add(plateMenu);

        var plateCore = AddonToRoad.Instance;
        // Without a core the tier is treated as Free, so the Free help text and locks apply.
        var plateTier = (plateCore != null)
            ? (int)plateCore.CurrentTier
            : (int)AddonToRoad.LicenseTier.Free;

        // Any tier that is not Free, Supporter, Plus or Pro gets the unlimited-plates text.
        string plateTierDesc =
            (plateTier == (int)AddonToRoad.LicenseTier.Free) ? "Custom Plate feature is available in the Patreon edition." :
            (plateTier == (int)AddonToRoad.LicenseTier.Supporter) ? "Write the plate name using UPPERCASE letters (REQUIRED).\nMaximum 1 plate.\nChanges will not apply immediately. The new plate will be used on the next vehicle spawn.\nYou can also teleport to another location to refresh the spawn.\nUse lowercase 'x' for random numbers." :
            (plateTier == (int)AddonToRoad.LicenseTier.Plus) ? "Write the plate name using UPPERCASE letters (REQUIRED).\nMaximum 3 plates.\nSeparate each plate with a comma.\nChanges will not apply immediately. The new plate will be used on the next vehicle spawn.\nYou can also teleport to another location to refresh the spawn.\nUse lowercase 'x' for random numbers." :
            (plateTier == (int)AddonToRoad.LicenseTier.Pro) ? "Write the plate name using UPPERCASE letters (REQUIRED).\nMaximum 10 plates.\nSeparate each plate with a comma.\nChanges will not apply immediately. The new plate will be used on the next vehicle spawn.\nYou can also teleport to another location to refresh the spawn.\nUse lowercase 'x' for random numbers." :
            "Write the plate name using UPPERCASE letters (REQUIRED).\nUnlimited plates.\nSeparate each plate with a comma.\nChanges will not apply immediately. The new plate will be used on the next vehicle spawn.\nYou can also teleport to another location to refresh the spawn.\nUse lowercase 'x' for random numbers.";

        // Disabled so the info line is read-only.
        plateHelpItem = new NativeItem("Info", plateTierDesc);
        plateHelpItem.Enabled = false;
        plateMenu.Add(plateHelpItem);

        plateCurrentItem = new NativeItem(
            "Current",
            string.IsNullOrWhiteSpace(s.PlatePatternsCsv) ? "(empty)" : s.PlatePatternsCsv
        );
        plateCurrentItem.Enabled = false;
        plateMenu.Add(plateCurrentItem);

        plateEnableItem = new NativeCheckboxItem("Enable Plate", "Enable / disable custom plate", s.PlateCustomEnabled);
        // The tier is re-read at click time, not at build time. A Free tier unchecks the box again
        // and posts a ticker without changing settings.
        plateEnableItem.CheckboxChanged += (a, b) =>
        {
            var currentCore = AddonToRoad.Instance;
            var tier = (currentCore != null) ? currentCore.CurrentTier : AddonToRoad.LicenseTier.Free;

            if (tier == AddonToRoad.LicenseTier.Free && plateEnableItem.Checked)
            {
                plateEnableItem.Checked = false;
                GTA.UI.Notification.PostTicker("Custom Plate is Patreon-only.", false, true);
                return;
            }

            s.PlateCustomEnabled = plateEnableItem.Checked;
            ApplyToCore();
        };
        plateMenu.Add(plateEnableItem);

        plateEditItem = new NativeItem("Edit Plate Patterns", "Write patterns (ex: ROADxx,HELLO)");
        // Opens the on-screen text input, prefilled with the current patterns joined by commas and
        // capped at 200 characters; empty or whitespace input changes nothing. The input is
        // normalized for the tier, and if nothing is left, plates are disabled so an empty list is
        // never left enabled.
        plateEditItem.Activated += (a, b) =>
        {
            var currentCore = AddonToRoad.Instance;
            var tier = (currentCore != null) ? currentCore.CurrentTier : AddonToRoad.LicenseTier.Free;

            if (tier == AddonToRoad.LicenseTier.Free)
            {
                GTA.UI.Notification.PostTicker("Custom Plate is part of Patreon edition.", false, true);
                return;
            }

            string initial = string.Join(",", s.PlatePatterns); // raw preview
            string input = Game.GetUserInput(WindowTitle.CELL_EMAIL_BOD, initial, 200);
            if (string.IsNullOrWhiteSpace(input))
                return; // user cancelled or entered nothing

            string cleaned = NormalizeAndClampPlateCsv_MENU(input, tier);
            s.PlatePatternsCsv = cleaned;

            plateCurrentItem.Description = string.IsNullOrWhiteSpace(cleaned) ? "(empty)" : cleaned;

            if (string.IsNullOrWhiteSpace(cleaned))
                s.PlateCustomEnabled = false;

            plateEnableItem.Checked = s.PlateCustomEnabled;

            ApplyToCore();
        };
        plateMenu.Add(plateEditItem);

        plateReloadValidateItem = new NativeItem("Reload INI / Validate Plate", "Reload & sanitize Plate patterns from Setting.ini");
        // Saves the current runtime settings before reloading so edits made in the menu are not
        // lost, then reloads from the core and re-reads its settings into `s`.
        plateReloadValidateItem.Activated += (a, b) =>
        {
            var currentCore = AddonToRoad.Instance;
            if (currentCore == null) return;

            currentCore.SaveRuntimeSettingsToIni(); // safety
            currentCore.PublicReloadRuntimeSettings();

            // re-pull UI state from core
            BuildSettingsFromCore();

            plateEnableItem.Checked = s.PlateCustomEnabled;
            plateCurrentItem.Description = string.IsNullOrWhiteSpace(s.PlatePatternsCsv) ? "(empty)" : s.PlatePatternsCsv;

            GTA.UI.Notification.PostTicker("Plate validated & reloaded.", false, true);
        };
        plateMenu.Add(plateReloadValidateItem);

        // apply tier lock once at menu build
        ApplyPlateMenuLocks();
        // ========== PASSENGER MENU ==========
        passengerMenu = new NativeMenu("Passenger", "Passenger spawn settings");
        mainMenu.Add(new NativeSubmenuItem(passengerMenu, mainMenu, "Open"));
        pool.Add(passengerMenu);

        // The chance item beneath it is greyed out while passengers are off.
        var passengerEnabledItem = new NativeCheckboxItem("Enable Passenger", "Allow passengers to spawn in addon vehicles", s.PassengerEnabled);
        passengerEnabledItem.CheckboxChanged += (a, b) =>
        {
            s.PassengerEnabled = passengerEnabledItem.Checked;
            UpdatePassengerChanceLock();
            ApplyToCore();
        };
        passengerMenu.Add(passengerEnabledItem);

        // The callback gets the grid value, for example 40, which is stored as 0.4 per seat.
        _passengerChanceItem = AddIntSetting(passengerMenu, passengerChancePct, v =>
        {
            s.PassengerChance = v / 100f;
            ApplyToCore();
        });

        UpdatePassengerChanceLock();
        // ========== BLOCK MENU ==========
        blockMenu = new NativeMenu("Block", "Block vehicle categories");
        // Registered here because the constructor's pool list does not include the block menu.
        mainMenu.Add(new NativeSubmenuItem(blockMenu, mainMenu, "Open"));
        pool.Add(blockMenu);

        // Each category is an independent bool in settings, applied on every toggle.
        var blockEmergencyItem = new NativeCheckboxItem("Emergency Vehicles", "Police, Ambulance, Firetruck, etc.", s.BlockEmergency);
        blockEmergencyItem.CheckboxChanged += (a, b) => { s.BlockEmergency = blockEmergencyItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockEmergencyItem);

        var blockIndustrialItem = new NativeCheckboxItem("Industrial Vehicles", "Heavy industrial vehicles", s.BlockIndustrial);
        blockIndustrialItem.CheckboxChanged += (a, b) => { s.BlockIndustrial = blockIndustrialItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockIndustrialItem);

        var blockMilitaryItem = new NativeCheckboxItem("Military Vehicles", "Tanks, APCs, military trucks", s.BlockMilitary);
        blockMilitaryItem.CheckboxChanged += (a, b) => { s.BlockMilitary = blockMilitaryItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockMilitaryItem);

        var blockServiceItem = new NativeCheckboxItem("Service Vehicles", "Taxi, bus, garbage, etc.", s.BlockService);
        blockServiceItem.CheckboxChanged += (a, b) => { s.BlockService = blockServiceItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockServiceItem);

        var blockCommercialItem = new NativeCheckboxItem("Commercial Vehicles", "Trucks, haulers, commercial vehicles", s.BlockCommercial);
        blockCommercialItem.CheckboxChanged += (a, b) => { s.BlockCommercial = blockCommercialItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockCommercialItem);

        var blockUtilityItem = new NativeCheckboxItem("Utility Vehicles", "Utility / special purpose vehicles", s.BlockUtility);
        blockUtilityItem.CheckboxChanged += (a, b) => { s.BlockUtility = blockUtilityItem.Checked; ApplyToCore(); };
        blockMenu.Add(blockUtilityItem);

        // Disabled label, shown for information only; it has no handler.
        var alwaysBlockItem = new NativeItem("----- ALWAYS BLOCKED -----", "Trailers, Boats, Planes, Helicopters, Trains");
        alwaysBlockItem.Enabled = false;
        blockMenu.Add(alwaysBlockItem);
        // The models menus are registered in the pool by the constructor and Tick lists.
        modelsMenu = new NativeMenu("Models", "Models pool (INI)");
        mainMenu.Add(new NativeSubmenuItem(modelsMenu, mainMenu, "Open"));
        modelsCountItem = new NativeItem("Models loaded: ?", "Number of vehicle models loaded from AddonToRoad.ini");
        spawnedCountItem = new NativeItem("Active vehicles: ?", "Vehicles currently spawned and managed by this script");
        modelsMenu.Add(modelsCountItem);
        modelsMenu.Add(spawnedCountItem);
        modelListMenu = new NativeMenu("Show Model List", "Loaded vehicle models (read-only)");
        validModelsMenu = new NativeMenu("Valid vehicle models", "Validated by engine");
        invalidModelsMenu = new NativeMenu("Invalid / Not found", "Typos or non-vehicle");
        modelsMenu.Add(new NativeSubmenuItem(modelListMenu, modelsMenu, "Open"));

        var validateNowItem = new NativeItem("Validate Now", "Validate INI entries and rebuild Valid/Invalid lists");
        // Rebuilds both lists from the core's current model names and reports both counts.
        validateNowItem.Activated += (x, y) =>
        {
            RebuildModelList();
            GTA.UI.Notification.PostTicker($"Validation complete~n~Valid: {validModels.Count} | Invalid: {invalidModels.Count}", false, true);
        };
        modelsMenu.Add(validateNowItem);

        // Export runs its own validation first, so the lists it writes are current.
        var exportValidItem = new NativeItem("Export Valid → INI", "Overwrite INI with valid vehicle models only");
        exportValidItem.Activated += (x, y) => { ExportValidModelsToIni(); };
        modelsMenu.Add(exportValidItem);

        var reloadItem = new NativeItem("Reload Models", "Reload vehicle models from AddonToRoad.ini");
        // Asks the core to re-read the INI, then validates again; without a core the click does
        // nothing.
        reloadItem.Activated += (sender, args) =>
        {
            var currentCore = AddonToRoad.Instance;
            if (currentCore == null) return;

            currentCore.ReloadModelsFromIni();
            RebuildModelList();
            RefreshLiveStats(force: true);

            GTA.UI.Notification.PostTicker($"Models reloaded~n~Valid: {validModels.Count} | Invalid: {invalidModels.Count}", false, true);
        };
        modelsMenu.Add(reloadItem);

        // Auto-validate once on first open (no need to press Validate)
        RebuildModelList();

        UpdateNeonChanceUI();

        // Puts the radius grids back on the stored values after the callbacks and syncs above.
        spawnRadiusMin.SetValue((int)s.SpawnRadiusMin);
        spawnRadiusMax.SetValue((int)s.SpawnRadiusMax);
    }

    /// <summary>
    /// Null until BuildMenus creates the passenger chance item; after that the item follows
    /// PassengerEnabled, and its description says why it is disabled.
    /// </summary>
    private void UpdatePassengerChanceLock()
    {
        if (_passengerChanceItem == null) return;
        _passengerChanceItem.Enabled = s.PassengerEnabled;
        _passengerChanceItem.Description = s.PassengerEnabled
            ? "Chance per seat to spawn a passenger"
            : "Disabled (Enable Passenger is OFF)";
    }

    /// <summary>
    /// Enables or disables the three plate actions together by the tier read now; the handlers
    /// check the tier again on each click.
    /// </summary>
    private void ApplyPlateMenuLocks()
    {
        var core = AddonToRoad.Instance;
        var tier = (core != null) ? core.CurrentTier : AddonToRoad.LicenseTier.Free;

        if (tier == AddonToRoad.LicenseTier.Free)
        {
            plateEnableItem.Enabled = false;
            plateEditItem.Enabled = false;
            plateReloadValidateItem.Enabled = false;
        }
        else
        {
            plateEnableItem.Enabled = true;
            plateEditItem.Enabled = true;
            plateReloadValidateItem.Enabled = true;
        }
    }

    // Validation: max chars + max entries by tier + must be UPPERCASE
    // Normalize rule for x: store LOWERCASE 'x' in settings.
    // - "ABCDEF" -> "ABCDEF"
    // - "A1BCDE" -> "A1BCDE"
    // - "A2BCDE" -> "A2BCDE"
    // - "ABXDEF" -> "ABxDEF"
    // - "AXBCDE" -> "AxBCDE"
    // - "XXXXXX" -> "xxxxxx"  (6 X -> 6 x)
    private static string NormalizeAndClampPlateCsv_MENU(string raw, AddonToRoad.LicenseTier tier)
    {
        // Example for Pro with " ab.c x1 , ,hello world123 ": dots are removed, and the empty
        // middle entry is dropped. "abc x1" becomes "ABCX1", then "ABCx1". "hello world123"
        // becomes "HELLOWORLD123" and is cut to 8 characters, "HELLOWOR". The result is
        // "ABCx1,HELLOWOR".
        if (raw == null) raw = "";

        raw = raw.Trim();

        // Free => not allowed
        if (tier == AddonToRoad.LicenseTier.Free)
            return "";

        // remove dots
        raw = raw.Replace(".", "");
        var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(p => p.Trim())
                       .Where(p => p.Length > 0)
                       .ToList();

        // Any tier not listed maps to 0 entries, so Take(0) yields an empty result.
        int maxEntries =
            (tier == AddonToRoad.LicenseTier.Supporter) ? 1 :
            (tier == AddonToRoad.LicenseTier.Plus) ? 3 :
            (tier == AddonToRoad.LicenseTier.Pro) ? 10 :
            (tier == AddonToRoad.LicenseTier.Max) ? int.MaxValue :
            0;

        // Extra entries are dropped from the end; Supporter keeps only the first.
        if (parts.Count > maxEntries)
            parts = parts.Take(maxEntries).ToList();

        // Lower case is accepted and converted to upper case rather than rejected; every X, typed
        // or produced by ToUpperInvariant, ends up as lowercase x.
        for (int i = 0; i < parts.Count; i++)
        {
            string p = parts[i];

            // remove spaces
            p = p.Replace(" ", "");

            // convert everything to UPPERCASE first
            p = p.ToUpperInvariant();

            // convert X to x
            p = p.Replace("X", "x");

            // max 8 chars
            if (p.Length > 8)
                p = p.Substring(0, 8);

            parts[i] = p;
        }

        // Joined without spaces; an empty list gives an empty string.
        return string.Join(",", parts);
    }

    /// <summary>
    /// Greys out the fixed speed while random speed is on. The null check covers calls made before
    /// the item exists.
    /// </summary>
    private void UpdateSpeedRandomLock()
    {
        bool locked = s.RandomSpeedEnabled;

        if (speedVehicleItem != null)
        {
            speedVehicleItem.Enabled = !locked;

            if (locked)
                speedVehicleItem.Description = "Disabled (Random Speed is ON)";
            else
                speedVehicleItem.Description = "NPC driving speed";
        }
    }

    /// <summary>
    /// Clears every box and the random flag, then checks the named one and sets its value. An
    /// unknown name leaves all boxes cleared and DrivingStyleRaw unchanged. A nested call made
    /// while the lock is set returns at once.
    /// </summary>
    private void SelectPreset(string which)
    {
        if (_presetUiLock) return;
        _presetUiLock = true;

        // Uncheck all
        if (cbNormal != null) cbNormal.Checked = false;
        if (cbCalm != null) cbCalm.Checked = false;
        if (cbFast != null) cbFast.Checked = false;
        if (cbIgnore != null) cbIgnore.Checked = false;
        if (cbCrazy != null) cbCrazy.Checked = false;
        if (cbRandom != null) cbRandom.Checked = false;

        // Cleared for every preset so only RANDOM turns it on, and the five fixed presets switch
        // random selection off.
        s.RandomDrivingPreset = false;

        switch (which)
        {
            case "NORMAL":
                if (cbNormal != null) cbNormal.Checked = true;
                s.DrivingStyleRaw = 786603;
                break;

            case "CALM":
                if (cbCalm != null) cbCalm.Checked = true;
                s.DrivingStyleRaw = 524419;
                break;

            case "FAST":
                if (cbFast != null) cbFast.Checked = true;
                s.DrivingStyleRaw = 786468;
                break;

            case "IGNORE":
                if (cbIgnore != null) cbIgnore.Checked = true;
                s.DrivingStyleRaw = 262144;
                break;

            case "CRAZY":
                if (cbCrazy != null) cbCrazy.Checked = true;
                s.DrivingStyleRaw = 1074528293;
                break;

            case "RANDOM":
                if (cbRandom != null) cbRandom.Checked = true;
                // RANDOM keeps the previous DrivingStyleRaw and only sets the flag.
                s.RandomDrivingPreset = true;
                break;
        }

        // The lock is released before the apply so later user clicks are handled normally.
        _presetUiLock = false;
        ApplyToCore();
    }

    /// <summary>
    /// Every child follows the master switch; the neon chance item is then set again because it
    /// also needs RandomNeon.
    /// </summary>
    private void UpdateCustomChildrenLock()
    {
        if (_customChildren == null) return;
        bool enabled = s.FullCustom;

        foreach (var it in _customChildren)
        {
            if (it == null) continue;
            it.Enabled = enabled;
        }

        // Neon chance lock (independent)
        if (neonChanceItem != null)
            neonChanceItem.Enabled = enabled && s.RandomNeon;
    }

    /// <summary>
    /// Step is the gap between the first two options: the radius grid 0,10,20,... gives 10. A null
    /// setting or a grid with fewer than two options gives 1.
    /// </summary>
    private static int GetStep(IntSetting st)
    {
        if (st?.Options == null || st.Options.Length < 2) return 1;
        return Math.Max(1, st.Options[1] - st.Options[0]);
    }

    // ===== Models list + validation =====
    private void ValidateModelsFromCore()
    {
        // Cleared first so the early returns leave empty lists rather than stale ones.
        validModels.Clear();
        invalidModels.Clear();

        var core = AddonToRoad.Instance;
        if (core == null) return;

        var all = core.GetModels();
        if (all == null || all.Count == 0) return;

        foreach (var modelName in all)
        {
            // Blank names count as invalid and appear as empty-titled entries in the invalid list.
            if (string.IsNullOrWhiteSpace(modelName))
            {
                invalidModels.Add(modelName);
                continue;
            }

            try
            {
                // A Model built from a name is checked for presence in the game archives and for
                // being a vehicle; both must hold.
                var model = new Model(modelName);

                if (model.IsInCdImage && model.IsVehicle)
                    validModels.Add(modelName);
                else
                    invalidModels.Add(modelName);

                model.MarkAsNoLongerNeeded();
            }
            catch
            {
                // Any exception while checking a name files it as invalid instead of stopping the
                // loop.
                invalidModels.Add(modelName);
            }
        }
    }

    /// <summary>
    /// Rewrites the models INI with only the valid names, then has the core reload it so the lists
    /// match the file.
    /// </summary>
    private void ExportValidModelsToIni()
    {
        try
        {
            ValidateModelsFromCore();

            // Stops before writing when no name is valid, so the file is never replaced by an
            // empty model list.
            if (validModels.Count == 0)
            {
                GTA.UI.Notification.PostTicker("Export failed~n~No valid models to write.", false, true);
                return;
            }

            // Valid names joined by commas on a single Models= line, for example
            // "Models=car1,car2".
            string modelsLine = "Models=" + string.Join(",", validModels);

            var lines = new List<string>()
            {
                "[Vehicles]",
                modelsLine,
                "",
                "; [AUTO-GENERATED FILE]",
                "; Generated by AddonToRoad (Export Valid)",
                $"; Last Export: {DateTime.Now:dd/MM/yyyy HH.mm.ss}",
                $"; Total Vehicles: {validModels.Count}",
                "",
                "[General]",
                "; Runtime settings are in AddonToRoad/Setting.ini"
            };

            // Overwrites the whole file, so anything else that was in it is replaced by these
            // lines.
            System.IO.File.WriteAllLines(IniPath, lines);

            // Force reload from INI so the list stays consistent with the file
            var core = AddonToRoad.Instance;
            core?.ReloadModelsFromIni();

            RebuildModelList();
            RefreshLiveStats(force: true);

            GTA.UI.Notification.PostTicker($"Exported valid models to INI~n~({validModels.Count} models)", false, true);
        }
        catch
        {
            GTA.UI.Notification.PostTicker("Export failed~n~Could not write AddonToRoad.ini", false, true);
        }
    }

    /// <summary>
    /// Neon chance is editable only when Random Neon and Full Custom are both on; the description
    /// shows why it is locked.
    /// </summary>
    private void UpdateNeonChanceUI()
    {
        if (neonChanceItem == null) return;

        if (!s.RandomNeon)
        {
            neonChanceItem.Enabled = false;
            neonChanceItem.Description = "Disabled (RandomNeon is OFF)";
        }
        else
        {
            neonChanceItem.Enabled = s.FullCustom;
            neonChanceItem.Description = "Neon ON chance (%)";
        }
    }

    private void AddDrivingPreset(string title, string value)
    {
        var item = new NativeItem(title, "Set DrivingStyle = " + value);
        // The lambda parameter `s` hides the settings field, so the settings are reached as
        // this.s.
        item.Activated += (s, e) =>
        {
            // A non-numeric value leaves DrivingStyleRaw unchanged, but the settings are still
            // applied.
            drivingStyleValue = value;
            int parsedStyle;
            // IMPORTANT: core setting must be NUMERIC (AI parameter), not a "preset id".
            if (int.TryParse(drivingStyleValue, out parsedStyle))
                this.s.DrivingStyleRaw = parsedStyle;
            ApplyToCore();
        };

        drivingStyleMenu.Add(item);
    }

    // ===== Core wiring =====
    private void ApplyToCore()
    {
        // Sends the whole settings object on every change, not only the field that changed.
        var core = AddonToRoad.Instance;
        if (core == null) return;
        core.ApplyRuntimeSettings(s);
    }

    // ===== UI helpers =====
    private void RefreshLiveStats(bool force = false)
    {
        // Returns early until the core exists.
        var core = AddonToRoad.Instance;
        if (core == null) return;

        var all = core.GetModels();
        // Menu Models Loaded = VALID only (safer UI)
        int activeSpawned = core.GetActiveSpawnedCount();

        // Shows the validated count, so typos and non-vehicles in the INI are not counted.
        if (modelsCountItem != null)
            modelsCountItem.Title = $"Models loaded: {validModels.Count}";

        if (spawnedCountItem != null)
            spawnedCountItem.Title = $"Active vehicles: {activeSpawned}";
    }

    /// <summary>
    /// Empties all three menus and fills them again from a fresh validation. The two submenu
    /// entries are re-added after the clear so they appear once per rebuild. Without the valid and
    /// invalid menus the model list stays empty.
    /// </summary>
    private void RebuildModelList()
    {
        if (modelListMenu == null) return;

        ValidateModelsFromCore();

        modelListMenu.Items.Clear();
        if (validModelsMenu != null) validModelsMenu.Items.Clear();
        if (invalidModelsMenu != null) invalidModelsMenu.Items.Clear();

        if (validModelsMenu == null || invalidModelsMenu == null)
            return;

        // A placeholder entry keeps an empty list from showing as a blank menu.
        if (validModels.Count == 0)
        {
            validModelsMenu.Add(new NativeItem("(No valid vehicle models)", "No valid vehicle models were found."));
        }
        else
        {
            foreach (var m in validModels)
                validModelsMenu.Add(new NativeItem(m));
        }

        if (invalidModels.Count == 0)
        {
            invalidModelsMenu.Add(new NativeItem("(No invalid entries)", "All entries look valid."));
        }
        else
        {
            foreach (var m in invalidModels)
                invalidModelsMenu.Add(new NativeItem(m, "Not found / not a vehicle / typo"));
        }

        modelListMenu.Add(new NativeSubmenuItem(validModelsMenu, modelListMenu, "Open"));
        modelListMenu.Add(new NativeSubmenuItem(invalidModelsMenu, modelListMenu, "Open"));
    }

    // ===== Input =====
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // The hotkey toggles the menus: with any menu open it hides all of them, otherwise it
        // opens the main menu.
        if (e.KeyCode == _menuHotkey)
        {
            if (pool.AreAnyVisible)
                pool.HideAll();
            else
            {
                // Show "splash"
                if (!_introShown)
                {
                    // Set before building the ticker so the splash shows only on the first open.
                    _introShown = true;

                    var core = AddonToRoad.Instance;
                    string user = (core != null && !string.IsNullOrWhiteSpace(core.LicenseUser))
                        ? core.LicenseUser
                        : "User";

                    string tierName = "Free Edition";
                    if (core != null)
                    {
                        // Tiers other than Free and Max use their enum name, for example "Plus
                        // Edition".
                        switch (core.CurrentTier)
                        {
                            case AddonToRoad.LicenseTier.Free: tierName = "Free Edition"; break;
                            case AddonToRoad.LicenseTier.Max: tierName = "VIP MAX"; break;
                            default: tierName = $"{core.CurrentTier} Edition"; break;
                        }
                    }

                    if (core != null && core.CurrentTier == AddonToRoad.LicenseTier.Max)
                    {
                        GTA.UI.Notification.PostTicker(
                            "~y~Addon To Road VIP MAX~s~" +
                            "~n~Welcome Back - ~g~" + user + "~s~" +
                            "~n~~b~Thanks for Buy: " + tierName + "~s~" +
                            $"~n~Menu Hotkey: {_menuHotkey}" +
                            "~n~Script by TalveLix",
                            false,
                            true
                        );
                    }
                    else
                    {
                        GTA.UI.Notification.PostTicker(
                            "~g~Welcome " + user + "~s~" +
                            "~n~~y~Addon To Road~s~" +
                            "~n~~b~Thanks for Buy: " + tierName + "~s~" +
                            $"~n~Menu Hotkey: {_menuHotkey}" +
                            "~n~Script by TalveLix",
                            false,
                            true
                        );
                    }
                }
                // Only the main menu is shown; submenus are opened from its entries.
                mainMenu.Visible = true;
            }

            return;
        }

        // Other keys only matter while a menu is open.
        if (!pool.AreAnyVisible) return;

        var menu = GetActiveMenu();
        if (menu == null) return;

        // ARROWS for active list item
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
        {
            // Guards against a selection index outside the item list before indexing it.
            int selIndex = menu.SelectedIndex;
            if (selIndex < 0 || selIndex >= menu.Items.Count) return;

            var selected = menu.Items[selIndex] as NativeListItem<int>;
            // Only list items created by AddIntSetting have handlers; other items and disabled
            // ones are ignored.
            if (selected != null && arrowHandlers.TryGetValue(selected, out var handler))
            {
                if (!selected.Enabled) return;

                handler(e.KeyCode);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Returns the first visible menu, testing deeper menus before their parents, or null when none
    /// of the listed menus is visible.
    /// </summary>
    private NativeMenu GetActiveMenu()
    {
        if (validModelsMenu != null && validModelsMenu.Visible) return validModelsMenu;
        if (invalidModelsMenu != null && invalidModelsMenu.Visible) return invalidModelsMenu;
        if (modelListMenu != null && modelListMenu.Visible) return modelListMenu;

        if (speedRandomMenu != null && speedRandomMenu.Visible) return speedRandomMenu;
        if (speedMenu != null && speedMenu.Visible) return speedMenu;

        if (modelsMenu != null && modelsMenu.Visible) return modelsMenu;
        if (drivingStyleMenu != null && drivingStyleMenu.Visible) return drivingStyleMenu;
        if (customMenu != null && customMenu.Visible) return customMenu;
        if (passengerMenu != null && passengerMenu.Visible) return passengerMenu;

        if (trackerModeMenu != null && trackerModeMenu.Visible) return trackerModeMenu;
        if (trackerColorMenu != null && trackerColorMenu.Visible) return trackerColorMenu;
        if (trackerMenu != null && trackerMenu.Visible) return trackerMenu;

        if (mainMenu != null && mainMenu.Visible) return mainMenu;

        return null;
    }

    // IntSetting helpers (index access only)
    private NativeListItem<int> AddIntSetting(NativeMenu menu, IntSetting setting, Action<int> onChanged)
    {
        // The list shows the setting's grid values, with the current value selected.
        var item = new NativeListItem<int>(setting.Title, setting.Description, setting.Options);
        item.SelectedItem = setting.Value;

        item.ItemChanged += (s, e) =>
        {
            // Reads the value by the event index, stores it, then passes the setting's value to
            // the callback. The callback may still change `s` and move other items, as the radius
            // rules do.
            int val = item.Items[e.Index];
            setting.SetValue(val);
            onChanged(setting.Value);
        };

        // The list item steps itself on Left/Right and raises ItemChanged; the arrow only keeps it on the setting's value.
        arrowHandlers[item] = key =>
        {
            // Puts the selection back on the setting's value, for example after a callback has
            // snapped or clamped it.
            item.SelectedItem = setting.Value;
        };

        menu.Add(item);
        return item;
    }

    /// <summary>
    /// Stores the mode, applies it and updates the "Current Mode" line.
    /// </summary>
    private void AddTrackerModeOption(string title, int mode)
    {
        var opt = new NativeItem(title, "Click to apply");
        opt.Activated += (s1, e1) =>
        {
            s.TrackerMode = mode;
            ApplyToCore();
            RefreshTrackerInfoText();
        };
        trackerModeMenu.Add(opt);
    }

    /// <summary>
    /// Stores the color as its int, applies it and updates the "Current Color" line.
    /// </summary>
    private void AddTrackerColorOption(string title, BlipColor color)
    {
        var opt = new NativeItem(title, "Click to apply");
        opt.Activated += (s1, e1) =>
        {
            s.TrackerBlipColor = (int)color;
            ApplyToCore();
            RefreshTrackerInfoText();
        };
        trackerColorMenu.Add(opt);
    }

    /// <summary>
    /// Modes outside 0..2 show as their number, so 5 shows "5"; colors show the BlipColor name, or
    /// the number if the value has no name.
    /// </summary>
    private void RefreshTrackerInfoText()
    {
        if (trackerModeCurrentItem != null)
        {
            string mode =
                (s.TrackerMode == 0) ? "OFF" :
                (s.TrackerMode == 1) ? "Minimap" :
                (s.TrackerMode == 2) ? "Map + Minimap" :
                s.TrackerMode.ToString();


            // Show current mode as a normal menu entry line
            trackerModeCurrentItem.Title = "Current Mode: " + mode;
        }

        if (trackerColorCurrentItem != null)
        {
            // Show only the chosen color as a normal menu entry line
            trackerColorCurrentItem.Title = $"Current Color: {((BlipColor)s.TrackerBlipColor)}";
        }
    }
    // Fast setting-with-array (avoids ListItem.Index)
    private class IntSetting
    {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public int[] Options { get; private set; }
        public int Index { get; private set; }
        /// <summary>
        /// Index always points into Options: Create uses 0 or a found index, SetValue uses a found
        /// or nearest index, and BuildRange never returns an empty array.
        /// </summary>
        public int Value => Options[Index];

        /// <summary>
        /// Example: MaxSpawned 0..50 step 1 gives 51 options; a default of 7 selects index 7.
        /// </summary>
        public static IntSetting Create(string title, int min, int max, int step, int defaultValue, string desc)
        {
            var opts = BuildRange(min, max, step);

            int idx = Array.IndexOf(opts, defaultValue);
            // If defaultValue doesn't match step grid, fall back to the first option
            if (idx < 0) idx = 0;

            return new IntSetting
            {
                Title = title,
                Description = desc,
                Options = opts,
                Index = idx
            };
        }

        /// <summary>
        /// An exact match takes its own index, anything else the nearest option: 47 on a step-5
        /// grid selects 45, and values beyond the ends clamp to the first or last option.
        /// </summary>
        public void SetValue(int value)
        {
            int idx = Array.IndexOf(Options, value);
            if (idx < 0) idx = FindNearestIndex(value);
            Index = idx;
        }

        /// <summary>
        /// Linear scan; the strict comparison keeps the earlier, lower option on ties.
        /// </summary>
        private int FindNearestIndex(int value)
        {
            int best = 0;
            int bestDist = Math.Abs(Options[0] - value);
            for (int i = 1; i < Options.Length; i++)
            {
                int d = Math.Abs(Options[i] - value);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Example: min 0, max 25, step 10 gives 0,10,20 and then 25, because the range must end at
        /// max. For 100..10000 step 50, 10000 is reached exactly, so nothing is added. A step of 0
        /// or less becomes 1, and reversed bounds are swapped.
        /// </summary>
        private static int[] BuildRange(int min, int max, int step)
        {
            if (step <= 0) step = 1;
            if (max < min) { int t = max; max = min; min = t; }

            var list = new List<int>();
            for (int v = min; v <= max; v += step) list.Add(v);

            // Ensure last value included
            if (list.Count == 0 || list[list.Count - 1] != max) list.Add(max);

            // Distinct removes repeats before the array is returned.
            return list.Distinct().ToArray();
        }
    }
}
