namespace Many.Core;

/// <summary>MainPc owns the mouse and keyboard; a Relay is the PC that receives control.</summary>
public enum Role { MainPc, Relay }
