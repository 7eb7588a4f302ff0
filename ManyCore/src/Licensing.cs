/*
 * Puts a facade over a LicenseClient built for one directory. Every instance property and task
 * forwards straight to that client, and the client's change callback is re-raised as this class's
 * Changed event. Static prices, trial length and the nested Polar settings are kept here for
 * callers to read.
 */
using Resources;
using Secrets;

namespace Many.Core;

public sealed class Licensing
{
    public const int TrialDays = 30;

    public static readonly decimal PriceTwoPcs = 29;
    public static readonly decimal PriceUnlimited = 59;

    private readonly LicenseClient _client;

    public event Action? Changed;

    public Licensing(string dir)
    {
        _client = new LicenseClient(dir);
        // Registered once in the constructor, and the lambda reads Changed when it fires, so
        // handlers added later still run; the null-conditional skips raising when none are
        // attached.
        _client.OnChanged(() => Changed?.Invoke());
    }

    public LicenseState State => _client.State;

    public Plan Plan => _client.Plan;

    public int DaysLeft => _client.DaysLeft;

    public string MaskedKey => _client.MaskedKey;

    public int AllowedSecondaries => _client.AllowedSecondaries;

    public bool MayControl(Settings s, string peerId) => _client.MayControl(s, peerId);

    public void Touch() => _client.Touch();

    public Task<(bool ok, string message)> Activate(string key, string pcLabel, string deviceId)
        => _client.Activate(key, pcLabel, deviceId);

    public Task<(bool ok, string message)> Deactivate()
        => _client.Deactivate();

    public Task RevalidateIfDue()
        => _client.RevalidateIfDue();

    public static Plan PlanOf(string key, string benefitId)
        => LicenseClient.PlanOf(key, benefitId);

    public static class Polar
    {
        /// <summary>
        /// Read once at type initialization: the environment variable wins, otherwise the built-in
        /// string is used.
        /// </summary>
        public static string OrgId =
            Environment.GetEnvironmentVariable(StringTable.GetString334()) ?? StringTable.GetString335();

        /// <summary>
        /// Chosen once at type initialization; the second string is used only when the variable
        /// exactly equals the compared value, so an unset variable gives the third.
        /// </summary>
        public static string ApiBase =
            Environment.GetEnvironmentVariable(StringTable.GetString336()) == StringTable.GetString337()
                ? StringTable.GetString339()
                : StringTable.GetString338();

        public static string CheckoutTwoPcs = StringTable.GetString340();
        public static string CheckoutUnlimited = StringTable.GetString341();

        public static string BenefitTwoPcs = StringTable.GetString342();
        public static string BenefitUnlimited = StringTable.GetString343();

        public const string PrefixTwoPcs = "MD2";
        public const string PrefixUnlimited = "MDU";
    }
}
