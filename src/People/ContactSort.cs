namespace Obdevel.People;

/// <summary>
/// Which option orders the contact list.
/// </summary>
internal enum ContactSort
{
    /// <summary>First Name.</summary>
    FirstName,
    /// <summary>Last Name.</summary>
    LastName,
    /// <summary>Recent.</summary>
    Recent,
}
