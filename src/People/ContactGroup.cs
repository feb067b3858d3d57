/*
 * Declares six contact groups; All is zero and so the default.
 */
namespace Obdevel.People;

internal enum ContactGroup
{
    All,
    Starred,
    Frequent,
    Recent,
    FromMail,
    Obdevel,
}
