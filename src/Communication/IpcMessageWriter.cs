/*
 * Writes messages to a stream, adds the form-feed delimiter to each one, and flushes after every
 * write so the reader can split them. Byte messages are copied together with the delimiter into
 * one new array; string messages are encoded together with the delimiter. The stream is disposed
 * only when the constructor was asked to do so.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Communication
{
    public class IpcMessageWriter : IDisposable
    {
        private readonly Stream m_Stream;
        
        public char MessageDelimiter { get; } = IpcConst.MessageDelimiter;
        public Encoding ByteEncoding { get; } = IpcConst.ByteEncoding;

        public IpcMessageWriter(Stream stream, bool disposeStream = false)
        {
            DisposeStream = disposeStream;
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public bool DisposeStream { get; }

        public void WriteMessage(byte[] bytes, int offset = 0, int? count = null)
        {
            var message = GetMessageBytes(bytes, offset, count);
            m_Stream.Write(message, 0, message.Length);
            m_Stream.Flush();
        }

        public async Task WriteMessageAsync(byte[] bytes, int offset = 0, int? count = null)
        {
            var message = GetMessageBytes(bytes, offset, count);
            await m_Stream.WriteAsync(message, 0, message.Length);
            await m_Stream.FlushAsync();
        }

        /// <summary>
        /// Copies count bytes starting at offset, or everything from offset to the end when count
        /// is null, and adds the delimiter. Example: 10 bytes, offset 2 and no count give 8 bytes
        /// plus the delimiter in a 9-byte array.
        /// </summary>
        private byte[] GetMessageBytes(byte[] bytes, int offset, int? count)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));                
            }
            // An empty array always fails this check, since offset 0 is not below a length of 0.
            if (offset < 0 || offset >= bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, $"{nameof(offset)} parameter must be between zero and the size of the {nameof(bytes)} parameter");
            }
            var realCount = count.GetValueOrDefault(bytes.Length - offset);
            if (realCount < 0 || offset + realCount > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), offset, $"{nameof(offset)} parameter must be between zero and the size of the {nameof(bytes)} parameter");
            }

            var message = new byte[realCount + 1];
            Array.Copy(bytes, offset, message, 0, realCount);
            message[realCount] = (byte) MessageDelimiter;
            return message;
        }
        
        /// <summary>
        /// Null or empty text throws ArgumentNullException, here and in the async overload.
        /// </summary>
        public void WriteMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(nameof(message));
            }
            // In UTF-8 the form feed encodes to the single byte the reader looks for.
            var bytes = ByteEncoding.GetBytes(message + MessageDelimiter);
            m_Stream.Write(bytes, 0, bytes.Length);
            m_Stream.Flush();
        }

        public async Task WriteMessageAsync(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(nameof(message));
            }
            var bytes = ByteEncoding.GetBytes(message + MessageDelimiter);
            await m_Stream.WriteAsync(bytes, 0, bytes.Length);
            await m_Stream.FlushAsync();
        }

        public void Dispose()
        {
            if(DisposeStream)
            {
                m_Stream.Dispose();
            }
            GC.SuppressFinalize(this);
        }

    }
}
