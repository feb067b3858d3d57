using System;
using System.Text.Json;

namespace Obdevel.Platform;

/// <summary>
/// A thrown account problem that talks to the person. <see cref="Exception.Message"/>
/// is always ready to show.
/// </summary>
internal sealed class AccountException : Exception
{
    /// <summary>
    /// Message is always shown to the person. Reason holds the server's own words, or null.
    /// </summary>
    public AccountException( string message, string? reason = null ) : base( message )
    {
        Reason = reason;
    }

    /// <summary>What the server said, when it said something worth adding.</summary>
    public string? Reason { get; }

    /// <summary>
    /// The server received a sign-in and rejected it — the one failure that
    /// means the stored password has stopped working and a sync should ask for
    /// it again. Every other problem is not the password's doing, and asking
    /// for a new one would send someone off to reinstate an app password whose
    /// real fault might be IMAP turned off or the server unreachable.
    /// </summary>
    public bool IsAuthenticationFailure { get; private init; }

    /// <summary>
    /// Reading mail failed over a connection that might work again: the wire
    /// dropped, the timeout expired, or the server went quiet. A sign-in
    /// rejection, a misconfiguration, and a sending failure are <i>not</i>
    /// this, and retrying them just wastes a window before saying it again.
    /// </summary>
    public bool IsConnectionFailure { get; private init; }

    public static AccountException InvalidEmail() =>
        new( "Enter a full email address, like you@example.com." );

    public static AccountException Duplicate( string email ) =>
        new( $"{email} is already added." );

    /// <summary>
    /// This is the only factory that marks a connection failure, so a retry can tell it apart from
    /// other problems.
    /// </summary>
    public static AccountException CannotConnect( string host ) =>
        new( $"Couldn't connect to {host}. Check the server and your connection." ) { IsConnectionFailure = true };

    public static AccountException UnexpectedResponse( string server ) =>
        new( $"The {server} server responded in a way Obdevel.email doesn't understand." );

    public static AccountException SignInNotConfigured( MailProvider provider ) =>
        new( $"{MailProviders.Name( provider )} sign-in isn't available in this build yet." );

    public static AccountException GoogleAppPasswordRejected() =>
        new( "Google didn't accept that. Use an app password, not your Google password, and check 2-Step Verification is on." );

    /// <summary>
    /// The only factory that sets IsAuthenticationFailure. With no reason, it falls back to a
    /// generic email-and-password message.
    /// </summary>
    public static AccountException AuthenticationFailed( string server, string? reason ) =>
        new( reason != null
                 ? $"The {server} server didn't accept the sign-in. It said: {reason}"
                 : $"The {server} server didn't accept that email and password.",
             reason )
            { IsAuthenticationFailure = true };

    /// <summary>
    /// IMAP isn't switched on for the account, and the servers don't give a
    /// consistent code for it, so where we know a provider it gets its own
    /// instruction.
    /// </summary>
    public static AccountException ImapTurnedOff( MailProvider provider ) =>
        new( provider switch
        {
            MailProvider.Zoho =>
                "IMAP is turned off for this Zoho account, so mail apps can't sign in. In Zoho Mail, open Settings, then Mail Accounts, turn on IMAP Access, and try again.",
            MailProvider.Google =>
                "IMAP is turned off for this Gmail account, so mail apps can't sign in. In Gmail's settings, under Forwarding and POP/IMAP, enable IMAP, and try again.",
            MailProvider.Other =>
                "IMAP is turned off for this account, so mail apps can't sign in. Turn on IMAP access in your mail's settings, and try again.",
            _ => $"IMAP is turned off for this {MailProviders.Name( provider )} account, so mail apps can't sign in. Turn on IMAP access in {MailProviders.Name( provider )}'s mail settings, and try again.",
        } );
}
