/*
 * Checks MessageHandler's framing and signing on in-memory streams, where a frame is a type byte,
 * a four-byte length and the payload. Frames from the handler or built by hand are read back in
 * write order, with assertions on values, signatures, nulls and exception messages. TrickleStream
 * checks that a message arriving three bytes at a time still reads whole.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TcpConnectWrap.Models;
using Xunit;

namespace TcpConnectWrap.Tests
{
    public class MessageHandlerTests
    {
        private readonly MessageHandler _handler = new MessageHandler();

        // Hands out at most three bytes per read, as a socket may.
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data)
            {
            }
            /// <summary>
            /// Only this array-based ReadAsync overload is capped: a request for 10 bytes returns
            /// at most 3, so the reader must keep reading until the payload is complete.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                return base.ReadAsync(buffer, offset, Math.Min(count, 3), token);
            }
        }

        /// <summary>
        /// Builds a frame by hand so the declared length can differ from the payload, then rewinds
        /// so reading starts at the type byte.
        /// </summary>
        private static MemoryStream Frame(byte type, int length, byte[] payload)
        {
            var stream = new MemoryStream();
            stream.WriteByte(type);
            stream.Write(BitConverter.GetBytes(length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public async Task WritesFramesAndReadsThemBackInOrder()
        {
            var stream = new MemoryStream();
            await _handler.SerializeAndWrite(stream, new LicRequest { project = "p", indentifier = "host-1", CRMID = 7, RMS = "r" });
            // Subtracting the five header bytes gives the payload length. A 105-byte stream holds
            // 100 payload bytes, which puts the next frame's type byte at index 105.
            var firstLength = (int)stream.Length - 5;
            var issued = new DateTime(2026, 1, 2, 3, 4, 5);
            await _handler.SerializeAndWrite(stream, new CertInfo { openCert = "cert", issuedDate = issued });
            var bytes = stream.ToArray();
            Assert.Equal((byte)MessageType.LicenseRequest, bytes[0]);
            Assert.Equal(firstLength, BitConverter.ToInt32(bytes, 1));
            Assert.Equal((byte)MessageType.CertInfo, bytes[5 + firstLength]);

            // Writing left the position at the end, so rewinding lets both frames be read back in
            // the order written.
            stream.Position = 0;
            var request = await _handler.Read<LicRequest>(stream);
            var cert = await _handler.Read<CertInfo>(stream);
            Assert.Equal(("p", "host-1", 7, "r"), (request.project, request.indentifier, request.CRMID, request.RMS));
            Assert.Equal(("cert", issued), (cert.openCert, cert.issuedDate));
        }

        [Fact]
        public async Task SignedAnswerVerifiesWithTheSentKeyAndNotOnceChanged()
        {
            var key = new RSACryptoServiceProvider(1024);
            var stream = new MemoryStream();
            var sent = new LicAnswer { licId = "lic-1", active = true, errorMessage = "none" };
            var signature = await _handler.SerializeAndSignAndWrite(stream, sent, key);
            var certificate = new CertInfo { openCert = key.ToXmlString(false) };
            await _handler.SerializeAndWrite(stream, new AdditionalLicData { signature = signature, certificate = certificate });

            stream.Position = 0;
            var data = await _handler.ReadBytes<LicAnswer>(stream);
            var extra = await _handler.Read<AdditionalLicData>(stream);
            var publicKey = new RSACryptoServiceProvider();
            publicKey.FromXmlString(extra.certificate.openCert);
            // The three VerifySign overloads take the payload and the signature as Base64 text, as
            // bytes, or mixed, and all must accept the same pair.
            Assert.True(await _handler.VerifySign(Convert.ToBase64String(data), extra.signature, publicKey));
            Assert.True(await _handler.VerifySign(data, Convert.FromBase64String(extra.signature), publicKey));
            Assert.True(await _handler.VerifySign(data, extra.signature, publicKey));
            var answer = await _handler.Deserialization<LicAnswer>(data);
            Assert.Equal(("lic-1", true, "none"), (answer.licId, answer.active, answer.errorMessage));

            // Flipping the lowest bit of the middle byte changes the signed data, which must make
            // verification fail.
            data[data.Length / 2] ^= 1;
            Assert.False(await _handler.VerifySign(data, extra.signature, publicKey));
        }

        [Fact]
        public async Task RejectsUnknownTypesBadLengthsShortAndForeignPayloads()
        {
            var xml = Encoding.UTF8.GetBytes("<LicRequest><project>p</project></LicRequest>");
            // Type byte 254 is not expected, so Read throws a plain Exception, which ThrowsAsync
            // matches exactly.
            var unknown = await Assert.ThrowsAsync<Exception>(() => _handler.Read<LicRequest>(Frame(254, xml.Length, xml)));
            Assert.Equal("Not expected type", unknown.Message);
            // A zero length and one just above 1 MiB (1048576) are both refused with the same
            // message.
            foreach (var length in new[] { 0, 1048577 })
            {
                var bad = await Assert.ThrowsAsync<Exception>(() => _handler.ReadBytes<LicRequest>(Frame(0, length, xml)));
                Assert.Equal("Bad length", bad.Message);
            }

            // Declaring one byte more than the payload leaves the frame short: Read yields null
            // while ReadBytes throws.
            Assert.Null(await _handler.Read<LicRequest>(Frame(0, xml.Length + 1, xml)));
            await Assert.ThrowsAsync<Exception>(() => _handler.ReadBytes<LicRequest>(Frame(0, xml.Length + 1, xml)));

            // A request payload read as CertInfo yields null rather than an exception, whether it
            // is framed or passed straight to Deserialization.
            Assert.Null(await _handler.Read<CertInfo>(Frame(3, xml.Length, xml)));
            Assert.Null(await _handler.Deserialization<CertInfo>(xml));
        }

        [Fact]
        public async Task ReadsAMessageThatArrivesAFewBytesAtATime()
        {
            var written = new MemoryStream();
            await _handler.SerializeAndWrite(written, new LicRequest { project = "p", indentifier = "alpha.example" });

            var request = await _handler.Read<LicRequest>(new TrickleStream(written.ToArray()));
            Assert.Equal("alpha.example", request.indentifier);
        }
    }
}
