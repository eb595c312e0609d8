/*
 * Static helpers that give the current time in Unix milliseconds, copy array ranges with a length
 * guard, and open stream readers and writers with an encoding chosen by name.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
namespace SshClient
{
    internal sealed class StreamHelper
    {
        internal static long GetUnixTimeMilliseconds()
        {
            // Subtracts the Unix epoch in .NET ticks from the current UTC tick count and divides
            // by 10,000 ticks per millisecond.
            return (System.DateTime.UtcNow.Ticks - 621355968000000000) / 10000;
        }

        internal static void CopyArraySegment(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length)
        {
            // Zero or negative lengths return early, so Array.Copy never receives a negative
            // length.
            if (!(length > 0))
            {
                return;
            }
            System.Array.Copy(source, sourceIndex, destination, destinationIndex, length);
        }

        public static System.IO.StreamWriter CreateStreamWriter(System.IO.Stream stream, string encodingName)
        {
            // A null or empty name keeps StreamWriter's default encoding.
            if (string.IsNullOrEmpty(encodingName))
            {
                return new System.IO.StreamWriter(stream);
            }
            else
            {
                Encoding encoding = System.Text.Encoding.GetEncoding(encodingName);
                // A UTF-8 or UTF-16 encoding that is the same object as the shared Encoding
                // instance is replaced by one built without a byte order mark, so the writer does
                // not put one at the start of the stream.
                if ((object)encoding == (object)System.Text.Encoding.UTF8)
                {
                    encoding = new System.Text.UTF8Encoding(false);
                }
                else if ((object)encoding == (object)System.Text.Encoding.Unicode)
                {
                    encoding = new System.Text.UnicodeEncoding(false, false);
                }
                else if ((object)encoding == (object)System.Text.Encoding.BigEndianUnicode)
                {
                    encoding = new System.Text.UnicodeEncoding(true, false);
                }
                return new System.IO.StreamWriter(stream, encoding);
            }
        }

        public static System.IO.StreamReader CreateStreamReader(System.IO.Stream stream, string encodingName)
        {
            if (string.IsNullOrEmpty(encodingName))
            {
                return new System.IO.StreamReader(stream);
            }
            else
            {
                // Unlike CreateStreamWriter, this uses the encoding exactly as GetEncoding returns
                // it, with no change to byte order mark handling.
                return new System.IO.StreamReader(stream, System.Text.Encoding.GetEncoding(encodingName));
            }
        }
    }
}
