/*
 * Serves requests from other processes over a named pipe limited to the current user. A background
 * listen thread creates pipe instances and waits for either a connection or the stop event. Every
 * connected pipe is handed to its own thread, which reads one framed message, runs the handler,
 * writes the reply and closes. Handler calls are serialised by a ticket queue under m_queueLock,
 * so they run one at a time in the order their threads take a ticket. m_activeRequests counts a
 * connection from acceptance until its thread finishes, and RequestCompleted is then raised on
 * that thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Příjem požadavků na pojmenované rouře spuštěné instance programu.
    /// Běží ve vlastním vláknu a každé spojení obslouží ve zvláštním vlákně; požadavky se vyřizují postupně v pořadí příchodu.
    /// </summary>
    public sealed class InstanceServer : IDisposable
    {
        public InstanceServer(string pipeName, Func<string, string> handler)
        {
            m_pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            m_handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        /// <summary>
        /// Vyvolá se po ukončení každého požadavku, a to ve vlákně na pozadí.
        /// </summary>
        public event EventHandler RequestCompleted;

        /// <summary>Počet právě obsluhovaných požadavků.</summary>
        public int ActiveRequests => Volatile.Read(ref m_activeRequests);

        public void Start()
        {
            // A second call to Start does nothing once the listen thread exists.
            if (m_listenThread != null)
                return;

            m_listenThread = new Thread(Listen)
            {
                IsBackground = true,
                Name = "mikroKASA – příjem požadavků"
            };
            m_listenThread.Start();
        }

        /// <summary>
        /// Ukončí příjem a počká nejvýše dvě sekundy na skončení vlákna příjmu.
        /// </summary>
        public void Dispose()
        {
            if (m_isDisposed)
                return;
            m_isDisposed = true;

            // The stop event stays set; it ends Listen's loop and any pending wait. Connection
            // threads that are already running are not waited for.
            m_stop.Set();
            m_listenThread?.Join(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Přijímá požadavky, dokud není příjem ukončen.
        /// </summary>
        private void Listen()
        {
            // Checks the stop event without blocking between connections.
            while (!m_stop.WaitOne(0))
            {
                NamedPipeServerStream server;
                try
                {
                    server = CreateServerStream();
                }
                catch (IOException)
                {
                    // Rouru se nepodařilo založit – chvíli se počká a zkusí se to znovu.
                    if (m_stop.WaitOne(500))
                        break;
                    continue;
                }

                try
                {
                    var wait = server.BeginWaitForConnection(null, null);
                    // Index 1 is the stop event, so stopping ends the wait even when no client
                    // connects.
                    int signalled = WaitHandle.WaitAny(new WaitHandle[] { wait.AsyncWaitHandle, m_stop });
                    if (signalled == 1)
                    {
                        server.Dispose(); // odblokuje čekání na spojení
                        break;
                    }

                    server.EndWaitForConnection(wait);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    // A failed or aborted wait discards this pipe instance, and the loop creates a
                    // fresh one.
                    server.Dispose();
                    continue;
                }

                // Counted before the thread starts, so ActiveRequests already includes a
                // connection that is about to be handled.
                Interlocked.Increment(ref m_activeRequests);
                new Thread(() => HandleConnection(server))
                {
                    IsBackground = true,
                    Name = "mikroKASA – zpracování požadavku"
                }.Start();
            }
        }

        private void HandleConnection(NamedPipeServerStream server)
        {
            try
            {
                using (server)
                {
                    string request = InstanceChannel.ReadMessage(server);
                    // A client that closed without sending is dropped without calling the handler;
                    // the count is still decremented and the event still raised.
                    if (request == null)
                        return;

                    string response = HandleInOrder(request);

                    InstanceChannel.WriteMessage(server, response);
                    // Waits until the client has read the reply before the pipe is disposed.
                    server.WaitForPipeDrain();
                }
            }
            catch (Exception)
            {
                // Klient se mohl mezitím odpojit nebo zpráva byla poškozená – spojení se zahazuje.
            }
            finally
            {
                // Runs for every accepted connection, failed ones included, so the counter always
                // returns to its previous value.
                Interlocked.Decrement(ref m_activeRequests);
                RequestCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Obslouží požadavky jeden po druhém v pořadí, v jakém přišly.</summary>
        private string HandleInOrder(string message)
        {
            // Example: requests take tickets 0, 1 and 2 while m_servingTicket is 0, so 1 and 2
            // wait. When 0 finishes, the counter becomes 1 and PulseAll wakes both, but only
            // ticket 1 leaves the loop.
            long ticket;
            lock (m_queueLock)
            {
                ticket = m_nextTicket++;
                while (ticket != m_servingTicket)
                    System.Threading.Monitor.Wait(m_queueLock);
            }

            try
            {
                return m_handler(message);
            }
            finally
            {
                // Advancing in finally keeps the queue moving when the handler throws; otherwise
                // every later request would wait forever.
                lock (m_queueLock)
                {
                    m_servingTicket++;
                    System.Threading.Monitor.PulseAll(m_queueLock);
                }
            }
        }

        /// <summary>
        /// Založí instanci roury přístupnou jen aktuálnímu uživateli; přístup ze sítě je odepřen.
        /// </summary>
        private NamedPipeServerStream CreateServerStream()
        {
            var security = new PipeSecurity();
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // The current user gets full control and the network logon group is denied, which
                // shuts out remote clients.
                security.AddAccessRule(new PipeAccessRule(identity.User,
                                                          PipeAccessRights.FullControl,
                                                          AccessControlType.Allow));
            }
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                                                      PipeAccessRights.FullControl,
                                                      AccessControlType.Deny));

            // Allowing the maximum number of instances lets a new instance be created while
            // earlier connections are still being served.
            return NamedPipeServerStreamAcl.Create(m_pipeName,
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
        private readonly object m_queueLock = new object();
        private Thread m_listenThread;
        private int m_activeRequests;
        private bool m_isDisposed;
        /// <summary>
        /// The next ticket to hand out and the ticket whose turn it is; both are read and changed
        /// only under m_queueLock.
        /// </summary>
        private long m_nextTicket;
        private long m_servingTicket;

        private readonly System.Threading.ManualResetEvent m_stop = new System.Threading.ManualResetEvent(false);
    }
}
