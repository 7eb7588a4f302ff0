namespace Many.Core;

public static class Protocol
{
    /// <summary>Both peers put this in Hello.MachineName, so a stranger on the port is told apart.</summary>
    public const string Magic = "ManyDesktops";
}
