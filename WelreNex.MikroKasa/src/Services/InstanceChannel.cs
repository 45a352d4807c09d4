/*
 * Carries requests between program instances over a named pipe, using length-prefixed UTF-8
 * messages. On the client side, Send connects, writes one message and reads one reply. On the
 * server side, InstanceServer runs a background listen thread that accepts connections and gives
 * each one its own thread. That thread reads one request, passes it to the handler in arrival
 * order through a ticket queue, and writes the reply. Each frame is a four-byte length in platform
 * byte order from BitConverter, followed by UTF-8 without a BOM, decoded strictly. Start begins
 * listening, Dispose stops it, and ActiveRequests and RequestCompleted let the owner follow
 * requests still in flight.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>Výměna zpráv mezi instancemi programu přes pojmenovaný kanál: každá zpráva je délka (4 bajty) a text v UTF-8.</summary>
    public static class InstanceChannel
    {
        /// <summary>
        /// This is the largest body ReadMessage accepts: 4194304 bytes, which is 4 MiB.
        /// </summary>
        public const int MAX_MESSAGE_LENGTH = 4194304;

        /// <summary>Odešle požadavek běžící instanci a počká na její odpověď.</summary>
        public static string Send(string pipeName, string message, int connectTimeoutMilliseconds)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None))
            {
                // Connect throws TimeoutException if no server accepts within the timeout.
                client.Connect(connectTimeoutMilliseconds);
                WriteMessage(client, message);
                // A null reply, meaning the server closed without sending bytes, becomes an
                // IOException, so Send either returns a string or throws.
                return ReadMessage(client) ?? throw new IOException("Běžící instance programu ukončila spojení bez odpovědi.");
            }
        }

        public static void WriteMessage(Stream stream, string message)
        {
            // A null message is sent as a zero-length body, which the reader returns as an empty
            // string, not as the null that means a closed connection.
            byte[] body = s_encoding.GetBytes(message ?? String.Empty);
            // Header and body share one buffer so they go out in a single Write. For example, "ok"
            // becomes 6 bytes: a length of 2 followed by the two characters.
            byte[] buffer = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(buffer, 0);
            body.CopyTo(buffer, 4);
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }

        /// <summary>Vrací null, pokud protistrana spojení bez obsahu uzavřela.</summary>
        public static string ReadMessage(Stream stream)
        {
            byte[] header = new byte[4];
            int headerLength = ReadFully(stream, header);
            // Zero bytes before the header counts as a clean close and returns null. A partial
            // header of 1 to 3 bytes is an error.
            if (headerLength == 0) return null;
            if (headerLength < header.Length) throw new IOException("Neúplná zpráva.");

            int bodyLength = BitConverter.ToInt32(header, 0);
            // A negative or oversized length is rejected before the body buffer is allocated.
            if (bodyLength < 0 || bodyLength > MAX_MESSAGE_LENGTH)
                throw new IOException(String.Format("Neplatná délka zprávy ({0}).", bodyLength));

            byte[] body = new byte[bodyLength];
            if (ReadFully(stream, body) < bodyLength) throw new IOException("Neúplná zpráva.");
            try
            {
                // The strict encoding throws on invalid bytes, and the exception is rewrapped so
                // callers only handle IOException.
                return s_encoding.GetString(body);
            }
            catch (DecoderFallbackException ex)
            {
                throw new IOException("Zpráva není platný text v UTF-8.", ex);
            }
        }

        /// <summary>
        /// A pipe Read can return fewer bytes than requested, so the loop continues until the
        /// buffer is full or the stream ends. The returned count is short only at end of stream.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int position = 0;
            while (position < buffer.Length)
            {
                int read = stream.Read(buffer, position, buffer.Length - position);
                if (read == 0) break;
                position += read;
            }
            return position;
        }

        /// <summary>
        /// The false argument means no BOM is written, and true means invalid bytes throw instead
        /// of being replaced.
        /// </summary>
        private static readonly Encoding s_encoding = new UTF8Encoding(false, true);
    }

    /// <summary>Přijímá požadavky od ostatních instancí programu; každý požadavek zpracuje v pořadí příchodu a kanálu pošle odpověď.</summary>
    public sealed class InstanceServer : IDisposable
    {
        public InstanceServer(string pipeName, Func<string, string> handler)
        {
            m_pipeName = pipeName ?? throw new ArgumentNullException("pipeName");
            m_handler = handler ?? throw new ArgumentNullException("handler");
        }

        /// <summary>Počet přijatých požadavků, které ještě nejsou dokončené.</summary>
        public int ActiveRequests => Volatile.Read(ref m_activeRequests);

        /// <summary>Událost vyvolaná po dokončení každého požadavku (po odpovědi nebo při selhání), v některém pracovním vlákně.</summary>
        public event EventHandler RequestCompleted;

        public void Start()
        {
            // Calling Start again after the first call does nothing.
            if (m_listenThread != null) return;

            m_listenThread = new Thread(Listen)
            {
                IsBackground = true,
                Name = "mikroKASA – příjem požadavků"
            };
            m_listenThread.Start();
        }

        /// <summary>
        /// Dispose sets the stop event and waits up to two seconds for the listen thread.
        /// Connection threads are not waited for, and ActiveRequests still counts them.
        /// </summary>
        public void Dispose()
        {
            if (m_isDisposed) return;
            m_isDisposed = true;
            m_stop.Set();
            m_listenThread?.Join(TimeSpan.FromSeconds(2));
        }

        private void Listen()
        {
            // The stop event is checked without blocking before each new server instance is
            // created.
            while (!m_stop.WaitOne(0))
            {
                NamedPipeServerStream server;
                try
                {
                    // Each connection gets a new server instance. If creation fails with
                    // IOException, it is retried after 500 ms unless stop is signalled during that
                    // wait.
                    server = CreateServerStream();
                }
                catch (IOException)
                {
                    if (m_stop.WaitOne(500)) return;
                    continue;
                }

                try
                {
                    IAsyncResult accepted = server.BeginWaitForConnection(null, null);
                    // WaitAny returns index 0 for a connection and 1 for the stop event. On stop,
                    // the pending server is disposed and listening ends.
                    if (WaitHandle.WaitAny(new WaitHandle[] { accepted.AsyncWaitHandle, m_stop }) == 1)
                    {
                        server.Dispose();
                        return;
                    }
                    // This completes the accept. Failures here dispose the instance and go back to
                    // create a new one.
                    server.EndWaitForConnection(accepted);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    server.Dispose();
                    continue;
                }

                // Každé spojení obsluhuje vlastní vlákno; požadavky se vyřizují postupně v pořadí příchodu.
                Interlocked.Increment(ref m_activeRequests);

                // The counter is incremented on the listen thread before the worker starts, so
                // ActiveRequests already includes a connection that has just been accepted.
                Thread thread = new Thread(() => HandleConnection(server))
                {
                    IsBackground = true,
                    Name = "mikroKASA – zpracování požadavku"
                };
                thread.Start();
            }
        }

        /// <summary>
        /// Each connection carries one request. Exceptions from reading, the handler or writing are
        /// swallowed, and the finally block always decrements the counter and raises
        /// RequestCompleted on this worker thread.
        /// </summary>
        private void HandleConnection(NamedPipeServerStream server)
        {
            try
            {
                using (server)
                {
                    string request = InstanceChannel.ReadMessage(server);
                    // A client that closed without sending anything does not reach the handler,
                    // but its completion is still reported.
                    if (request == null) return;
                    string response = HandleInOrder(request);
                    InstanceChannel.WriteMessage(server, response);
                    // This waits until the client has read the reply before the pipe is disposed,
                    // so the reply is not cut off when the pipe closes.
                    server.WaitForPipeDrain();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Decrement(ref m_activeRequests);
                RequestCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each caller takes the next ticket under the lock and waits until the serving ticket
        /// matches it. The handler runs outside the lock, so handlers run one at a time in ticket
        /// order. For example, with tickets 0, 1 and 2, the holder of 2 waits until 0 and 1 finish.
        /// </summary>
        private string HandleInOrder(string message)
        {
            long ticket;
            lock (m_queueLock)
            {
                ticket = m_nextTicket++;
                while (ticket != m_servingTicket)
                    Monitor.Wait(m_queueLock);
            }
            try
            {
                return m_handler(message);
            }
            finally
            {
                // The serving ticket advances in finally even if the handler throws, otherwise
                // every later ticket would wait forever. PulseAll wakes all waiters, and each one
                // rechecks its own ticket.
                lock (m_queueLock)
                {
                    m_servingTicket++;
                    Monitor.PulseAll(m_queueLock);
                }
            }
        }

        private NamedPipeServerStream CreateServerStream()
        {
            // The ACL allows full control to the current user's SID and adds a deny rule for the
            // well-known network SID.
            PipeSecurity security = new PipeSecurity();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

            // MaxAllowedServerInstances lets a new instance listen while earlier connections are
            // still being served. Asynchronous is required for BeginWaitForConnection, and zero
            // buffer sizes leave buffering to the system.
            return new NamedPipeServerStream(
                m_pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                security);
        }

        private readonly string m_pipeName;
        private readonly Func<string, string> m_handler;
        private Thread m_listenThread;
        private int m_activeRequests;
        private bool m_isDisposed;
        /// <summary>
        /// A manual-reset event stays set once signalled, so every later WaitOne check sees the
        /// stop.
        /// </summary>
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        private readonly object m_queueLock = new object();
        /// <summary>
        /// The next ticket to hand out and the ticket being served are both read and written only
        /// under m_queueLock.
        /// </summary>
        private long m_nextTicket;
        private long m_servingTicket;
    }
}
