/*
 * License states and plans that the window's license section switches on.
 */
namespace Many.Core;

public enum LicenseState { Trial, TrialEnded, Licensed }

public enum Plan { None, TwoPcs, Unlimited }
