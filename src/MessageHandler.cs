/*
 * Frames XML-serialized objects on a stream and reads them back. Each frame is one type byte, then
 * a four-byte length, then the XML payload. A static constructor maps each MessageAttribute type
 * code in the assembly to its class. CheckType checks the leading byte against that map,
 * CheckLength reads the length, and ReadFull fills the payload. Read deserializes in one step.
 * ReadBytes instead returns the raw payload, so VerifySign can check it against the signature from
 * SerializeAndSignAndWrite before Deserialization parses it.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text;

namespace TcpConnectWrap
{
    /// <summary>
    /// Each value is the single type byte at the start of a frame. Unknown marks a byte that could
    /// not be read or has no mapped class.
    /// </summary>
    public enum MessageType : byte
    {
        LicenseRequest = 0,
        LicenseAnswer = 1,
        CertificateInfo = 2,
        CertInfo = 3,
        AdditionalLicData = 4,

        Unknown = 254
    }
    public class MessageHandler
    {
        /// <summary>
        /// Keyed by the MessageAttribute type byte and filled once by the static constructor. After
        /// that it is only read.
        /// </summary>
        private static readonly Dictionary<byte, Type> _typesMap;
        static MessageHandler()
        {
            // Create map of message types
            _typesMap = new Dictionary<byte, Type>();
            // Dictionary.Add throws on a repeated key, so two classes tagged with the same
            // MessageAttribute type make the type initializer fail.
            foreach (var ty in Assembly.GetExecutingAssembly().GetTypes().Where(c => c.GetCustomAttribute<MessageAttribute>() != null))
            {
                var attr = ty.GetCustomAttribute<MessageAttribute>();

                _typesMap.Add((byte)attr.Type, ty);
            }
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than requested. It returns less than
        /// count only when the stream ends, and callers treat that as a short frame.
        /// </summary>
        private static async Task<int> ReadFull(Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = await stream.ReadAsync(buffer, total, count - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        public async Task<MessageType> CheckType(Stream stream)
        {
            // Check message type
            var firstBuf = new byte[1];
            // A zero-byte read at end of stream also yields Unknown.
            if (await stream.ReadAsync(firstBuf, 0, 1) != 1)
            {
                return MessageType.Unknown;
            }

            var type = firstBuf[0];
            // A byte with no tagged class maps to Unknown even when it equals an enum value.
            if (!_typesMap.ContainsKey(type))
            {
                return MessageType.Unknown;
            }

            return (MessageType)type;
        }
        public async Task<int> CheckLength(Stream stream)
        {
            // Get message length 
            byte[] lengthBuf = new byte[sizeof(int)];
            if (await ReadFull(stream, lengthBuf, sizeof(int)) != sizeof(int))
            {
                return -1;
            }

            // Decoded in the host's byte order, matching BitConverter.GetBytes on the writing
            // side. For example, bytes 0x10 0x00 0x00 0x00 give 16 on a little-endian host.
            var length = BitConverter.ToInt32(lengthBuf, 0);
            // Caps payloads at 1 MiB. Negative lengths pass this check and are rejected by the
            // callers' <= 0 test.
            if (length > 1048576)
            {
                return -1;
            }
            return length;
        }
        public async Task SerializeAndWrite<T>(Stream stream, T item)
        {
            var serializer = new XmlSerializer(typeof(T));
            var xns = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace keeps the default xsi and xsd
            // declarations out of the output.
            xns.Add("", "");
            var memStream = new MemoryStream();
            serializer.Serialize(memStream, item, xns);

            var serializedData = memStream.ToArray();
            // The frame is the payload plus 5 bytes, so a 200-byte XML body gives a 205-byte
            // buffer.
            var buffer = new byte[serializedData.Length + 1 + sizeof(int)];
            // T must carry MessageAttribute; otherwise GetCustomAttribute returns null and this
            // line throws.
            buffer[0] = (byte)typeof(T).GetCustomAttribute<MessageAttribute>().Type;
            byte[] intBytes = BitConverter.GetBytes(serializedData.Length);
            // Bytes 1 to 4 take the payload length, and the payload itself starts at index 5.
            for (var i = 1; i != sizeof(int) + 1; i++)
            {
                buffer[i] = intBytes[i - 1];
            }
            for (var i = 1 + sizeof(int); i != buffer.Length; i++)
            {
                buffer[i] = serializedData[i - 1 - sizeof(int)];
            }

            await stream.WriteAsync(buffer, 0, buffer.Length);
        }
        public async Task<string> SerializeAndSignAndWrite<T>(Stream stream, T item, RSACryptoServiceProvider rsa)
        {
            var serializer = new XmlSerializer(typeof(T));
            var xns = new XmlSerializerNamespaces();
            xns.Add("", "");
            var memStream = new MemoryStream();
            serializer.Serialize(memStream, item, xns);

            var serializedData = memStream.ToArray();
            // The signature covers only the payload bytes, not the five header bytes. It is only
            // returned; nothing here writes it to the stream.
            var signature = Convert.ToBase64String(rsa.SignData(serializedData, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            var buffer = new byte[serializedData.Length + 1 + sizeof(int)];
            buffer[0] = (byte)typeof(T).GetCustomAttribute<MessageAttribute>().Type;
            byte[] intBytes = BitConverter.GetBytes(serializedData.Length);
            for (var i = 1; i != sizeof(int) + 1; i++)
            {
                buffer[i] = intBytes[i - 1];
            }
            for (var i = 1 + sizeof(int); i != buffer.Length; i++)
            {
                buffer[i] = serializedData[i - 1 - sizeof(int)];
            }

            await stream.WriteAsync(buffer, 0, buffer.Length);
            return signature;
        }

        public async Task<T> Read<T>(Stream stream)
        {
            var messageType = await CheckType(stream);

            // For any T other than MessageType, this throws exactly when the type byte is Unknown.
            // A known byte is accepted whatever T is.
            if (messageType == MessageType.Unknown && messageType.GetType() != typeof(T))
            {
                throw new Exception("Not expected type");
            }
            var messagelength = await CheckLength(stream);
            // A zero-length frame is rejected here, as is a negative length that CheckLength let
            // through.
            if (messagelength <= 0)
            {
                throw new Exception("Bad length");
            }

            byte[] messageBuf = new byte[messagelength];
            if (await ReadFull(stream, messageBuf, messagelength) != messagelength)
            {
                Console.WriteLine("ReadAsync(messageBuf, 0, length) != length");
                // A short read gives default(T) rather than an exception, unlike ReadBytes.
                return default(T);
            }
            try
            {
                var ser = new XmlSerializer(typeof(T));
                // The payload is decoded as UTF-8 text before it is parsed.
                var stringItem = Encoding.UTF8.GetString(messageBuf);
                return (T)ser.Deserialize(new StringReader(stringItem));
            }
            catch (Exception)
            {
                Console.WriteLine("Deser error");
                return default(T);
            }

        }
        /// <summary>
        /// Applies the same frame checks as Read but returns the raw payload. Its exact bytes can
        /// then be checked with VerifySign before Deserialization parses them.
        /// </summary>
        public async Task<byte[]> ReadBytes<T>(Stream stream)
        {
            var messageType = await CheckType(stream);

            if (messageType == MessageType.Unknown && messageType.GetType() != typeof(T))
            {
                throw new Exception("Not expected type");
            }
            var messagelength = await CheckLength(stream);
            if (messagelength <= 0)
            {
                throw new Exception("Bad length");
            }

            byte[] messageBuf = new byte[messagelength];
            if (await ReadFull(stream, messageBuf, messagelength) != messagelength)
            {
                throw new Exception("The stream was not read to the end");
            }
            return messageBuf;
        }
        public async Task<T> Deserialization<T>(byte[] data)
        {
            // Parsing runs on the thread pool. Any failure gives default(T), which is null for
            // reference types.
            return await Task.Run(() => 
            {
                try
                {
                    var ser = new XmlSerializer(typeof(T));
                    var stringItem = Encoding.UTF8.GetString(data);
                    return (T)ser.Deserialize(new StringReader(stringItem));
                }
                catch (Exception)
                {
                    Console.WriteLine("Deserialization error");
                    return default(T);
                }
            });
            
        }
        /// <summary>
        /// Both the data and the signature arrive as Base64 and are decoded before checking. SHA1
        /// matches the hash used by SerializeAndSignAndWrite.
        /// </summary>
        public async Task<bool> VerifySign(string data, string signature, RSACryptoServiceProvider rsa)
        {
            return await Task.Run(() =>
            {
                return rsa.VerifyData(Convert.FromBase64String(data), HashAlgorithm.Create("SHA1"), Convert.FromBase64String(signature));
            });
        }
        public async Task<bool> VerifySign(byte[] data, byte[] signature, RSACryptoServiceProvider rsa)
        {
            return await Task.Run(() =>
            {
                return rsa.VerifyData(data, HashAlgorithm.Create("SHA1"), signature);
            });
        }
        /// <summary>
        /// Fits a raw payload from ReadBytes paired with the Base64 string that
        /// SerializeAndSignAndWrite returns.
        /// </summary>
        public async Task<bool> VerifySign(byte[] data, string signature, RSACryptoServiceProvider rsa)
        {
            return await Task.Run(() =>
            {
                return rsa.VerifyData(data, HashAlgorithm.Create("SHA1"), Convert.FromBase64String(signature));
            });
        }

    }
}
