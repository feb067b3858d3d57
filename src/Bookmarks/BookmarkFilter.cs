/*
 * Declares three bookmark filter choices, with All as the default value.
 */
namespace Obdevel.Bookmarks;

internal enum BookmarkFilter
{
    All,
    Links,
    Emails
}
