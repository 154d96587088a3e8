/*
 * Shared protocol constants: the version string, the form-feed delimiter that ends each message,
 * and UTF-8 encoding.
 */
using System.Text;

namespace Unity.Licensing.Client.Communication
{
    internal class IpcConst
    {
        public const string ProtocolVersion = "1.0";
        public const char MessageDelimiter = '\f';
        public static readonly Encoding ByteEncoding = Encoding.UTF8;
    }
}
