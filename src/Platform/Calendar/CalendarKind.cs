namespace Obdevel.Platform.Calendar;

/// <summary>Where an event lives.</summary>
internal enum CalendarKind
{
    /// <summary>On Google's servers.</summary>
    Google,
    /// <summary>On this device only.</summary>
    Local,
}
