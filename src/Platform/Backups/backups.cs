/*
 * Lets this PC and another device on the same local network pair through a short code and move a
 * backup over a direct TCP connection. LinkHost opens a listener on a free port and advertises it
 * through Bonjour under the code's random session name. The first connection that proves it holds
 * the code claims the link. It then either pulls a freshly made backup or pushes one to keep for
 * Restore. Every message is length-prefixed and sealed under a key derived from the code's secret.
 * State changes happen on the captured UI dispatcher, and each change raises Changed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform.Backups
{
    internal static class DeviceMove
    {
        public const string ServiceType = "_obdevel-move._tcp";
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes, the largest body Receive will accept by default.
        /// </summary>
        public const int MaxSize = 512 * 1024 * 1024;

        /// <summary>
        /// These fixed messages are compared byte for byte after opening, so both devices must use
        /// exactly these strings.
        /// </summary>
        public static readonly byte[] Hello = Encoding.UTF8.GetBytes("obdevel-move 1 hello");
        public static readonly byte[] Done = Encoding.UTF8.GetBytes("obdevel-move 1 done");
        public static readonly byte[] Pull = Encoding.UTF8.GetBytes("obdevel-move 1 pull");
        public static readonly byte[] Push = Encoding.UTF8.GetBytes("obdevel-move 1 push");
        public const string WrongCode = "That code doesn't match the one on this PC. Scan the code it's showing now.";

        public const string Interrupted = "The connection to the other device was lost. Try again.";
        public const string TooLarge = "What was sent is too large to be a Obdevel backup.";

        /// <summary>
        /// Serialized as JSON and sent once a link is made, for example
        /// {"name":"DESK","canSend":true}.
        /// </summary>
        internal sealed class LinkInfo
        {
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("canSend")] public bool CanSend { get; set; }
        }

        /// <summary>
        /// Everything that passes between the two devices is sealed with a key made from the pairing code.
        /// </summary>
        public static byte[] Seal(byte[] data, Code code) => Crypto.Seal(data, code.Key);
        /// <summary>
        /// Any CryptographicException from Crypto.Open is reported as a wrong code, so a mismatched
        /// key and damaged data look the same to the user.
        /// </summary>
        public static byte[] Open(byte[] data, Code code)
        {
            try { return Crypto.Open(data, code.Key); }
            catch (CryptographicException) { throw new BackupException(WrongCode); }
        }

        internal sealed class Code
        {
            public string Session { get; }
            public byte[] Secret { get; }
            private Code(string session, byte[] secret) { Session = session; Secret = secret; }

            /// <summary>
            /// The session is 8 random bytes written as 16 lowercase hex characters, and the secret
            /// is 32 random bytes.
            /// </summary>
            public static Code Make() => new(
                Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                RandomNumberGenerator.GetBytes(32));

            /// <summary>
            /// The payload is 8 + 32 = 40 bytes. That encodes to 56 base64 characters, or 54 once
            /// the "==" padding is trimmed, after the "OBDEVEL1." prefix.
            /// </summary>
            public string Payload => "OBDEVEL1." + Base64Url(Convert.FromHexString(Session).Concat(Secret).ToArray());
            /// <summary>
            /// Key and BackupPassword both come from Secret through HKDF-SHA256 with an empty salt
            /// but different info strings. They are therefore distinct, yet the scanning device can
            /// rebuild both from the payload alone.
            /// </summary>
            public byte[] Key => HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret, 32, Array.Empty<byte>(), Encoding.UTF8.GetBytes("obdevel-move envelope"));
            public string BackupPassword => Convert.ToBase64String(HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret, 32, Array.Empty<byte>(), Encoding.UTF8.GetBytes("obdevel-move secrets")));
            /// <summary>
            /// Uses the URL-safe alphabet so the payload can travel in a scanned code without
            /// escaping.
            /// </summary>
            private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }

    /// <summary>
    /// Publishes this PC as reachable, locally, under a generated pairing code, and carries a backup to the device that scans it.
    /// </summary>
    internal sealed class LinkHost
    {
        public static LinkHost Shared { get; } = new();
        /// <summary>
        /// A successful run goes Preparing, Waiting, Linked, then Sending and Sent or Receiving and
        /// Received. Restoring is set by Restore, and Failed by Fail.
        /// </summary>
        public enum Phase { Preparing, Waiting, Linked, Sending, Sent, Receiving, Received, Restoring, Failed }

        public DeviceMove.Code Code { get; private set; } = DeviceMove.Code.Make();
        public Phase State { get; private set; } = Phase.Preparing;
        public string Problem { get; private set; }
        public bool CanSend { get; } = true;
        public BackupFile Received { get; private set; }

        public event EventHandler Changed;
        /// <summary>
        /// Identifies the current pairing round. Restart replaces it, so Serve tasks that captured
        /// an older value stop at their next Advance.
        /// </summary>
        private Guid session = Guid.NewGuid();

        private readonly Bonjour bonjour = new();
        private System.Net.Sockets.TcpListener listener;
        private System.Threading.CancellationTokenSource stopping;
        private DispatcherQueue dispatcher;
        /// <summary>
        /// The Guid of the connection holding the link. Serve sets it only while it is null, so
        /// each session has at most one linked connection.
        /// </summary>
        private Guid? linked;

        /// <summary>
        /// In screenshot mode no listener exists, so the Waiting state alone counts as running.
        /// </summary>
        public bool IsRunning => listener != null || (ScreenshotMode.IsOn && State == Phase.Waiting);

        public void Start()
        {
            if (listener != null) return;
            // The dispatcher is taken from the thread making the first call. If Start runs where
            // none exists, OnUi always yields false and no connection can ever link.
            dispatcher ??= DispatcherQueue.GetForCurrentThread();
            if (ScreenshotMode.IsOn) { Set(Phase.Waiting); return; }
            try
            {
                // Port 0 lets the system choose a free port. DualMode lets the IPv6 socket accept
                // IPv4 clients as well.
                var tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Any, 0);
                tcp.Server.DualMode = true;
                tcp.Start();
                listener = tcp;
                stopping = new System.Threading.CancellationTokenSource();

                var port = ((System.Net.IPEndPoint)tcp.LocalEndpoint).Port;
                if (!bonjour.Register(Code.Session, port))
                {
                    Fail("This PC couldn't make itself findable on the local network. " +
                         "Link Device needs Windows 10 version 1809 or later, and Wi-Fi or a network cable.");
                    return;
                }
                Set(Phase.Waiting);
                // The accept loop runs unawaited. It ends when stopping is cancelled.
                _ = Accept(tcp, stopping.Token);
            }
            catch (Exception) { Fail("This PC couldn't start waiting for the other device. Check that it's on a network, and try again."); }
        }

        public void Stop()
        {
            // This resets State directly, without raising Changed.
            if (ScreenshotMode.IsOn && State == Phase.Waiting) State = Phase.Preparing;
            stopping?.Cancel(); stopping = null;
            try { listener?.Stop(); } catch (Exception) { }
            listener = null;
            bonjour.Deregister();
        }

        public void Restart()
        {
            Stop();
            Received = null;
            // A new code and session mean that a device holding the old code can no longer open
            // messages, and older Serve tasks fail their session check.
            Code = DeviceMove.Code.Make();
            session = Guid.NewGuid();
            linked = null;
            Problem = null;
            State = Phase.Preparing;
            Start();
        }

        public async Task Restore()
        {
            if (Received is not { } backup) return;
            Set(Phase.Restoring);
            try
            {
                var password = Code.BackupPassword;
                // The restore runs on the thread pool with the password derived from the same code
                // the sender used.
                await Task.Run(() => Backup.Restore(backup, password, false, RestoreParts.All));
                await Backup.ActivateRestoredKey();
                Backup.Reopen();
            }
            catch (Exception fault) { Fail(fault is BackupException b ? b.Message : "That backup couldn't be restored."); }
        }

        /// <summary>
        /// One connection, one fixed exchange, nothing else accepted. A connection that is not the one expected is closed unanswered.
        /// </summary>
        private async Task Accept(System.Net.Sockets.TcpListener tcp, System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient client;
                // Any accept error, including cancellation from Stop, ends the loop. Each client
                // is served concurrently and is not awaited.
                try { client = await tcp.AcceptTcpClientAsync(token); }
                catch (Exception) { return; }
                _ = Serve(client);
            }
        }

        /// <summary>
        /// Everything crossing between the two devices is sealed under a key that only somebody who has the code can make.
        /// The other device either pulls a backup made fresh on this PC or pushes one that is kept for restoring.
        /// </summary>
        private async Task Serve(System.Net.Sockets.TcpClient client)
        {
            var mine = Guid.NewGuid();
            // The session and code are captured once, so a Restart during this exchange cannot
            // swap the key partway through.
            var current = session;
            var code = Code;
            using (client)
            {
                try
                {
                    if (State != Phase.Waiting) return;

                    var stream = client.GetStream();
                    // The 20-second limit applies only to the hello read. Later reads use no
                    // token.
                    using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                    // The first message may be no longer than a freshly sealed Hello. Anything
                    // longer is refused as a wrong code before it is read, and then it must open
                    // to exactly Hello.
                    if (!DeviceMove.Open(await Receive(stream, timeout.Token, DeviceMove.Seal(DeviceMove.Hello, code).Length, DeviceMove.WrongCode), code).AsSpan().SequenceEqual(DeviceMove.Hello))
                        throw new BackupException(DeviceMove.WrongCode);
                    // The link is claimed on the UI thread, so two connections checking at once
                    // cannot both take it. A loser, or a stale session, just closes.
                    if (!await OnUi(() =>
                    {
                        if (session != current || State != Phase.Waiting || linked != null) return false;
                        linked = mine;
                        Set(Phase.Linked);
                        return true;
                    })) return;

                    var info = JsonSerializer.SerializeToUtf8Bytes(new DeviceMove.LinkInfo { Name = Environment.MachineName, CanSend = CanSend });
                    await Send(stream, DeviceMove.Seal(info, code));

                    var request = DeviceMove.Open(await Receive(stream), code);
                    if (request.AsSpan().SequenceEqual(DeviceMove.Pull) && CanSend)
                    {
                        await Advance(current, mine, Phase.Sending);
                        // The backup is made, encoded and sealed on the thread pool, using the
                        // password derived from the code so the receiver can open it.
                        var sealed_ = await Task.Run(() => DeviceMove.Seal(Backup.Encoded(Backup.Make(code.BackupPassword, BackupLock.PasswordRounds)), code));
                        await Send(stream, sealed_);
                        // This waits for one reply from the other device. It is opened, so a wrong
                        // key still fails, but its content is not compared.
                        DeviceMove.Open(await Receive(stream), code);
                        await Advance(current, mine, Phase.Sent);
                    }
                    else if (request.AsSpan().SequenceEqual(DeviceMove.Push))
                    {
                        await Advance(current, mine, Phase.Receiving);
                        var bytes = await Receive(stream);
                        // The body is opened and decoded before Done is sent, so the pusher hears
                        // Done only for a backup that was read.
                        var read = Backup.Decoded(DeviceMove.Open(bytes, code));
                        await Send(stream, DeviceMove.Seal(DeviceMove.Done, code));
                        await OnUi(() => { Received = read; return true; });
                        await Advance(current, mine, Phase.Received);
                    }
                    else throw new BackupException(DeviceMove.Interrupted);

                    // After a finished exchange the listener and advertisement are withdrawn, so
                    // no further connection is accepted.
                    await OnUi(() => { Stop(); return true; });
                }
                catch (Exception problem)
                {
                    await OnUi(() =>
                    {
                        // Only the connection holding the link in the current session reports a
                        // failure. Unpaired or stale connections are closed silently.
                        if (session == current && linked is { } held && held == mine)
                            Fail(problem is BackupException b ? b.Message : DeviceMove.Interrupted);
                        return true;
                    });
                }
            }
        }

        private Task Advance(Guid current, Guid mine, Phase next) => OnUi(() =>
        {
            // The throw is carried through OnUi's task into Serve's catch. There it does not call
            // Fail, because the session or link no longer matches.
            if (session != current || linked != mine) throw new BackupException(DeviceMove.Interrupted);
            Set(next);
            return true;
        });

        private Task<bool> OnUi(Func<bool> work)
        {
            var done = new TaskCompletionSource<bool>();
            // If there is no dispatcher or the queue refuses the work, the result is false rather
            // than an exception.
            if (dispatcher is not { } queue || !queue.TryEnqueue(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception fault) { done.SetException(fault); }
            })) done.SetResult(false);
            return done.Task;
        }

        private void Set(Phase phase) { State = phase; Changed?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// Stop runs first, so a failure also withdraws the listener and the advertisement.
        /// </summary>
        private void Fail(string problem) { Stop(); Problem = problem; Set(Phase.Failed); }

        private static async Task Send(System.Net.Sockets.NetworkStream stream, byte[] message)
        {
            var header = new byte[4];
            // Each message is a 4-byte big-endian length followed by the body. For example, a
            // 300-byte message is preceded by 00 00 01 2C.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, (uint)message.Length);
            await stream.WriteAsync(header);
            await stream.WriteAsync(message);
            await stream.FlushAsync();
        }

        /// <summary>
        /// A message announced as longer than limit (MaxSize unless given) is refused with refusal
        /// before any of it is read.
        /// </summary>
        private static async Task<byte[]> Receive(System.Net.Sockets.NetworkStream stream, System.Threading.CancellationToken token = default,
            int limit = DeviceMove.MaxSize, string refusal = DeviceMove.TooLarge)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(await Read(stream, 4, token));
            if (length > limit) throw new BackupException(refusal);
            // A zero length returns an empty array without reading. The cast to int is safe
            // because length is at most limit.
            return length == 0 ? Array.Empty<byte>() : await Read(stream, (int)length, token);
        }

        private static async Task<byte[]> Read(System.Net.Sockets.NetworkStream stream, int count, System.Threading.CancellationToken token = default)
        {
            var buffer = new byte[count];
            for (var at = 0; at < count;)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(at), token);
                // A zero-byte read means the peer closed the connection before count bytes
                // arrived.
                if (read == 0) throw new BackupException(DeviceMove.Interrupted);
                at += read;
            }
            return buffer;
        }
    }

    /// <summary>
    /// Publishes the pairing session on the local network with the DNS Service API.
    /// </summary>
    internal sealed class Bonjour
    {
        private nint instance;
        private nint request;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void RegisterComplete(uint status, nint context, nint instance);

        /// <summary>
        /// The fields follow, in order, the DNS_SERVICE_REGISTER_REQUEST structure that
        /// DnsServiceRegister reads. The default sequential layout keeps that order when the struct
        /// is marshalled.
        /// </summary>
        private struct RegisterRequest
        {
            public uint Version;
            public uint InterfaceIndex;
            public nint ServiceInstance;
            public nint Callback;
            public nint Context;
            public nint Credentials;
            public int UnicastEnabled;
        }

        /// <summary>
        /// Held in a static field so the delegate behind the native callback pointer stays
        /// referenced. Once registration completes, it frees the instance it is handed.
        /// </summary>
        private static readonly RegisterComplete Completed = (_, _, registered) =>
        {
            if (registered != nint.Zero) DnsServiceFreeInstance(registered);
        };

        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
        private static extern nint DnsServiceConstructInstance(string serviceName, string hostName, nint ip4, nint ip6, ushort port, ushort priority, ushort weight, uint propertiesCount, nint keys, nint values);
        [DllImport("dnsapi.dll")]
        private static extern uint DnsServiceRegister(nint request, nint cancel);
        [DllImport("dnsapi.dll")]
        private static extern uint DnsServiceDeRegister(nint request, nint cancel);
        [DllImport("dnsapi.dll")]
        private static extern void DnsServiceFreeInstance(nint instance);

        public bool Register(string session, int port)
        {
            // Any earlier registration is withdrawn first, so each Bonjour object advertises at
            // most one session.
            Deregister();
            try
            {
                var host = Environment.MachineName + ".local";
                var ip = LocalAddress();
                var address = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(address, ip);
                // The instance name is the session followed by the service type. For example,
                // session 3f9a0c1d2e4b5a67 becomes 3f9a0c1d2e4b5a67._obdevel-move._tcp.local.
                instance = DnsServiceConstructInstance(session + "." + DeviceMove.ServiceType + ".local", host,
                    address, nint.Zero, (ushort)port, 0, 0, 0, nint.Zero, nint.Zero);
                Marshal.FreeHGlobal(address);
                if (instance == nint.Zero) return false;

                var register = new RegisterRequest { Version = 1, InterfaceIndex = 0, ServiceInstance = instance, Callback = Marshal.GetFunctionPointerForDelegate(Completed), };
                request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
                Marshal.StructureToPtr(register, request, false);
                var status = DnsServiceRegister(request, nint.Zero);
                // Any other status undoes the registration and reports failure.
                if (status is 9506 or 0) return true;
                Deregister();
                return false;
            }
            catch (Exception) { Deregister(); return false; }
        }

        public void Deregister()
        {
            try { if (request != nint.Zero) DnsServiceDeRegister(request, nint.Zero); }
            catch (Exception) { }
            // The request block is freed and both handles are cleared, so a second call does
            // nothing.
            if (request != nint.Zero) { Marshal.FreeHGlobal(request); request = nint.Zero; }
            instance = nint.Zero;
        }

        /// <summary>The one address the network would reach this machine at, as a DWORD in network byte order.</summary>
        private static int LocalAddress()
        {
            // Takes the first IPv4 unicast address on an interface that is up, is not loopback and
            // has an IPv4 gateway. Without one, it falls back to 127.0.0.1.
            var chosen = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                .SelectMany(p => p.UnicastAddresses)
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?? System.Net.IPAddress.Loopback;
            // GetAddressBytes gives network order, and reading the bytes as an Int32 then writing
            // that Int32 back with WriteInt32 keeps the same byte sequence in memory.
            return BitConverter.ToInt32(chosen.GetAddressBytes(), 0);
        }
    }
}
