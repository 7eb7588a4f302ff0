/*
 * Names four connection states: searching, connected, controlling and offline.
 */
namespace Many.App;

public enum HeroMode { Searching, Connected, Controlling, Offline }
