/*
 * Checks for, and creates, inbound netsh firewall rules that let this executable accept TCP on the
 * configured port and UDP on the discovery port from the local subnet. Allow runs an elevated
 * delete-then-add chain, then confirms the result through RulesPresent. Packaged installs skip
 * both.
 */
using System;

namespace Many.App;

/// <summary>
/// Windows Firewall inbound rules (UDP + TCP), restricted to the local subnet.
/// </summary>
public static class Firewall
{
    public const string RuleName = "Many Desktop";
    static string Exe => Environment.ProcessPath!;

    public static bool IsPackaged
    {
        // Package.Current throws when the process has no package identity, so any exception counts
        // as unpackaged.
        get { try { return Windows.ApplicationModel.Package.Current != null; } catch { return false; } }
    }

    public static bool RulesPresent(Core.Settings s)
    {
        if (IsPackaged) return true; // platform manages the rule
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh",
                $"advfirewall firewall show rule name=\"{RuleName}\" verbose")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var txt = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // All three strings, the executable path and both port numbers, must appear in the
            // verbose rule dump for the rules to count as present.
            return txt.Contains(Exe, StringComparison.OrdinalIgnoreCase)
                && txt.Contains(s.Port.ToString())
                && txt.Contains(Core.PeerManager.DiscoveryPort.ToString());
        }
        catch { return false; }
    }

    /// <summary>
    /// Elevated creation; single UAC, hidden window. Returns whether the
    /// rule exists after the attempt (user may decline UAC).
    /// </summary>
    public static bool Allow(Core.Settings s)
    {
        const string profile = "profile=any";
        // Deleting first clears any same-named rules, such as ones bound to an earlier port,
        // before both are re-added. Because of the & separator, each command runs even if an
        // earlier one fails.
        string cmd = string.Join(" & ",
            $"netsh advfirewall firewall delete rule name=\"{RuleName}\"",
            $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{Exe}\" protocol=TCP localport={s.Port} remoteip=localsubnet {profile} enable=yes",
            $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{Exe}\" protocol=UDP localport={Core.PeerManager.DiscoveryPort} remoteip=localsubnet {profile} enable=yes");
        try
        {
            // The runas verb with shell execute asks UAC once for the whole chain.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + cmd)
            { Verb = "runas", UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(20000);
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // UAC declined
        // Success is judged by reading the rules back, not by the elevated process's exit code.
        var present = RulesPresent(s);
        Core.Log.Info(present ? "firewall rules added (local subnet only)" : "firewall rules not added");
        return present;
    }
}
