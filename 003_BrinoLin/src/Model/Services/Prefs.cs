/*
 * Exposes application and per-user settings as typed properties backed by Preferences rows in an
 * EcContext, with a lock-guarded cache in front of the lookups. Each attributed property calls
 * GetValue or SetValue, which use the calling property's name to find its PreferencesAttribute and
 * then go through the private indexer. The indexer scopes the row to the connected user when the
 * attribute asks for it, checks the cache, and otherwise falls through to FindPreference. Setters
 * only change tracked entities, so nothing reaches the database until SaveChanges runs.
 * RollbackChanges swaps in a freshly resolved context and empties the cache, so no entity from the
 * old context is handed out.
 */
using BrinoLin.Core.Services;
using BrinoLin.Selections;
using MvvmCross;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BrinoLin.Model.Services;

public class Prefs : INotifyPropertyChanged
{
    // Short-lived cache for preference lookups. The UI queries the same keys on
    // every drag, gauge update, and screen switch. Missing entries are cached
    // briefly too, so new rows inserted by another code path are still noticed.
    private static readonly TimeSpan MissingEntryCacheDuration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Guards both cache and Context, and every read or write of either happens inside it. The
    /// indexer setter re-enters it through the getter, which Monitor allows on the same thread.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Keyed on key plus user id, with a null id for rows that are not user-scoped. A non-null
    /// entry is reused until RollbackChanges clears the cache. A null entry (no row) is trusted
    /// only for MissingEntryCacheDuration, measured with Stopwatch timestamps.
    /// </summary>
    private readonly Dictionary<(string Key, int? UserId), (Preferences Value, long Timestamp)> cache = [];

    public Prefs(EcContext context)
    {
        Context = context;
        // Resolved once here, but ConnectedUserId is read on each access, so user-scoped lookups
        // follow whichever user is connected at that moment.
        ConnectedUserAccessor = Mvx.IoCProvider.Resolve<IConnectedUserAccessor>();
    }

    private EcContext Context { get; set; }

    private IConnectedUserAccessor ConnectedUserAccessor { get; }

    public void RollbackChanges()
    {
        lock (sync)
        {
            // Resolves an EcContext from the container again and drops every cached entity, since
            // those entities belong to the replaced context.
            Context = Mvx.IoCProvider.Resolve<EcContext>();
            cache.Clear();
        }

        // An empty property name tells INotifyPropertyChanged listeners that any property may have
        // changed. It is raised after the lock is released.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public bool HasChanges
    {
        get
        {
            // Counts rows the indexer setter has added or modified but not yet saved.
            lock (sync)
                return Context.ChangeTracker.HasChanges();
        }
    }

    /// <summary>
    /// Property setters only change tracked entities; this call is what persists them.
    /// </summary>
    public void SaveChanges()
    {
        lock (sync)
            Context.SaveChanges();
    }

    /// <summary>
    /// Returns the row for key, or defaultValue when none exists; defaultValue itself is never
    /// stored or cached. When userScoped is false, a null user id is used.
    /// </summary>
    private Preferences this[string key, bool userScoped, Preferences defaultValue = null]
    {
        get
        {
            // Ensure consistent type for ternary operator by using nullable int
            int? userId = userScoped ? ConnectedUserAccessor?.ConnectedUserId : null;

            lock (sync)
            {
                var cacheKey = (key, userId);

                // Example: a miss for key K cached at time 0 answers with defaultValue until 10 s
                // have passed. The next read after that calls FindPreference again, while a found
                // row stays cached indefinitely.
                if (cache.TryGetValue(cacheKey, out var cached)
                    && (cached.Value is not null || Stopwatch.GetElapsedTime(cached.Timestamp) < MissingEntryCacheDuration))
                    return cached.Value ?? defaultValue;

                // The result is cached even when it is null, and defaultValue is applied only to
                // the value returned.
                var preference = FindPreference(key, userId);
                cache[cacheKey] = (preference, Stopwatch.GetTimestamp());
                return preference ?? defaultValue;
            }
        }
        set
        {
            int? userId = userScoped ? ConnectedUserAccessor?.ConnectedUserId : null;

            lock (sync)
            {
                // Called without a default, so a missing row comes back as null rather than as an
                // untracked default object. This read also refreshes the cache entry.
                var preference = this[key, userScoped]; // same lock,
                // existing preference or null

                if (preference == null)
                {
                    preference = new Preferences
                    {
                        Key = key,
                        User_id = userId,
                    };
                    // Only tracked here; the row is inserted on the next SaveChanges, and
                    // FindPreference can already see it through the change tracker.
                    Context.Add(preference);
                    // Replaces a cached null, so later reads return the new row at once instead of
                    // waiting out the missing-entry window.
                    cache[(key, userId)] = (preference, Stopwatch.GetTimestamp());
                }

                // A null value leaves Type and Value as they are. Otherwise both are copied from
                // value, so the tracked row keeps its own identity and the caller's object is not
                // added to the context.
                if (value != null)
                {
                    preference.Type = value.Type;
                    preference.Value = value.Value;
                }
            }
        }
    }

    /// <summary>
    /// Scans the tracked entries first, and the first Preferences with an equal key and user id
    /// wins. Only when none matches does it query Context.Preferences, returning null if that finds
    /// nothing too.
    /// </summary>
    private Preferences FindPreference(string key, int? userId)
    {
        // A row that's just been Added is visible through the change tracker,
        // so a lookup right after writing back isn't null and would then try
        // to insert an entity that's already tracked.
        foreach (var p in Context.ChangeTracker.Entries()
                                 .Where(x => x.Entity is Preferences)
                                 .Select(x => (Preferences)x.Entity))
        {
            if (p.Key == key && p.User_id == userId)
                return p;
        }

        return Context.Preferences.FirstOrDefault(x => x.Key == key && x.User_id == userId);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    // Cache the attribute for each property to avoid repeated reflection.
    // Keyed on Type + property name; Type identity captures any derived class.
    private static readonly ConcurrentDictionary<(Type Type, string PropertyName), PreferencesAttribute> attributeCache = new();

    /// <summary>
    /// Returns null for a null name, or for a property with no PreferencesAttribute declared
    /// directly on it (inherit is false). Null results are cached as well, so the reflection runs
    /// once per type and name.
    /// </summary>
    private PreferencesAttribute GetPreferencesAttribute(string propertyName = null)
    {
        if (propertyName is null)
            return null;

        return attributeCache.GetOrAdd((GetType(), propertyName), static key =>
            key.Type.GetProperty(key.PropertyName)?.GetCustomAttribute(typeof(PreferencesAttribute), false)
                as PreferencesAttribute);
    }

    /// <summary>
    /// CallerMemberName supplies the calling property. Example: the AutomaticGearShiftUpperBound
    /// getter passes 200 and its own name, its attribute's key and scope select the row, and 200
    /// comes back when no row exists. A property without the attribute gets null.
    /// </summary>
    private Preferences GetValue(Preferences defaultValue = null, [CallerMemberName] string propertyName = null)
    {
        var a = GetPreferencesAttribute(propertyName);
        if (a is not null)
            return this[a.Key, a.UserScoped, defaultValue];

        return null;
    }

    /// <summary>
    /// Writes and notifies only when the caller carries a PreferencesAttribute. The change stays
    /// unsaved until SaveChanges.
    /// </summary>
    private void SetValue(Preferences value, [CallerMemberName] string propertyName = null)
    {
        var a = GetPreferencesAttribute(propertyName);
        if (a is not null)
        {
            this[a.Key, a.UserScoped] = value; // default will be overwritten
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    [Preferences("Database|Version")]
    public string DatabaseVersion
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Database|LatLonBackfillDone")]
    public bool LatLonBackfillDone
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Database|TrainingLoadBackfillDone")]
    public bool TrainingLoadBackfillDone
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Training|RecoveryPulseMeasurement", true)]
    public bool RecoveryPulseMeasurement
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Training|AutomaticGearShift", true)]
    public bool AutomaticGearShift
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Training|AutomaticGearShiftUpperBound", true)]
    public int AutomaticGearShiftUpperBound
    {
        get => GetValue(200);
        set => SetValue(value);
    }

    [Preferences("Training|AutomaticGearShiftLowerBound", true)]
    public int AutomaticGearShiftLowerBound
    {
        get => GetValue(50);
        set => SetValue(value);
    }

    [Preferences("Gearshifter|BasePowerWatt", true)]
    public int GearBasePowerWatt
    {
        get => GetValue(75);
        set => SetValue(value);
    }

    [Preferences("Gearshifter|StepWatt", true)]
    public int GearStepWatt
    {
        get => GetValue(25);
        set => SetValue(value);
    }

    [Preferences("Gearshifter|RealityFactorPercent", true)]
    public int GearRealityFactorPercent
    {
        get => GetValue(40);
        set => SetValue(value);
    }

    [Preferences("Gearshifter|MaxBikeSpeedKmh", true)]
    public int MaxBikeSpeedKmh
    {
        get => GetValue(70);
        set => SetValue(value);
    }

    [Preferences("Training|UseOnlyPCMode", true)]
    public bool UseOnlyPCMode
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Training|AutomaticSave", true)]
    public bool AutomaticSave
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Ergometer|PowerMax", true)]
    public int LegacyPowerMax
    {
        get => GetValue(400);
        set => SetValue(value);
    }

    [Preferences("Ergometer|EfficiencyFactor", true)]
    public double EfficiencyFactor
    {
        get => GetValue(25);
        set => SetValue(value);
    }

    [Preferences("Ergometer|Type", true)]
    public ErgometerType ErgoType
    {
        // Falls back to ErgometerType.Fahrradergometer when the converted stored value is null.
        get => (ErgometerType)GetValue() ?? ErgometerType.Fahrradergometer;
        set => SetValue(value);
    }

    [Preferences("Bike|cr", true)]
    public double Cr { get => GetValue(0.006); set => SetValue(value); }

    [Preferences("Bike|cwA", true)]
    public double CwA { get => GetValue(0.25); set => SetValue(value); }

    [Preferences("Ergometer|SerialPort", true)]
    public string SerialPort
    {
        get => GetValue("");
        set => SetValue(value);
    }

    [Preferences("CheckNewVersion", true)]
    public bool CheckNewVersion
    {
        get => GetValue(true);
        set => SetValue(value);
    }

    [Preferences("AntPowerBridge|ExePath")]
    public string AntInterfaceExePathOverride
    {
        get => GetValue("");
        set => SetValue(value);
    }

    public bool AntInterfaceBundled => File.Exists(BundledAntInterfacePath);

    /// <summary>
    /// The file name gets the .exe extension only on Windows.
    /// </summary>
    public static string BundledAntInterfacePath => Path.Combine(AppContext.BaseDirectory, "AntInterface", OperatingSystem.IsWindows() ? "AntInterface.exe" : "AntInterface");

    /// <summary>
    /// A bundled executable next to the application takes precedence. The stored override is used
    /// only when that file is missing.
    /// </summary>
    public string AntInterfaceExePath => AntInterfaceBundled ? BundledAntInterfacePath : AntInterfaceExePathOverride;

    [Preferences("AntPowerBridge|DeviceId")]
    public int AntInterfaceDeviceId
    {
        get => GetValue(12345);
        set => SetValue(value);
    }

    // Whether this server's AntInterface is wanted at all.
    //
    // Preferences are per user, not per server, so without this a second user
    // logging in would receive this machine's ANT+ heart rate and have live
    // power pushed to Zwift.
    [Preferences("AntPowerBridge|Enabled", true)]
    public bool AntInterfaceEnabled
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Ergometer|ConnectionType", true)]
    public ErgometerConnectionType ErgometerConnectionType
    {
        get => (ErgometerConnectionType)GetValue() ?? ErgometerConnectionType.Seriell;
        set => SetValue(value);
    }

    [Preferences("AntFec|UseSpecificDevice", true)]
    public bool AntFecUseSpecificDevice
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("AntFec|DeviceNumber", true)]
    public int AntFecDeviceNumber
    {
        get => GetValue(0);
        set => SetValue(value);
    }

    [Preferences("AntFec|Simulation", true)]
    public bool AntFecSimulation
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Ble|UseSpecificDevice", true)]
    public bool BleUseSpecificDevice
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Ble|DeviceAddress", true)]
    public string BleDeviceAddress
    {
        get => GetValue("");
        set => SetValue(value);
    }

    [Preferences("Ble|DeviceName", true)]
    public string BleDeviceName
    {
        get => GetValue("");
        set => SetValue(value);
    }

    /// <summary>
    /// Example: with no bundled file and an empty override the path is blank, so this is false.
    /// </summary>
    public bool AntInterfaceReady => !string.IsNullOrWhiteSpace(AntInterfaceExePath) && File.Exists(AntInterfaceExePath);

    [Preferences("Device|ActiveErgometerDeviceId", true)]
    public int ActiveErgometerDeviceId
    {
        get => GetValue(0);
        set => SetValue(value);
    }

    [Preferences("Device|ActivePulsmesserDeviceId", true)]
    public int ActivePulsmesserDeviceId
    {
        get => GetValue(0);
        set => SetValue(value);
    }

    /// <summary>
    /// UI values need no attribute. The key is prefixed with UI| and is always scoped to the
    /// connected user, and a missing row yields defaultValue.
    /// </summary>
    public double GetUIValue(string key, double defaultValue)
    {
        var result = this["UI|" + key, true];
        return result == null ? defaultValue : result;
    }

    public void SetUIValue(string key, double value)
    {
        // Unlike the attributed setters, this raises no PropertyChanged.
        this["UI|" + key, true] = value;
        // Saving here persists every tracked change in the context, not just this value.
        SaveChanges();
    }

    [Preferences("Strava|Enabled", true)]
    public bool StravaEnabled
    {
        get => GetValue();
        set => SetValue(value);
    }

    [Preferences("Strava|ClientId", true)]
    public string StravaClientId
    {
        get => GetValue("");
        set => SetValue(value);
    }

    [Preferences("Strava|ClientSecret", true)]
    public string StravaClientSecret
    {
        get => GetValue("");
        set => SetValue(value);
    }

    [Preferences("Strava|Tokens", true)]
    public string StravaTokens
    {
        get => GetValue("");
        set => SetValue(value);
    }

    /// <summary>Address of Strava's web site and API; a stand-in server on this machine can take its place.</summary>
    [Preferences("Strava|BaseUrl")]
    public string StravaBaseUrl
    {
        get => GetValue("https://www.strava.com");
        set => SetValue(value);
    }

    [Preferences("Strava|AutoUpload", true)]
    public bool StravaAutoUpload
    {
        get => GetValue();
        set => SetValue(value);
    }

    // Stored as the enum name rather than the Selection's database key: unit
    // names don't collide with anything they're sorted alongside, so they read
    // sensibly in the preferences table.
    private T GetEnum<T>(T defaultValue, [CallerMemberName] string propertyName = null) where T : struct, Enum =>
        Enum.TryParse<T>(GetValue(null, propertyName)?.Value, out var parsed) && Enum.IsDefined(parsed) ? parsed : defaultValue;

    /// <summary>
    /// Stores the enum's name as a string. propertyName is passed on explicitly, because SetValue's
    /// own CallerMemberName would otherwise see SetEnum. GetEnum falls back to its default when the
    /// stored text is missing, does not parse, or parses to a number outside the enum's defined
    /// values.
    /// </summary>
    private void SetEnum<T>(T value, [CallerMemberName] string propertyName = null) where T : struct, Enum =>
        SetValue(value.ToString(), propertyName);

    [Preferences("Units|System", true)]
    public UnitSystem UnitSystem
    {
        // When no valid value is stored, the default is read from the Windows measurement setting
        // on every access, since nothing is written back.
        get => GetEnum(UnitSettings.WindowsDefault());
        set => SetEnum(value);
    }

    [Preferences("Units|Distance", true)]
    public DistanceUnit DistanceUnit
    {
        get => GetEnum(DistanceUnit.System);
        set => SetEnum(value);
    }

    [Preferences("Units|Elevation", true)]
    public ElevationUnit ElevationUnit
    {
        get => GetEnum(ElevationUnit.System);
        set => SetEnum(value);
    }

    [Preferences("Units|Weight", true)]
    public WeightUnit WeightUnit
    {
        get => GetEnum(WeightUnit.System);
        set => SetEnum(value);
    }
}
