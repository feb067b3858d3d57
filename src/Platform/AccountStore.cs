using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Platform;

/// <summary>
/// The accounts shown in the sidebar, persisted as a name plus where mail is
/// fetched from and sent through. Passwords never enter this store — they live
/// in the OS keychain under <see cref="SecretAccount(MailAccount)"/>. The list is
/// kept as a JSON blob under one settings key, written on every change.
/// </summary>
internal sealed class AccountStore
{
	/// <summary>
	/// Accounts are saved as a JSON list under this key. An unreadable value is copied to this key
	/// plus ".unreadable".
	/// </summary>
	private const string DefaultsKey = "mailAccounts";

	/// <summary>What the store is busy doing, if anything. The form shows this
	/// instead of its button and greys itself out — two saves at once would race
	/// to write the same keychain entry.</summary>
	public enum ActivityKind { SigningIn, CheckingIncoming, CheckingOutgoing }

	/// <summary>
	/// Enums are written as their names rather than numbers, so stored accounts still read back if
	/// the enum members are reordered.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
	};

	// After Json: static fields start in the order they are written, and the constructor reads the accounts with it.
	public static AccountStore Shared { get; } = new AccountStore();

	private CancellationTokenSource signInCancel;
	private bool signInCancelledByPerson;

	private AccountStore()
	{
		try
		{
			string data = AppSettings.GetString(DefaultsKey);
			if (data != null)
			{
				// A stored "null" deserializes to null and leaves the list empty rather than
				// failing.
				var saved = JsonSerializer.Deserialize<List<MailAccount>>(data, Json);
				if (saved != null)
				{
					accounts.AddRange(saved);
				}
			}
		}
		catch (Exception)
		{
			// An unreadable value is backed up before being dropped, so the
			// accounts can still be recovered.
			string bad = AppSettings.GetString(DefaultsKey);
			if (bad != null)
			{
				AppSettings.SetString(DefaultsKey + ".unreadable", bad);
			}
		}
	}

	public IReadOnlyList<MailAccount> Accounts => accounts;

	/// <summary>Non-null while a connection is being made.</summary>
	public ActivityKind? Activity { get; private set; }

	/// <summary>Which provider the "signing in" screen names, so it need not
	/// re-derive the provider from the address. Null outside the sign-in flow
	/// and for server-password accounts.</summary>
	public MailProvider? SigningIn { get; private set; }

	/// <summary>Why the last sign-in or check failed — the server's own wording,
	/// turned into sentences — or null.</summary>
	public string ErrorMessage { get; private set; }

	/// <summary>
	/// Bumped on each failure, so a second failure with the same message still
	/// reads as a new one to the account form.
	/// </summary>
	public int FailureCount { get; private set; }

	public bool IsBusy => Activity != null;

	public event EventHandler Changed;

	/// <summary>
	/// The order of this list is the sidebar order. Reorder rewrites it and Add appends to it.
	/// </summary>
	private readonly List<MailAccount> accounts = new List<MailAccount>();

	// MARK: - Adding

	/// <summary>Clear <see cref="ErrorMessage"/> and notify — a form calls this when
	/// its text changes, so subsequent field-level errors start fresh.</summary>
	public void ClearError()
	{
		if (ErrorMessage != null)
		{
			ErrorMessage = null;
			Notify();
		}
	}

	/// <summary>
	/// Connect using a typed email + password (IMAP/SMTP). Both servers are
	/// checked by signing in to them, so an account that passes here fetches and
	/// sends. On success the account is saved with its guessed or chosen servers;
	/// <see cref="ErrorMessage"/> carries the reason otherwise.
	/// </summary>
	public async Task<bool> Connect(AccountDraft draft)
	{
		// While a check is running, a second Connect returns false at once, without setting an
		// error or notifying.
		if (IsBusy) return false;
		ErrorMessage = null;
		string email = draft.CleanEmail;
		string username = draft.CleanUsername;
		string password = draft.CleanPassword;
		try
		{
			if (!ServerDiscovery.IsValidEmail(email))
			{
				throw AccountException.InvalidEmail();
			}
			// The duplicate check runs before any server is contacted, so an address that already
			// exists fails without a network round trip.
			CheckNotDuplicate(email);

			// In screenshot mode no server is contacted. Timed pauses stand in for the two checks
			// so the progress states still show.
			if (ScreenshotMode.IsOn)
			{
				SetActivity(ActivityKind.CheckingIncoming);
				await Task.Delay(1200);
				SetActivity(ActivityKind.CheckingOutgoing);
				await Task.Delay(900);
				var simulatedAccount = new MailAccount(Guid.NewGuid(), email, draft.Provider,
					username, draft.Incoming, draft.Outgoing, null);
				ScreenshotMode.SeedAdded(simulatedAccount);
				Add(simulatedAccount, password);
				return true;
			}

			SetActivity(ActivityKind.CheckingIncoming);
			await MailServerProbe.VerifyImap(draft.Incoming, username, password);
			SetActivity(ActivityKind.CheckingOutgoing);
			await MailServerProbe.VerifySmtp(draft.Outgoing, username, password);

			Add(new MailAccount(Guid.NewGuid(), email, draft.Provider, username,
				draft.Incoming, draft.Outgoing, null), password);
			return true;
		}
		catch (AccountException problem) when (problem.Reason is { } reason && MailServerProbe.SaysImapIsOff(reason))
		{
			Fail(AccountException.ImapTurnedOff(draft.Provider));
			return false;
		}
		catch (AccountException problem) when (problem.IsAuthenticationFailure && draft.Provider == MailProvider.Google)
		{
			Fail(AccountException.GoogleAppPasswordRejected());
			return false;
		}
		catch (AccountException problem)
		{
			Fail(problem);
			return false;
		}
		catch (Exception)
		{
			// Any exception that is not an AccountException is reported as a connection failure to
			// the incoming host.
			Fail(AccountException.CannotConnect(draft.Incoming.Host));
			return false;
		}
	}

	/// <summary>
	/// Add a Google or Microsoft account by asking that company who it is, rather
	/// than by sending the user to their server settings. The browser signs the
	/// user in, this stores a token rather than the password, and IMAP and SMTP
	/// answer in XOAUTH2.
	/// </summary>
	public async Task<bool> SignIn(AccountDraft draft)
	{
		if (IsBusy) return false;
		ErrorMessage = null;
		if (!OAuthSignIn.IsConfigured(draft.Provider))
		{
			Fail(AccountException.SignInNotConfigured(draft.Provider));
			return false;
		}

		// The address to account for, if the screen already has one. Checking for
		// a duplicate here, before the browser opens, is what turns a second
		// attempt at an existing account into a message rather than another
		// sign-in.
		string email = draft.CleanEmail;
		try
		{
			if (email.Length > 0) { CheckNotDuplicate(email); }

			signInCancelledByPerson = false;
			signInCancel = new CancellationTokenSource();
			SetActivity(ActivityKind.SigningIn, draft.Provider);
			var result = await OAuthSignIn.SignIn(draft.Provider, email.Length > 0 ? email : null,
				signInCancel.Token);
			// Checked again after the browser returns, because the person may sign in as a
			// different address than the one typed, or with none typed.
			CheckNotDuplicate(result.Email);

			// Value assumes only providers with known servers reach here. For any other provider
			// it throws, and the general catch reports that as a connection failure.
			var (incoming, outgoing) = MailProviders.Servers(draft.Provider).Value;
			var account = new MailAccount(Guid.NewGuid(), result.Email, draft.Provider,
				result.Email, incoming, outgoing, true);

			if (ScreenshotMode.IsOn)
			{
				ScreenshotMode.SeedAdded(account);
				Add(account, result.RefreshToken);
				return true;
			}

			// AccessToken may hand back a rotated refresh token through the callback. The latest
			// one is what gets stored.
			string refreshToken = result.RefreshToken;
			string secret = MailAuth.FromToken(await OAuthSignIn.AccessToken(draft.Provider, refreshToken,
				next => refreshToken = next));
			SetActivity(ActivityKind.CheckingIncoming);
			await MailServerProbe.VerifyImap(incoming, result.Email, secret);
			SetActivity(ActivityKind.CheckingOutgoing);
			await MailServerProbe.VerifySmtp(outgoing, result.Email, secret);
			Add(account, refreshToken);
			return true;
		}
		catch (AccountException) when (signInCancelledByPerson)
		{
			EndCancelledSignIn();
			return false;
		}
		catch (AccountException problem) when (problem.Reason is { } reason && MailServerProbe.SaysImapIsOff(reason))
		{
			// The account exists but IMAP is turned off for it.
			Fail(AccountException.ImapTurnedOff(draft.Provider));
			return false;
		}
		catch (AccountException problem)
		{
			Fail(problem);
			return false;
		}
		catch (Exception)
		{
			Fail(AccountException.CannotConnect(draft.Provider == MailProvider.Google
				? "accounts.google.com" : "login.microsoftonline.com"));
			return false;
		}
		finally
		{
			// One sign-in at a time, so this can never cancel someone else's.
			signInCancel?.Dispose();
			signInCancel = null;
		}
	}

	/// <summary>
	/// The person abandoned the sign-in and Obdevel stopped the wait. Says nothing —
	/// silence is the right answer to someone deciding not to continue — and the
	/// busy state is cleared so the sidebar buttons work again.
	/// </summary>
	public void CancelSignIn()
	{
		// Does nothing unless a sign-in is waiting, which makes a late or repeated cancel
		// harmless.
		if (Activity != ActivityKind.SigningIn || signInCancel == null) return;
		signInCancelledByPerson = true;
		signInCancel.Cancel();
	}

	/// <summary>
	/// Ends a sign-in the person cancelled: the account was never modified, so
	/// the busy state is cleared without an error.
	/// </summary>
	private void EndCancelledSignIn()
	{
		signInCancelledByPerson = false;
		Activity = null;
		SigningIn = null;
		Notify();
	}

	/// <summary>Sign an existing account in again when its grant stops working —
	/// almost always because its password was changed, which revokes every
	/// application password there is. The account keeps its folders, its label and
	/// its place in the order; only the grant is replaced.</summary>
	public async Task<bool> SignInAgain(MailAccount account)
	{
		if (IsBusy || !OAuthSignIn.IsConfigured(account.Provider)) return false;
		ErrorMessage = null;
		try
		{
			signInCancelledByPerson = false;
			signInCancel = new CancellationTokenSource();
			SetActivity(ActivityKind.SigningIn, account.Provider);
			var result = await OAuthSignIn.SignIn(account.Provider, account.Email,
				signInCancel.Token);
			// Addresses are compared without regard to case, matching the duplicate check.
			if (!string.Equals(result.Email, account.Email, StringComparison.OrdinalIgnoreCase))
			{
				// Signing in as someone else would quietly replace this account's mail among the others.
				throw new AccountException(
					$"You signed in as {result.Email}. Sign in as {account.Email} to keep this account.");
			}
			string refreshToken = result.RefreshToken;
			string secret = MailAuth.FromToken(await OAuthSignIn.AccessToken(account.Provider, refreshToken,
				next => refreshToken = next));
			SetActivity(ActivityKind.CheckingIncoming);
			// Only the incoming server is checked here.
			await MailServerProbe.VerifyImap(account.Incoming, account.Username, secret);

			// The secret is written only after the IMAP check passes, so a failed re-sign-in
			// leaves the old grant in place.
			Keychain.Set(SecretAccount(account), refreshToken);
			// An account removed while the browser was open is not re-added. Only the keychain
			// entry is written.
			int? at = accounts.FindIndex(a => a.Id == account.Id) is { } i && i >= 0 ? i : null;
			if (at is { } k) { accounts[k] = accounts[k] with { SignsInWithProvider = true }; }
			Save();
			Activity = null;
			SigningIn = null;
			Notify();
			return true;
		}
		catch (AccountException) when (signInCancelledByPerson)
		{
			// No notify-with-error: the account was never modified, so there is nothing
			// to surface.
			EndCancelledSignIn();
			return false;
		}
		catch (AccountException problem)
		{
			Fail(problem);
			return false;
		}
		catch (Exception)
		{
			Fail(AccountException.CannotConnect(account.Provider == MailProvider.Google
				? "accounts.google.com" : "login.microsoftonline.com"));
			return false;
		}
		finally
		{
			// One sign-in at a time, so this can never cancel someone else's.
			signInCancel?.Dispose();
			signInCancel = null;
		}
	}

	/// <summary>Name or rename an account — how one person tells their own
	/// addresses apart.</summary>
	public void SetLabel(MailAccount account, string label)
	{
		int at = accounts.FindIndex(a => a.Id == account.Id);
		if (at < 0) return;
		accounts[at] = accounts[at] with { Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim() };
		Save();
		Notify();
	}

	/// <summary>
	/// Save new server settings or password for an account. The probe has to pass
	/// before anything is written — a wrong password typed into settings must not
	/// silently replace the one that was working.
	/// </summary>
	public async Task<bool> UpdateSignIn(MailAccount account, string username, string password,
		ServerConfig incoming, ServerConfig outgoing)
	{
		if (IsBusy) return false;
		ErrorMessage = null;
		// An empty password means the stored secret is kept and checked again. Spaces are removed
		// from a typed one. If nothing is stored, an empty string is tried.
		string secret = string.IsNullOrEmpty(password) ? Keychain.Get(SecretAccount(account)) ?? "" : password.Replace(" ", "");
		// A blank username falls back to the account's email address.
		username = string.IsNullOrWhiteSpace(username) ? account.Email : username.Trim();
		try
		{
			SetActivity(ActivityKind.CheckingIncoming);
			await MailServerProbe.VerifyImap(incoming, username, secret);
			SetActivity(ActivityKind.CheckingOutgoing);
			await MailServerProbe.VerifySmtp(outgoing, username, secret);

			Keychain.Set(SecretAccount(account), secret);
			int at = accounts.FindIndex(a => a.Id == account.Id);
			if (at >= 0) { accounts[at] = accounts[at] with { Username = username, Incoming = incoming, Outgoing = outgoing }; }
			Save();
			Activity = null;
			Notify();
			return true;
		}
		catch (AccountException problem) when (problem.IsAuthenticationFailure && account.Provider == MailProvider.Google)
		{
			Fail(AccountException.GoogleAppPasswordRejected());
			return false;
		}
		catch (AccountException problem) { Fail(problem); return false; }
		catch (Exception) { Fail(AccountException.CannotConnect(incoming.Host)); return false; }
	}

	// MARK: - Changing

	public void Remove(MailAccount account)
	{
		// Removing an account here should remove its link to Obdevel at the
		// provider too, not merely forget one half of it. Skipped in the
		// screenshot session, which must not sign anyone out of anything.
		if (account.SignsInWithProvider == true && !ScreenshotMode.IsOn)
		{
			// The stored secret here is the refresh token, and it is revoked before it is deleted
			// below.
			string secret = Keychain.Get(SecretAccount(account));
			if (secret != null)
			{
				OAuthSignIn.Revoke(account.Provider, secret);
			}
		}
		// Setting null clears the keychain entry. It runs for every account, whether it signs in
		// with a provider or with a password.
		Keychain.Set(SecretAccount(account), null);
		accounts.RemoveAll(a => a.Id == account.Id);
		MailboxStore.Shared.Forget(account.Id);
		MessageStore.Shared.Forget(account.Id);
		Save();
		Notify();
	}

	public void Reorder(IReadOnlyList<Guid> ids)
	{
		// Unknown ids are dropped and repeats collapse to one. Accounts not named keep their
		// relative order at the end. For example, with stored order A,B,C and ids [C,X,C], the new
		// order is C,A,B.
		var ordered = ids.Select(id => accounts.FirstOrDefault(a => a.Id == id)).OfType<MailAccount>().Distinct().ToList();
		ordered.AddRange(accounts.Where(a => !ordered.Contains(a)));
		// If the order is unchanged, nothing is saved and listeners are not notified.
		if (ordered.Select(a => a.Id).SequenceEqual(accounts.Select(a => a.Id))) return;
		accounts.Clear();
		accounts.AddRange(ordered);
		Save();
		Notify();
	}

	// MARK: - Helpers

	private void SetActivity(ActivityKind? activity, MailProvider? provider = null)
	{
		Activity = activity;
		SigningIn = provider;
		Notify();
	}

	private void CheckNotDuplicate(string email)
	{
		if (accounts.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
		{
			throw AccountException.Duplicate(email);
		}
	}

	private void Add(MailAccount account, string secret)
	{
		Keychain.Set(SecretAccount(account), secret);
		accounts.Add(account);
		Save();
		Activity = null;
		SigningIn = null;
		Notify();
	}

	private void Fail(Exception problem)
	{
		Activity = null;
		SigningIn = null;
		ErrorMessage = problem.Message;
		// Counting failures lets the form react to a repeated identical message.
		FailureCount++;
		Notify();
	}

	private void Save()
	{
		// Write failures are swallowed, so the list in memory can differ from what is stored until
		// the next successful save.
		try { AppSettings.SetString(DefaultsKey, JsonSerializer.Serialize(accounts, Json)); }
		catch (Exception) { }
	}

	private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// The upper-case id gives the same keychain name from run to run.
	/// </summary>
	public static string SecretAccount(MailAccount account) =>
		"mail-account." + account.Id.ToString().ToUpperInvariant();
}
