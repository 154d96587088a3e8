/*
 * Splits a byte stream into messages ended by the form-feed delimiter and yields each message's
 * bytes without the delimiter. Reads arrive in 128-byte chunks. Bytes after the last delimiter in
 * a chunk are kept in a buffer and joined with the next chunk, so a message may span many reads.
 * Enumeration ends when a read returns zero bytes, and any unterminated fragment is then dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Communication
{
    public class IpcMessageReader : IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(Constants.LoggingRepository, typeof(IpcMessageReader).FullName);
        
        private readonly Stream m_Stream;
        
        private bool m_IsReading;

        public char MessageDelimiter { get; } = IpcConst.MessageDelimiter;
        public Encoding ByteEncoding { get; } = IpcConst.ByteEncoding;

        public IpcMessageReader(Stream stream, bool disposeStream = false)
        {
            DisposeStream = disposeStream;
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public bool DisposeStream { get; }

        public void Dispose()
        {
            if (DisposeStream)
            {
                m_Stream.Dispose();
            }
        }

        /// <summary>
        /// Because this is an iterator, none of this body, the single-use guard included, runs
        /// until enumeration begins; any later enumeration on this reader throws.
        /// </summary>
        public IEnumerable<byte[]> GetMessages()
        {
            if (m_IsReading)
            {
                throw new InvalidOperationException($"Cannot call {nameof(GetMessages)} more than once.");
            }
            m_IsReading = true;

            using (var messageBuffer = new MemoryStream())
            {
                var readBuffer = new byte[128];
                int numberOfBytesRead;
                do
                {
                    numberOfBytesRead = m_Stream.Read(readBuffer, 0, readBuffer.Length);
                    if (k_Log.IsDebugEnabled)
                    {
                        k_Log.Debug($"{numberOfBytesRead} bytes read from client");
                    }

                    if (numberOfBytesRead == 0)
                    {
                        k_Log.Info("Detected client disconnect");
                        break; // client disconnect;
                    }

                    var messageStart = 0;
                    for (var readBufferIndex = 0; readBufferIndex < numberOfBytesRead; readBufferIndex++)
                    {
                        if (readBuffer[readBufferIndex] != MessageDelimiter)
                        {                            
                            continue;
                        }
                        
                        // Two delimiters in a row write nothing here, so an empty array is
                        // yielded.
                        if (messageStart < readBufferIndex)
                        {
                            messageBuffer.Write(readBuffer, messageStart, readBufferIndex - messageStart);
                        }

                        // The buffer is rewound rather than truncated, so Position, not Length, is
                        // the current message size. Example: for a chunk of a, b, delimiter, c,
                        // the bytes a and b are yielded, the buffer rewinds, and c is kept for the
                        // next read.
                        var messageSize = (int) messageBuffer.Position;
                        var messageBytes = new byte[messageSize];
                        // GetBuffer may be longer than the message and may hold old bytes past
                        // Position, so only messageSize bytes are copied.
                        Array.Copy(messageBuffer.GetBuffer(), messageBytes, messageSize);
                        // Execution pauses here until the consumer asks for the next item, so the
                        // stream is read only as fast as messages are consumed.
                        yield return messageBytes;

                        messageBuffer.Seek(0, SeekOrigin.Begin);
                        messageStart = readBufferIndex + 1;
                    }

                    // If buffer was cleared skip the message fragment copy
                    // Message start when the message was found as the last byte in the received buffer triggers buffer reset
                    if (messageStart >= numberOfBytesRead) continue;
                    messageBuffer.Write(readBuffer, messageStart, numberOfBytesRead - messageStart);
                } while (true);
            }
        }
    }
}
