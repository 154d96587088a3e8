/*
 * Base class for one client connection on the pipe. It wraps the stream in a message reader and
 * writer and runs a background thread that reads framed messages, passing each to the subclass's
 * HandleRequest until the client disconnects or the stream fails. When that loop ends,
 * OnDisconnect runs and the reader and stream are disposed. Dispose closes the reader, writer and stream, then
 * joins the thread. Responses go out through SendResponse on whatever thread calls it.
 */
using System;
using System.IO;
using System.Threading;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using log4net;

namespace Unity.Licensing.Client
{
    internal abstract class PipeHandler : IPipeHandler
    {
        public const int ThreadJoinTimeout = 1000;

        protected readonly ILog m_Log;

        private readonly Stream m_PipeStream;

        protected PipeContext PipeContext { get; } = new PipeContext();

        /// <summary>
        /// Incremented atomically on each construction so every handler gets a distinct number. For
        /// example, the third handler logs as TypeName#3 and runs on thread ClientHandlerThread#3.
        /// </summary>
        private static int s_InstanceCount = 0; // used to tag threads

        private readonly IpcMessageReader m_MessageReader;
        private readonly IpcMessageWriter m_MessageWriter;

        private readonly Thread m_ReceiveAndDispatchThread;

        IPipeContext IPipeHandler.PipeContext => PipeContext;

        protected PipeHandler(Stream pipeStream)
        {
            var instanceId = Interlocked.Increment(ref s_InstanceCount);
            // Uses one logger per instance so log lines from concurrent clients can be told apart.
            m_Log = log4net.LogManager.GetLogger(Constants.LoggingRepository, $"{GetType().FullName}#{instanceId}");
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));
            m_MessageReader = new IpcMessageReader(pipeStream, false);
            m_MessageWriter = new IpcMessageWriter(m_PipeStream, false);
            // Runs as a background thread so that a handler still blocked on a read does not keep
            // the process alive.
            m_ReceiveAndDispatchThread = new Thread(AcceptRequests)
            {
                IsBackground = true,
                Name = $"ClientHandlerThread#{instanceId}"
            };
        }

        /// <summary>
        /// Call only once, because a Thread cannot be started twice.
        /// </summary>
        public void StartAcceptRequests()
        {
            m_Log.Info($"Start accepting requests");

            m_ReceiveAndDispatchThread.Start();
        }

        private void AcceptRequests()
        {
            try
            {
                // Each iteration yields one complete message. The loop ends normally when the
                // reader reports the end of the stream.
                foreach (byte[] messageBytes in m_MessageReader.GetMessages())
                {
                    HandleRequest(messageBytes);
                }

                m_Log.Info($"Detected client disconnect");
            }
            catch (Exception e)
            {
                // Any exception ends the loop, including the one raised when Dispose closes the
                // stream under a blocked read. It is logged and not rethrown, so OnDisconnect
                // still runs.
                m_Log.Error(
                    $"Caught exception {e.GetType().Name} while waiting for client requests, stream must have been disposed by the server.",
                    e);
            }

            m_Log.Info($"End accepting requests");

            m_Log.Info($"Disposing named pipe");

            // Runs on the handler thread, whether the client disconnected or the read failed.
            OnDisconnect();

            m_MessageReader.Dispose();
            m_PipeStream.Dispose();
        }

        protected abstract void OnDisconnect();

        public abstract void HandleRequest(byte[] messageBytes);

        /// <summary>
        /// count defaults to the rest of the buffer after offset.
        /// </summary>
        public void SendResponse(byte[] responseBuffer, int offset = 0, int? count = null)
        {
            Write(responseBuffer, offset, count ?? responseBuffer.Length - offset);
        }

        private void Write(byte[] buffer, int index, int length)
        {
            // length is the number of bytes taken from index on.
            if (m_Log.IsDebugEnabled)
            {
                m_Log.Debug($"Sending {length} bytes to client ...");
            }

            m_MessageWriter.WriteMessage(buffer, index, length);

            if (m_Log.IsDebugEnabled)
            {
                m_Log.Debug($"{length} bytes sent to client ");
            }
        }

        public void Dispose()
        {
            try
            {
                m_MessageReader.Dispose();
                m_MessageWriter.Dispose();
                m_PipeStream.Dispose();
            }
            catch (Exception e)
            {
                m_Log.Warn("Exception caught while disposing client stream", e);
            }

            // Join is skipped for a thread that was never started. Otherwise the wait is bounded
            // by ThreadJoinTimeout milliseconds.
            if (!m_ReceiveAndDispatchThread.ThreadState.HasFlag(ThreadState.Unstarted))
            {
                if (!m_ReceiveAndDispatchThread.Join(ThreadJoinTimeout))
                {
                    m_Log.Warn($"Timeout while waiting for client thread to join");
                }
            }
        }
    }
}
