/*
 * Outcome states and detailed codes for profile preflight and launch preparation. The first three
 * codes name passed, prepared or cancelled outcomes; the rest say why a profile was blocked or
 * unsupported.
 */
namespace CalnoDex.BrowserCore;

public enum ProfileLaunchMode { Normal, Private }

public enum ProfileSafetyState { PreflightPassed, Prepared, Blocked, Cancelled, Unsupported }

public enum ProfileSafetyCode
{
    PreflightPassed,
    Prepared,
    Cancelled,
    UnsupportedPlatform,
    LinkOrReparsePoint,
    NotDirectory,
    SharedDirectory,
    ProfileInUse,
    UnverifiedBrowserLock,
    StartupBusy,
    InvalidStartupLock,
    ProfileNotSelected,
    PrivateConflict,
    PrivateSessionLimit,
    StateChanged,
    LeaseExpired,
    LeaseConsumed,
    LeaseDisposed,
    EnumerationLimit,
    DeadlineExceeded,
    Unverifiable,
}
