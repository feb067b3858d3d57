/*
 * Names four calendar spans, ordered from Day (zero) to Year (three).
 */
namespace Obdevel.Calendar;

internal enum CalendarMode
{
    Day,
    Week,
    Month,
    Year,
}
