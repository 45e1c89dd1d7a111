/*
 * Names the usage-statistics events as plain snake_case strings that are sent as they are.
 * Renaming a constant leaves the wire format unchanged. Changing a string value changes what
 * receivers see.
 */
namespace ClanPatch.Shared;

/// <summary>
/// Stats event-type vocabulary. String-typed on the wire so a launcher build
/// never hard-fails on an event type added later.
/// </summary>
public static class EventTypes
{
    public const string AppStart      = "app_start";
    public const string AppExit       = "app_exit";
    public const string UpdateApplied = "update_applied";
    public const string UpdateFailed  = "update_failed";
    public const string GameStart     = "game_start";
    public const string GameExit      = "game_exit";
    public const string OptimizeOn    = "optimize_on";
    public const string OptimizeOff   = "optimize_off";
    public const string Error         = "error";
}
