/*
 * Serves one named pipe to many local clients at once. Start checks that no pipe of that name is
 * already open and tries, without waiting, to take a system mutex named after the pipe. Only if
 * both checks pass does it launch a server thread, and it blocks until that thread is listening.
 * The thread loops: it creates one server stream instance per client, waits for either a
 * connection or the shutdown event, and hands each connected stream to a handler from the factory.
 * That handler runs its own request thread and is announced to the orchestrator. Stop signals
 * shutdown and joins the thread, which then disposes every handler it created.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.IO.Pipes;
using log4net;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    internal class MultiClientPipeServer : IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(MultiClientPipeServer));

        /// <summary>
        /// Joined with the pipe name to form the mutex path, so each pipe name gets its own mutex
        /// and a second process serving the same name fails to start.
        /// </summary>
        internal const string k_GlobalUnityLicensingClientMutexPrefix = "Unity.Licensing.Client.Pipe.";

        /// <summary>
        /// Milliseconds that Stop waits for the server thread. After that it only logs a warning
        /// and returns.
        /// </summary>
        private const int k_ThreadJoinTimeout = 1000;

        private readonly string m_PipeName;
        /// <summary>
        /// The server thread sets this just before waiting for a client and resets it right after
        /// each wait returns. Start blocks on it, so Start returns only once a pipe instance is
        /// listening.
        /// </summary>
        private readonly ManualResetEvent m_WaitingForConnection = new ManualResetEvent(false);
        /// <summary>
        /// Set by Stop and never reset. Once signalled, the server thread leaves its loop on the
        /// next wait.
        /// </summary>
        private readonly ManualResetEvent m_Shutdown = new ManualResetEvent(false);
        private readonly IPipeHandlerFactory m_PipeHandlerFactory;

        /// <summary>
        /// Passed as the instance limit for every stream the loop creates. It defaults to the
        /// platform maximum.
        /// </summary>
        private readonly int m_MaxConnections;
        private readonly ILicensingOrchestrator m_Orchestrator;
        private Mutex m_ServerMutex;
        private Thread m_ServerThread;

        /// <summary>
        /// Throws ArgumentNullException for a blank pipe name or a null factory. The orchestrator
        /// is not checked, although every accepted connection calls OnClientConnected on it.
        /// </summary>
        public MultiClientPipeServer(string pipeName, IPipeHandlerFactory pipeHandlerFactory, ILicensingOrchestrator orchestrator,
            int maxConnections = NamedPipeServerStream.MaxAllowedServerInstances)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            if (pipeHandlerFactory == null)
            {
                throw new ArgumentNullException(nameof(pipeHandlerFactory));
            }

            m_PipeName = pipeName;
            m_PipeHandlerFactory = pipeHandlerFactory;
            m_MaxConnections = maxConnections;
            m_Orchestrator = orchestrator;
        }

        public bool IsRunning
        {
            get
            {
                // WaitSleepJoin counts as running because the server thread spends most of its
                // life blocked in WaitAny.
                return m_ServerThread != null && (m_ServerThread.ThreadState == System.Threading.ThreadState.Running || m_ServerThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin);
            }
        }

        /// <summary>
        /// Result of Start. Both failure flags can be true together, because Start evaluates both
        /// checks before deciding.
        /// </summary>
        public struct StartResult
        {
            public bool StartedSuccessfully;

            public bool PipeAlreadyExists;

            public bool MutexAlreadyAcquired;

            private StartResult(bool startedSuccessfully, bool pipeAlreadyExists, bool mutexAlreadyAcquired)
            {
                StartedSuccessfully = startedSuccessfully;
                PipeAlreadyExists = pipeAlreadyExists;
                MutexAlreadyAcquired = mutexAlreadyAcquired;
            }

            public static StartResult FromSuccess()
            {
                return new StartResult(true, false, false);
            }

            public static StartResult FromFail(bool pipeAlreadyExists, bool mutexAlreadyAcquired)
            {
                return new StartResult(false, pipeAlreadyExists, mutexAlreadyAcquired);
            }
        }

        /// <summary>
        /// The mutex is tried even when the pipe already exists. Any failure returns before a
        /// thread is created. If the mutex is acquired, the thread calling Start owns it.
        /// </summary>
        public StartResult Start()
        {
            k_Log.Info("Starting named pipe server ...");

            var pipeAlreadyExists = PlatformHelper.PipeIsAlreadyOpened(m_PipeName);
            var mutexPath = UnityPaths.GetMutexPath(k_GlobalUnityLicensingClientMutexPrefix + m_PipeName);
            var mutexAlreadyAcquired = !TryAcquireMutex(mutexPath);

            if (pipeAlreadyExists || mutexAlreadyAcquired)
            {
                return StartResult.FromFail(pipeAlreadyExists, mutexAlreadyAcquired);
            }

            m_ServerThread = new Thread(Server) { Name = "NamedPipeServerMain" };
            m_ServerThread.Start();

            // Without this wait, a client connecting right after Start returns could find no
            // listening instance yet.
            m_WaitingForConnection.WaitOne();

            k_Log.Info("Named pipe server started");

            return StartResult.FromSuccess();
        }

        /// <summary>
        /// The Mutex is kept in a field so that Dispose can release its handle. WaitOne(0) tries
        /// once and returns false at once if another owner holds it.
        /// </summary>
        private bool TryAcquireMutex(string mutexName)
        {
            m_ServerMutex = new Mutex(false, mutexName);
            return m_ServerMutex.WaitOne(0);
        }

        private void Server(object obj)
        {
            // Slot 0 is replaced on each pass with the wait handle of the current connection
            // attempt. Slot 1 is the shutdown event, so WaitAny returning 1 means stop.
            WaitHandle[] waitHandles = new WaitHandle[] { null, m_Shutdown };

            // Handlers are only disposed after the loop ends, so a handler whose client has gone
            // stays in this list until shutdown.
            List<IDisposable> activeConnections = new List<IDisposable>();

            while (true)
            {
                // A new server instance is created on each pass because one stream serves a single
                // client. The previous stream now belongs to its handler.
                var namedPipeServerStream = new NamedPipeServerStream(
                    PlatformHelper.GetServerPipePath(m_PipeName),
                    PipeDirection.InOut,
                    m_MaxConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                k_Log.Info("Opening named pipe stream, waiting for a client to connect ...");
                var result = namedPipeServerStream.BeginWaitForConnection(null, null);
                waitHandles[0] = result.AsyncWaitHandle;
                m_WaitingForConnection.Set();
                // Blocks until a client connects or Stop signals. If both are already signalled,
                // WaitAny reports the lower index, which is the connection.
                var index = WaitHandle.WaitAny(waitHandles);
                m_WaitingForConnection.Reset();
                if (index == 1)
                {
                    k_Log.Info("Server requested to stop");
                    // Closing the stream abandons the pending connection wait before the loop
                    // exits.
                    namedPipeServerStream.Close();
                    try
                    {
                        // if asynchronous mode, EndWaitForConnection is necessary to avoid pipe instance leak.
                        // running EndWaitForConnection before connection might throw InvalidOperationException
                        if (PlatformHelper.IsWindows)
                        {
                            namedPipeServerStream.EndWaitForConnection(result);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (IOException)
                    {
                    }

                    namedPipeServerStream.Dispose();
                    break;
                }

                // Completes the accepted connection. An exception here is not caught and ends the
                // server thread.
                namedPipeServerStream.EndWaitForConnection(result);
                // Only a connected stream is handed to a handler and tracked for disposal at
                // shutdown.
                if (namedPipeServerStream.IsConnected)
                {
                    activeConnections.Add(CreateAndAttachClientHandler(namedPipeServerStream));
                }
            }

            // Disposing a handler closes its reader, writer and stream, then joins its request
            // thread.
            foreach (var activeConnection in activeConnections)
            {
                activeConnection.Dispose();
            }
        }

        /// <summary>
        /// Requires a prior successful Start, because m_ServerThread is only assigned there. The
        /// join is bounded by k_ThreadJoinTimeout.
        /// </summary>
        public void Stop()
        {
            m_Shutdown.Set();
            if (!m_ServerThread.Join(k_ThreadJoinTimeout))
            {
                k_Log.Warn("Timeout while waiting for server thread to join");
            }
        }

        /// <summary>
        /// The handler's request thread starts before OnClientConnected is called, so a request can
        /// reach the orchestrator before the connect notification does.
        /// </summary>
        private IPipeHandler CreateAndAttachClientHandler(System.IO.Stream pipeStream)
        {
            k_Log.Info("New client connecting ...");

            var pipeHandler = m_PipeHandlerFactory.CreatePipeHandler(pipeStream, m_Orchestrator);
            pipeHandler.StartAcceptRequests();

            k_Log.Info("New client connected");

            m_Orchestrator.OnClientConnected(pipeHandler.PipeContext);
            return pipeHandler;
        }

        /// <summary>
        /// Stops only while the server thread is still alive, then releases the mutex handle and
        /// the shutdown event.
        /// </summary>
        public void Dispose()
        {
            if (IsRunning)
            {
                Stop();
            }

            m_ServerMutex?.Dispose();
            m_Shutdown.Dispose();
        }
    }
}
