/*
 * Adds or removes a per-user Run registry entry that launches this executable with --background at
 * sign-in; it is skipped when packaged, and failures are only logged.
 */
using Microsoft.Win32;

namespace Many.App;

public static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        if (Firewall.IsPackaged) return; // MSIX startup task is declared in the manifest
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)!;
            // Quoting keeps a path with spaces as one argument.
            if (on) key.SetValue("ManyDesktop", "\"" + Environment.ProcessPath + "\" --background");
            else key.DeleteValue("ManyDesktop", false);
        }
        catch (Exception ex) { Core.Log.Warn("startup: " + ex.Message); }
    }
}
