using System.Security.Cryptography;
using System.Text.Json;

namespace Many.Core;

/// <summary>Where another PC sits on the main's map, and what it last reported about its screens.</summary>
public sealed class Placement
{
    public string PeerId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>The peer's monitors in its own coordinates; empty until its Screens arrive.</summary>
    public List<RectI> Monitors { get; set; } = [];
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public double PointerSpeed { get; set; } = 1.0;
}

/// <summary>A main that this PC is paired with, and the code it was paired by.</summary>
public sealed class PairedHost
{
    public string PeerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string LastAddress { get; set; } = "";
}

/// <summary>This PC's settings, kept as JSON in Dir.</summary>
public sealed class Settings
{
    /// <summary>The folder for settings, log, license and cursor state.</summary>
    public static string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Many Desktops");

    private static readonly object SaveGate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Role Role { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = Environment.MachineName;
    public int Port { get; set; } = 24861;
    public string PairCode { get; set; } = "";
    public bool InputSharing { get; set; } = true;
    public List<Placement> Placements { get; set; } = [];
    public List<PairedHost> PairedHosts { get; set; } = [];
    public List<string> ManualAddresses { get; set; } = [];
    public int SwitchDelayMs { get; set; }
    public int CornerDeadZonePx { get; set; }
    public bool BlockSwitchWhileButtonDown { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    /// <summary>This PC's own pointer speed (1…20); 0 leaves the Windows setting alone.</summary>
    public int LocalPointerSpeed { get; set; }
    public string SharedFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Many Shared");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Reads the settings; the device id and pair code are made once, on the first load.</summary>
    public static Settings Load()
    {
        Settings? s = null;
        try
        {
            if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception e) { Log.Warn("settings unreadable, using defaults: " + e.Message); }
        s ??= new Settings();
        if (s.DeviceId.Length == 0 || s.PairCode.Length == 0)
        {
            if (s.DeviceId.Length == 0) s.DeviceId = Guid.NewGuid().ToString("N");
            if (s.PairCode.Length == 0) s.PairCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            s.Save();
        }
        return s;
    }

    /// <summary>Safe from several threads: one writer at a time, and the file is replaced whole.</summary>
    public void Save()
    {
        lock (SaveGate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e) { Log.Warn("settings not saved: " + e.Message); }
        }
    }
}
