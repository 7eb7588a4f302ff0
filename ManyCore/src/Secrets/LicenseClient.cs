using System.Net.Http.Json;
using System.Text.Json;
using Many.Core;

namespace Secrets;

/// <summary>
/// The trial and the license key. The trial runs from the first start and is kept in license.json
/// in the folder handed in; a key is activated with the license server's customer-portal API and
/// kept on disk only through DpapiProtector.
/// </summary>
public sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly TimeSpan RevalidateEvery = TimeSpan.FromDays(7);

    private sealed class Stored
    {
        public DateTime TrialStart { get; set; }
        /// <summary>The latest time ever seen, so a clock set back gives no days back.</summary>
        public DateTime LastSeen { get; set; }
        public string? Key { get; set; }
        public string? ActivationId { get; set; }
        public Plan Plan { get; set; }
        public DateTime LastValidated { get; set; }
    }

    private readonly string _file;
    private readonly object _gate = new();
    private readonly Stored _d;
    private string? _key;
    private LicenseState _lastState;
    private Plan _lastPlan;
    private Action? _changed;

    public LicenseClient(string dir)
    {
        _file = Path.Combine(dir, "license.json");
        var now = DateTime.UtcNow;
        if (!File.Exists(_file)) { _d = new Stored { TrialStart = now, LastSeen = now }; Save(); }
        else
        {
            // A file that can't be read gives no trial back.
            try { _d = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file)) ?? new Stored(); }
            catch (Exception e) { Log.Warn("license file unreadable: " + e.Message); _d = new Stored(); }
            _key = DpapiProtector.Unprotect(_d.Key);
        }
        _lastState = State;
        _lastPlan = Plan;
    }

    public void OnChanged(Action callback) => _changed += callback;

    public LicenseState State
    {
        get { lock (_gate) return _key != null ? LicenseState.Licensed : DaysLeft > 0 ? LicenseState.Trial : LicenseState.TrialEnded; }
    }

    public Plan Plan { get { lock (_gate) return _key != null ? _d.Plan : Plan.None; } }

    public int DaysLeft
    {
        get
        {
            lock (_gate)
            {
                var latest = DateTime.UtcNow > _d.LastSeen ? DateTime.UtcNow : _d.LastSeen;
                var used = (int)Math.Floor((latest - _d.TrialStart).TotalDays);
                return Math.Clamp(Licensing.TrialDays - used, 0, Licensing.TrialDays);
            }
        }
    }

    public string MaskedKey
    {
        get
        {
            lock (_gate)
                return _key == null ? "" : _key.Length <= 8 ? new string('•', _key.Length) : _key[..4] + "••••" + _key[^4..];
        }
    }

    /// <summary>How many PCs the main may control: none once the trial has ended, one with the two-PC plan.</summary>
    public int AllowedSecondaries => State switch
    {
        LicenseState.TrialEnded => 0,
        LicenseState.Licensed when Plan == Plan.TwoPcs => 1,
        _ => int.MaxValue,
    };

    /// <summary>With a limit, the first enabled PCs on the map are the ones that may be controlled.</summary>
    public bool MayControl(Settings s, string peerId)
    {
        var n = AllowedSecondaries;
        return n == int.MaxValue || s.Placements.Where(p => p.Enabled).Take(n).Any(p => p.PeerId == peerId);
    }

    public void Touch()
    {
        lock (_gate)
        {
            if (DateTime.UtcNow > _d.LastSeen) { _d.LastSeen = DateTime.UtcNow; Save(); }
        }
        Notify();
    }

    public async Task<(bool ok, string message)> Activate(string key, string pcLabel, string deviceId)
    {
        key = key.Trim();
        if (key.Length == 0) return (false, "Enter a license key.");
        var (status, body, error) = await Post("activate",
            new { key, organization_id = Licensing.Polar.OrgId, label = pcLabel, meta = new { device_id = deviceId } });
        if (error != null) return (false, error);
        if (status / 100 != 2) return (false, Reason(status, body));
        var licenseKey = body.GetProperty("license_key");
        var plan = PlanOf(key, Text(licenseKey, "benefit_id"));
        if (plan == Plan.None) return (false, "This key is not for Many Desktops.");
        lock (_gate)
        {
            _key = key;
            _d.Key = DpapiProtector.Protect(key);
            _d.ActivationId = Text(body, "id");
            _d.Plan = plan;
            _d.LastValidated = DateTime.UtcNow;
            Save();
        }
        Notify();
        return (true, plan == Plan.Unlimited ? "Licensed for any number of PCs." : "Licensed for two PCs.");
    }

    public async Task<(bool ok, string message)> Deactivate()
    {
        string? key, activation;
        lock (_gate) (key, activation) = (_key, _d.ActivationId);
        if (key == null) return (false, "There is no license key on this PC.");
        var (status, body, error) = await Post("deactivate",
            new { key, organization_id = Licensing.Polar.OrgId, activation_id = activation });
        if (error != null) return (false, error);
        // Not found means the server no longer holds this activation: the key is given up either way.
        if (status / 100 != 2 && status != 404) return (false, Reason(status, body));
        Drop();
        return (true, "The license key was removed from this PC.");
    }

    /// <summary>Checks a kept key with the server once a week, and drops it once the server no longer grants it.</summary>
    public async Task RevalidateIfDue()
    {
        string? key, activation;
        lock (_gate) (key, activation) = (DateTime.UtcNow - _d.LastValidated < RevalidateEvery ? null : _key, _d.ActivationId);
        if (key == null) return;
        var (status, body, error) = await Post("validate",
            new { key, organization_id = Licensing.Polar.OrgId, activation_id = activation });
        // Unreachable or failing on its side: try again later rather than take the license away.
        if (error != null || status >= 500) return;
        if (status / 100 == 2 && Text(body, "status") == "granted")
        {
            lock (_gate)
            {
                _d.Plan = PlanOf(key, Text(body, "benefit_id"));
                _d.LastValidated = DateTime.UtcNow;
                Save();
            }
            Notify();
            return;
        }
        Log.Warn("license key no longer granted: " + Reason(status, body));
        Drop();
    }

    /// <summary>The plan from the benefit that the server names, else from the key's prefix.</summary>
    public static Plan PlanOf(string key, string benefitId)
    {
        if (benefitId == Licensing.Polar.BenefitTwoPcs) return Plan.TwoPcs;
        if (benefitId == Licensing.Polar.BenefitUnlimited) return Plan.Unlimited;
        if (key.StartsWith(Licensing.Polar.PrefixTwoPcs, StringComparison.OrdinalIgnoreCase)) return Plan.TwoPcs;
        if (key.StartsWith(Licensing.Polar.PrefixUnlimited, StringComparison.OrdinalIgnoreCase)) return Plan.Unlimited;
        return Plan.None;
    }

    private static async Task<(int status, JsonElement body, string? error)> Post(string action, object request)
    {
        try
        {
            using var r = await Http.PostAsJsonAsync($"{Licensing.Polar.ApiBase.TrimEnd('/')}/v1/customer-portal/license-keys/{action}", request);
            var text = await r.Content.ReadAsStringAsync();
            JsonElement body = default;
            try { if (text.Length > 0) body = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
            return ((int)r.StatusCode, body, null);
        }
        catch (Exception e) { return (0, default, "The license server could not be reached: " + e.Message); }
    }

    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static string Reason(int status, JsonElement body)
    {
        var detail = Text(body, "detail");
        return detail.Length > 0 ? detail : $"The license server refused the key (HTTP {status}).";
    }

    private void Drop()
    {
        lock (_gate)
        {
            _key = null;
            _d.Key = _d.ActivationId = null;
            _d.Plan = Plan.None;
            Save();
        }
        Notify();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_d));
        }
        catch (Exception e) { Log.Warn("license file not saved: " + e.Message); }
    }

    private void Notify()
    {
        var state = State;
        var plan = Plan;
        lock (_gate)
        {
            if (state == _lastState && plan == _lastPlan) return;
            _lastState = state;
            _lastPlan = plan;
        }
        _changed?.Invoke();
    }
}
