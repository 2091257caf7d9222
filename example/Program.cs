// Example: plays both callers of MessageHandler, each on its own end of a TCP connection on 127.0.0.1.
// The server side is a stand-in for a licence server, not a real one: it always refuses.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TcpConnectWrap.Models;

namespace TcpConnectWrap.Example
{
    class Program
    {
        /// <summary>
        /// For each ID, opens a fresh loopback connection, runs the server side alongside the
        /// client and prints the refusal with its signature check.
        /// </summary>
        static async Task Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- ID [ID...]");
                // With no IDs the run ends after the usage line with exit code 1.
                Environment.ExitCode = 1;
                return;
            }

            var handler = new MessageHandler();
            // One 2048-bit key signs every answer in this run.
            var serverKey = new RSACryptoServiceProvider(2048);
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint
            // just below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            foreach (var id in args)
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    using (var server = await listener.AcceptTcpClientAsync())
                    {
                        // Serve is started but not awaited, so the server answers while the client
                        // writes and reads. It is awaited only after both reply frames arrive,
                        // which surfaces any server fault.
                        var serving = Serve(handler, server.GetStream(), serverKey);
                        var stream = client.GetStream();
                        await handler.SerializeAndWrite(stream, new LicRequest { project = "example", indentifier = id });

                        // The raw payload bytes are kept so the signature is checked over exactly
                        // what arrived, and only then are they deserialized.
                        var answerBytes = await handler.ReadBytes<LicAnswer>(stream);
                        // Reads follow the server's write order: the signed answer first, then the
                        // signature with the public key.
                        var extra = await handler.Read<AdditionalLicData>(stream);
                        await serving;
                        var publicKey = new RSACryptoServiceProvider();
                        publicKey.FromXmlString(extra.certificate.openCert);
                        var verified = await handler.VerifySign(answerBytes, extra.signature, publicKey);
                        var answer = await handler.Deserialization<LicAnswer>(answerBytes);
                        Console.WriteLine($"{id}: active={answer.active}, error=\"{answer.errorMessage}\", signature verified={verified}");
                    }
                }
            }
            listener.Stop();
        }

        // The licence server's part: reads the request and always answers with a signed refusal.
        static async Task Serve(MessageHandler handler, Stream stream, RSACryptoServiceProvider key)
        {
            var request = await handler.Read<LicRequest>(stream);
            var answer = new LicAnswer { active = false, isError = true, errorMessage = $"licence refused for '{request.indentifier}'" };
            // Writes the answer frame and returns its signature as text, which the next frame
            // carries.
            var signature = await handler.SerializeAndSignAndWrite(stream, answer, key);
            // ToXmlString(false) exports only the public parameters, from which the client
            // rebuilds its verifying key.
            var certificate = new CertInfo { openCert = key.ToXmlString(false), issuedDate = DateTime.Now };
            await handler.SerializeAndWrite(stream, new AdditionalLicData { signature = signature, certificate = certificate });
        }
    }
}
