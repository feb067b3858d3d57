/*
 * Names twenty-two symbols with implicit values from zero, so inserting a member shifts every
 * later value.
 */
namespace Obdevel.People;

/// <summary>
/// The symbols the contacts view draws.
/// </summary>
internal enum ContactSymbol
{
    Person2,
    Star,
    StarFill,
    ArrowUpMessage,
    Clock,
    Envelope,
    TrayFull,
    SidebarLeft,
    Plus,
    ArrowUpArrowDown,
    Magnifier,
    Pencil,
    PersonBadgePlus,
    Ellipsis,
    Photo,
    XMark,
    Checkmark,
    ChevronUpDown,
    ArrowUp,
    ArrowDown,
    Return,
    DeleteLeft,
}
