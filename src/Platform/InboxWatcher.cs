using System.Net.NetworkInformation;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform;

/// <summary>
/// Keeps watch on each account's inbox while the app runs, so a message shows up the moment it lands rather than when you look for
/// it.
///
/// App-wide, not per-window: one instance backs every window and refreshes the shared stores that feed their message and folder lists.
///
/// One watch per account, not one for the app: a session belongs to a server and the credentials of one account.
/// <see cref="AccountStore"/> says when the set changes and this follows, coming up for a new account and dropping one that was removed.
/// </summary>
/// <remarks>
/// Each watch holds one session on the server, examines the inbox and then waits with IMAP's "IDLE" where the server offers it, or
/// polls with "NOOP" where it does not. Whatever it hears is handed on to a refresh of that account's inbox.
/// </remarks>
internal sealed class InboxWatcher
{
    /// <summary>
    /// How long a single IDLE is held before it is ended and started again.
    /// </summary>
    static readonly TimeSpan IdleFor = System.TimeSpan.FromMinutes(9);

    /// <summary>
    /// How long a connection with nothing to say goes between checks, for a server that does not offer the other way of finding out.
    /// </summary>
    static readonly TimeSpan PollEvery = System.TimeSpan.FromMinutes(2);

    /// <summary>
    /// Waited out between something being said to a watch and it hearing about it, so what a change brings together has settled.
    /// </summary>
    static readonly TimeSpan Settle = System.TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long a connection has to have stayed up for its failure to count as a fresh one rather than the next in a run of them.
    /// </summary>
    static readonly TimeSpan Lasting = System.TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long to wait before trying again when a watch keeps failing, or a refresh of what it heard does.
    /// </summary>
    /// <remarks>
    /// Nothing in it was ever supposed to fail, so it retries rather than giving up, and slowly enough that a server answering strangely
    /// is not asked as fast as it can answer. A refused sign-in takes <see cref="RefusedRetryAfter"/> instead.
    /// </remarks>
    static readonly TimeSpan[] RetryAfter = Waits(2, 10, 30, 60, 120, 300);

    /// <summary>
    /// How long to wait between goes at connecting when the server refuses what the account signs in with -- a password that
    /// does not match, an account the server will not sign in at all.
    /// </summary>
    /// <remarks>
    /// Slower than <see cref="RetryAfter"/> because nothing it tries is expected to turn out differently. A changed password ends the
    /// wait early (see <see cref="Watch.CheckSecret"/>).
    /// </remarks>
    static readonly TimeSpan[] RefusedRetryAfter = Waits(60, 300, 900, 1800, 3600);

    /// <summary>The seconds given as the delays a retry waits between.</summary>
    static TimeSpan[] Waits(params int[] seconds) => seconds.Select(s => System.TimeSpan.FromSeconds(s)).ToArray();

    readonly Dictionary<Guid, Watch> watches = new();

    /// <summary>
    /// The one watcher the app uses.
    /// </summary>
    public static InboxWatcher Shared { get; } = new InboxWatcher();

    public InboxWatcher() { }

    DispatcherQueue? dispatcher;

    /// <summary>
    /// How often to look at the clock.
    /// </summary>
    /// <remarks>
    /// A gap of more than four of these between two looks means the machine was asleep.
    /// </remarks>
    static readonly TimeSpan ClockEvery = System.TimeSpan.FromSeconds(15);

    Timer? clock;

    /// <summary>
    /// The last time the clock was looked at, which is what says that two reads a moment apart were not that moment but a sleep.
    /// </summary>
    DateTime lastTick;

    /// <summary>
    /// Whether a catch up across the accounts is already queued, so a burst of triggers asks once rather than once each.
    /// </summary>
    int isCheckQueued;

    /// <summary>
    /// Starts watching, once, on the window's own dispatcher.
    /// </summary>
    public void Start()
    {
        // Start also returns early in screenshot mode. Having a dispatcher is what makes later
        // calls do nothing.
        if (ScreenshotMode.IsOn || dispatcher is not null) return;

        // Captured so that later work on timer and pool threads can get back to the thread that
        // owns the watches and stores.
        dispatcher = DispatcherQueue.GetForCurrentThread();

        // What is watched follows the store's accounts.
        AccountStore.Shared.Changed += (_, _) => Follow();

        // Coming onto a network is when a connection most likely broke, so every watch gets a check at once.
        NetworkChange.NetworkAddressChanged += (_, _) => CheckSoon();

        // A machine waking is not something a watch's own retries and idles would announce: they sleep through it.
        lastTick = DateTime.UtcNow;
        clock = new Timer(_ => OnClock(), null, ClockEvery, ClockEvery);

        Follow();
    }

    /// <summary>
    /// Brings the watches into line with the accounts the store has, bringing a new account's watch up and taking down one whose account
    /// is no longer there -- or is there again under a registration the watch would sign in differently from.
    /// </summary>
    void Follow()
    {
        IReadOnlyList<MailAccount> accounts = AccountStore.Shared.Accounts;

        // A copy is walked, because entries are removed inside the loop.
        foreach ((Guid id, Watch watch) in watches.ToList())
        {
            MailAccount? account = accounts.FirstOrDefault(a => a.Id == id);

            // A watch that would sign in differently is torn down here and rebuilt by the loop
            // below.
            if (account is null || !watch.IsFor(account))
            {
                watch.Stop();
                watches.Remove(id);
            }
            else
            {
                // What the watch was refused for may have been fixed since, and it is asleep over the answer rather than
                // on the network.
                watch.CheckSecret();
            }
        }

        foreach (MailAccount account in accounts.Where(a => !watches.ContainsKey(a.Id)))
        {
            watches[account.Id] = new Watch(this, account);
        }
    }

    /// <summary>
    /// Asks for a check across the accounts when the clock jumped further than it ticks, which is what waking from sleep looks like.
    /// </summary>
    void OnClock()
    {
        DateTime now = DateTime.UtcNow;
        // Ticks come every 15s, so a gap of over 60s between two of them is taken as sleep.
        bool slept = now - lastTick > ClockEvery * 4;
        lastTick = now;

        if (slept) CheckSoon();
    }

    /// <summary>
    /// Wakes every account's watch at once rather than one after the other, because each asks its own server.
    /// </summary>
    void CheckSoon()
    {
        // A burst of triggers before the queued check runs is one check rather than one each.
        if (Interlocked.Exchange(ref isCheckQueued, 1) == 1) return;

        Task.Run(async () =>
        {
            // Let whatever set this off settle before the watches are woken.
            await Task.Delay(TimeSpan.FromSeconds(2));

            // Cleared before the watches are woken, so a trigger arriving while they run queues a
            // further check.
            Interlocked.Exchange(ref isCheckQueued, 0);

            dispatcher?.TryEnqueue(() =>
            {
                foreach (Watch watch in watches.Values)
                {
                    watch.Check();
                }
            });
        });
    }

    /// <summary>
    /// Brings an account's inbox up to date on the dispatcher's thread and reports whether it got there.
    /// </summary>
    /// <remarks>
    /// Where there is no dispatcher to ask, it reports success, since there is nothing to refresh and nothing to retry.
    /// </remarks>
    Task<bool> Refresh(Guid id)
    {
        // The stores are refreshed on the thread that owns them, so the work is queued there and its result handed back.
        TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // The refresh counts as done when there is no dispatcher or the queue refuses the work.
        // The != true covers both.
        if (dispatcher?.TryEnqueue(async () =>
        {
            try
            {
                done.TrySetResult(await RefreshHere(id));
            }
            catch (Exception)
            {
                // Reported as not done, so the watch tries again later (see Watch.Deliver).
                done.TrySetResult(false);
            }
        }) != true)
        {
            // Reported as done rather than failed, so Deliver does not keep retrying work that
            // cannot be queued.
            done.TrySetResult(true);
        }

        return done.Task;
    }

    /// <summary>
    /// The part <see cref="Refresh"/> asked the thread for, reporting whether the inbox was brought up to date.
    /// </summary>
    static async Task<bool> RefreshHere(Guid id)
    {
        MailAccount? account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == id);

        // An account removed meanwhile counts as done, so its watch does not retry.
        if (account is null) return true;

        // The inbox as the mailbox listing knows it, if it has been listed yet.
        string? heard = MailboxStore.Shared.Mailboxes(id).FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path;

        // Not listed yet: list the mailboxes first so the inbox can be found.
        if (heard is null)
        {
            await MailboxStore.Shared.Refresh(account);
        }

        // Falls back to the name "INBOX" when the listing still has no inbox role.
        string path = heard ?? MailboxStore.Shared.Mailboxes(id).FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path
            ?? "INBOX";

        await MessageStore.Shared.Refresh(account, path);

        // Already listed: bring the mailbox listing up to date behind the inbox's messages, so the inbox never waits on it.
        if (heard is not null)
        {
            await MailboxStore.Shared.Refresh(account);
        }

        // Success is whatever the message store last recorded for this mailbox, not whether the
        // awaits threw.
        return MessageStore.Shared.Failure(id, path) is null;
    }

    /// <summary>
    /// One account's watch: a connection held on its inbox, and a loop that hands what the connection hears on to a refresh.
    /// </summary>
    sealed class Watch
    {
        readonly InboxWatcher owner;
        readonly MailAccount account;

        volatile bool isStopped;

        /// <summary>Whether the connection is up and examining the inbox.</summary>
        volatile bool isUp;

        /// <summary>Whether the watch is waiting out a refused sign-in.</summary>
        volatile bool isRefused;

        /// <summary>The password the last sign-in was tried with, which says whether it has changed since.</summary>
        volatile string? triedSecret;

        bool hasSecret;
        bool hasSignedIn;

        /// <summary>Released each time there is something for <see cref="Deliver"/> to refresh.</summary>
        readonly SemaphoreSlim news = new(0);

        /// <summary>Cancelled to cut a wait short.</summary>
        CancellationTokenSource wake = new();

        public Watch(InboxWatcher owner, MailAccount account)
        {
            this.owner = owner;
            this.account = account;

            // Both loops run on the pool for the life of the watch. They end only through Stop.
            _ = Task.Run(Run);
            _ = Task.Run(Deliver);
        }

        /// <summary>
        /// Whether this watch signs in the way the given account would.
        /// </summary>
        public bool IsFor(MailAccount other) =>
            account.Username == other.Username
            && account.Incoming == other.Incoming
            && account.SignsInWithProvider == other.SignsInWithProvider;

        public void Stop()
        {
            isStopped = true;
            Wake();
            // Releases Deliver from its WaitAsync so that it sees the stop and returns.
            news.Release();
        }

        /// <summary>
        /// Cuts the current wait short, unless the watch is waiting out a refused sign-in.
        /// </summary>
        public void Check()
        {
            // A refused sign-in is woken only by CheckSecret, so network changes and waking from
            // sleep do not hurry its long wait.
            if (!isRefused) Wake();
        }

        /// <summary>
        /// Cuts a refused sign-in's wait short once the password is no longer the one that was refused.
        /// </summary>
        public void CheckSecret()
        {
            if (isRefused && Keychain.Get(AccountStore.SecretAccount(account)) != triedSecret) Wake();
        }

        void Wake()
        {
            // The new source is swapped in before the old one is cancelled, so a wait that starts
            // after this call gets a fresh token and is not ended by the cancel.
            Interlocked.Exchange(ref wake, new CancellationTokenSource()).Cancel();
        }

        /// <summary>Waits for the given time, or until woken.</summary>
        static async Task Pause(TimeSpan time, CancellationToken woken)
        {
            try
            {
                await Task.Delay(time, woken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Keeps the connection up until the watch is stopped, waiting between goes after each time it drops.
        /// </summary>
        async Task Run()
        {
            int failures = 0;
            int refusals = 0;

            while (true)
            {
                // The token is read before the stop check, so a Stop that lands after this line
                // still cancels whatever wait this pass goes on to.
                CancellationToken woken = Volatile.Read(ref wake).Token;

                if (isStopped) return;

                long started = Environment.TickCount64;
                // Reset on each attempt, so the refusal test in the catch judges only this one.
                hasSecret = hasSignedIn = false;
                bool refused = false;

                try
                {
                    await WatchInbox();
                }
                catch (Exception e)
                {
                    // Refused rather than failed: the server answered, and turned down what the account signs in with.
                    refused = e is AccountException failure
                        && !failure.IsConnectionFailure
                        && (failure.IsAuthenticationFailure || !hasSecret);
                }

                // Cleared before any wait, so Deliver stops asking for retries while nothing is
                // connected.
                isUp = false;

                // Refusals count again from the first delay only once a sign-in has got through,
                // not after other failures.
                if (hasSignedIn) refusals = 0;

                if (refused)
                {
                    isRefused = true;
                    // Takes the current token, so only a wake from here on cuts the refused wait
                    // short.
                    woken = Volatile.Read(ref wake).Token;

                    // A password changed while signing in is tried again at once.
                    if (!isStopped && Keychain.Get(AccountStore.SecretAccount(account)) == triedSecret)
                    {
                        // Successive refusals wait 60s, 300s, 900s, 1800s, then 3600s for every
                        // one after that, until a sign-in gets through.
                        await Pause(RefusedRetryAfter[Math.Min(refusals++, RefusedRetryAfter.Length - 1)], woken);
                    }

                    isRefused = false;
                }
                else
                {
                    // A connection that stayed up a while starts the backoff over.
                    if (Environment.TickCount64 - started > Lasting.TotalMilliseconds) failures = 0;

                    // The first failure waits 2s and the sixth or any later one waits 300s. An
                    // attempt that lasted over a minute goes back to 2s.
                    await Pause(RetryAfter[Math.Min(failures++, RetryAfter.Length - 1)], woken);
                }
            }
        }

        /// <summary>
        /// Signs in, examines the inbox and waits on it, telling <see cref="Deliver"/> whenever the server says something.
        /// </summary>
        async Task WatchInbox()
        {
            // Read before and again after Require, so that once Require returns triedSecret
            // matches what the keychain holds. CheckSecret compares against it.
            triedSecret = Keychain.Get(AccountStore.SecretAccount(account));
            string secret = await MailAuth.Require(account);
            triedSecret = Keychain.Get(AccountStore.SecretAccount(account));
            // From here on a failure is not taken as a refusal for lack of a password (see the
            // catch in Run).
            hasSecret = true;

            await using ImapSession session = await ImapSession.Open(account.Incoming, account.Username, secret);

            // Set once the session is open, which lets Run start the refusal backoff over.
            hasSignedIn = true;

            // EXAMINE opens the inbox read-only, so watching never changes flags on the server.
            if (!(await session.Run("EXAMINE INBOX")).Ok) throw AccountException.UnexpectedResponse("IMAP");

            isUp = true;
            Tell();

            bool idles = session.Capabilities.Contains("IDLE");

            while (true)
            {
                CancellationToken woken = Volatile.Read(ref wake).Token;

                if (isStopped) break;

                if (idles)
                {
                    // A server that stops answering IDLE is polled from then on.
                    idles = (await session.Idle(IdleFor, woken)).HasValue;

                    if (idles)
                    {
                        Tell();
                        // Keeps a chatty server from ending IDLE and starting it again faster than
                        // once a second.
                        await Task.Delay(Settle);
                    }
                }
                else
                {
                    await Pause(PollEvery, woken);

                    if (!(await session.Run("NOOP")).Ok) throw AccountException.UnexpectedResponse("IMAP");

                    Tell();
                }
            }
        }

        void Tell()
        {
            news.Release();
        }

        /// <summary>
        /// Refreshes the account's inbox each time there is news, folding news that arrives together into one refresh and trying again
        /// later when a refresh fails.
        /// </summary>
        async Task Deliver()
        {
            int failures = 0;

            while (true)
            {
                await news.WaitAsync();

                // A stopped watch skips the settle and goes straight to returning.
                if (!isStopped) await Task.Delay(Settle);

                // Drains what was released during the settle, so a burst of news becomes one
                // refresh.
                while (news.Wait(0)) { }

                if (isStopped) return;

                if (await owner.Refresh(account.Id))
                {
                    failures = 0;
                }
                else
                {
                    // Pre-increment means the first failed refresh waits 10s rather than 2s, and
                    // later ones are capped at 300s.
                    await Task.Delay(RetryAfter[Math.Min(++failures, RetryAfter.Length - 1)]);

                    // News is asked for again only while the connection is up. Otherwise the next
                    // connection's own Tell brings the refresh.
                    if (isUp) Tell();
                }
            }
        }
    }
}
