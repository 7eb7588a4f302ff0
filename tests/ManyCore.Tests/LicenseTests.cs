/*
 * Checks the trial, activation and plan rules of Licensing, each test against its own temporary
 * folder. A fresh folder gets a 30-day trial, and a hand-written license.json sets the trial's
 * start and last-seen time. A stub server refuses activation. PlanOf picks a plan from a key and a
 * benefit id. WithOnePc supplies settings and a PC id for the MayControl checks.
 */
using System.Text.Json;
using Many.Core;
using Many.Stubs;

namespace Many.Tests;

public class LicenseTests
{
    /// <summary>
    /// Main PC settings with one placement under a fresh id, handed back through id so MayControl
    /// can be asked about that very PC.
    /// </summary>
    private static Settings WithOnePc(out string id)
    {
        var s = Rig.Pc(Role.MainPc, 0);
        id = Guid.NewGuid().ToString("N");
        s.Placements.Add(new() { PeerId = id, Name = "Relay" });
        return s;
    }

    [Fact]
    public void FreshFolderIsInItsTrialAndMayControlAPc()
    {
        var license = new Licensing(Rig.TempDir());
        Assert.Equal((LicenseState.Trial, 30, Plan.None), (license.State, license.DaysLeft, license.Plan));
        Assert.True(license.MayControl(WithOnePc(out var id), id));
    }

    /// <summary>Days count from the trial's start to the latest time seen, so a clock set back gives none back.</summary>
    [Theory]
    [InlineData(31, -31, 0)]
    [InlineData(20, 15, 0)]
    [InlineData(10, 0, 20)]
    public void TrialDaysRunFromItsStartAndEndInTrialEnded(int startedDaysAgo, int lastSeenDaysFromNow, int daysLeft)
    {
        var dir = Rig.TempDir();
        // The extra minute keeps the start past the day boundary. Traced: started 10 days ago and
        // last seen now gives 10 used and 20 left of 30. Last seen 15 days ahead counts 20 + 15 =
        // 35 days, so none are left, though the wall clock says 10.
        File.WriteAllText(Path.Combine(dir, "license.json"), JsonSerializer.Serialize(new
        {
            TrialStart = DateTime.UtcNow.AddDays(-startedDaysAgo).AddMinutes(-1),
            LastSeen = DateTime.UtcNow.AddDays(lastSeenDaysFromNow),
        }));
        var license = new Licensing(dir);
        // Touch records the current time as seen before DaysLeft is read.
        license.Touch();
        Assert.Equal(daysLeft, license.DaysLeft);
        Assert.Equal(daysLeft > 0 ? LicenseState.Trial : LicenseState.TrialEnded, license.State);
        Assert.Equal(daysLeft > 0, license.MayControl(WithOnePc(out var id), id));
        // The trial allows any number of secondaries and a finished trial allows none.
        Assert.Equal(daysLeft > 0 ? int.MaxValue : 0, license.AllowedSecondaries);
    }

    [Fact]
    public async Task ActivationIsRefusedWithTheServersReasonAndAnEmptyKeyAsksNothing()
    {
        using var server = new RefusingLicenseServer();
        // ApiBase is static, so it points every Licensing at the stub server and must be set
        // before Activate runs.
        Licensing.Polar.ApiBase = server.Url;
        var license = new Licensing(Rig.TempDir());
        var changed = 0;
        license.Changed += () => changed++;

        // A refused key leaves state, plan and masked key as they were and raises no Changed.
        var (ok, message) = await license.Activate("MD2-7F3K-Q9PL-22XA", "Desk", "device-1");
        Assert.False(ok);
        Assert.Equal(RefusingLicenseServer.Reason, message);
        Assert.Equal((LicenseState.Trial, Plan.None, ""), (license.State, license.Plan, license.MaskedKey));
        Assert.Equal(0, changed);

        // A blank key must fail without reaching the server, which shows as an unchanged request
        // count.
        var asked = server.Requests;
        Assert.False((await license.Activate("  ", "Desk", "device-1")).ok);
        Assert.Equal(asked, server.Requests);
    }

    [Theory]
    [InlineData("MDU-1", "two", Plan.TwoPcs)]
    [InlineData("MD2-1", "unlimited", Plan.Unlimited)]
    [InlineData("mdu-1", "", Plan.Unlimited)]
    [InlineData("MD2-1", "some other benefit", Plan.TwoPcs)]
    [InlineData("XYZ-1", "", Plan.None)]
    public void PlanComesFromTheBenefitElseFromThePrefix(string key, string benefit, Plan plan)
    {
        // The short labels map to the real benefit ids, and any other text goes through as an
        // unknown benefit. The cases show that a known benefit wins and that an empty or unknown
        // benefit falls back to the prefix. The prefix is read case-insensitively, so mdu-1 gives
        // Unlimited, and an unknown prefix gives None.
        var benefitId = benefit switch
        {
            "two" => Licensing.Polar.BenefitTwoPcs,
            "unlimited" => Licensing.Polar.BenefitUnlimited,
            _ => benefit,
        };
        Assert.Equal(plan, Licensing.PlanOf(key, benefitId));
    }
}
