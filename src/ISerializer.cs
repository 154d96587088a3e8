/*
 * Converts messages to and from bytes; Deserialize reads the buffer slice given by index and
 * length.
 */
using System.Text;

namespace Unity.Licensing.Client
{
    public interface ISerializer
    {
        byte[] Serialize<T>(T obj);
        object Deserialize(byte[] bytes, int index, int length);
        string Version { get; set; }
        Encoding Encoding { get; set; }
    }
}
