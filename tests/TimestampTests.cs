/*
 * Checks that signing with a time-stamp authority URL attaches a timestamp that GetStampInfo
 * reports, that a countersignature is timestamped when the URL arrives base64-encoded, and that an
 * unreachable URL makes signing fail without touching the document. xUnit creates one TsaFixture,
 * shares it across every test in the class and disposes it afterwards, while each test gets a new
 * Crypto and a document of its own.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Xml;
using TsaStandIn;
using Xunit;

namespace GARRODEX.Tests
{
    /// <summary>The stand-in TSA of stubs/TsaServer, on a free loopback port for the tests of one class.</summary>
    public sealed class TsaFixture : IDisposable
    {
        /// <summary>
        /// The port is picked when the fixture is built, and the constructor starts the server on
        /// that URL.
        /// </summary>
        public string Url { get; } = "http://127.0.0.1:" + FreePort() + "/tsa/";
        public TsaServer Server { get; }

        public TsaFixture()
        {
            Server = new TsaServer(Url);
            Server.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS assign a free loopback port, which is read back after Start; Stop
            // releases it so the number can be bound again.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => Server.Dispose();
    }

    public class TimestampTests : IClassFixture<TsaFixture>
    {
        private readonly Crypto crypto = new Crypto();
        private readonly TsaFixture tsa;

        public TimestampTests(TsaFixture tsa)
        {
            this.tsa = tsa;
            // xUnit builds a new instance of this class for each test, so this runs before every
            // test.
            Pki.Install();
        }

        /// <summary>
        /// Returns null when no signature element carries that id, and the cast lets null through.
        /// </summary>
        private XmlElement SigListEntry(string name, string id)
        {
            XmlDocument list = new XmlDocument();
            list.LoadXml(crypto.GetSigList(name));
            return (XmlElement)list.SelectSingleNode("/root/signature[@id='" + id + "']");
        }

        /// <summary>
        /// BitConverter yields "0A-FF"; removing the dashes gives uppercase "0AFF", the form the
        /// stamp attributes use.
        /// </summary>
        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        [Fact]
        public void SignDocument2_WithTsa_AddsASignatureTimeStampReadBackByGetStampInfo()
        {
            string name = crypto.CreateDocument();
            string id = crypto.SignDocument2(name, Pki.File("alice.pfx"), Pki.Password, tsa.Url);
            // On failure the last error from Crypto becomes the assertion message.
            Assert.True(id.StartsWith("Signature-"), crypto.GetLastError());
            Assert.NotEqual("", SigListEntry(name, id).GetAttribute("timestamp"));
            Assert.Equal("<root><signature id='" + id + "' sign_type='0' validation='Valid'/></root>", crypto.ValidateSignatures(name));

            // Recomputes the expected stamped hash: the SignatureValue element alone,
            // exclusive-canonicalized, then SHA-256; whitespace is preserved because it changes
            // the canonical bytes.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(crypto.GetDocumentContent(name));
            XmlDocument signatureValue = new XmlDocument { PreserveWhitespace = true };
            signatureValue.LoadXml(doc.GetElementsByTagName("ds:SignatureValue")[0].OuterXml);
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(signatureValue);
            byte[] hash = SHA256.Create().ComputeHash((Stream)c14n.GetOutput(typeof(Stream)));

            XmlDocument info = new XmlDocument();
            info.LoadXml(crypto.GetStampInfo(name, id));
            XmlElement stamp = (XmlElement)info.SelectSingleNode("/root/timestamp");
            XmlElement tsaInfo = (XmlElement)stamp.SelectSingleNode("TSA");
            // The server certificate is rebuilt from its encoded bytes so issuer, subject and
            // expiry use .NET's formatting, as the stamp info does.
            X509Certificate2 tsaCert = new X509Certificate2(tsa.Server.Certificate.GetEncoded());
            Assert.Equal(Hex(hash), stamp.GetAttribute("data_hash"));
            Assert.Matches("^[0-9A-F]+$", stamp.GetAttribute("serial_number"));
            // The creation time must fall between two minutes before and one minute after now.
            Assert.InRange(DateTime.ParseExact(stamp.GetAttribute("created"), "dd.MM.yyyy HH':'mm':'ss 'GMT'", null), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
            Assert.Equal(tsaCert.Issuer, tsaInfo.GetAttribute("issuer_name"));
            // Unsigned bytes avoid a leading sign byte, so the hex matches the stored serial.
            Assert.Equal(Hex(tsa.Server.Certificate.SerialNumber.ToByteArrayUnsigned()), tsaInfo.GetAttribute("issuer_serial"));
            Assert.Equal(tsaCert.Subject, tsaInfo.GetAttribute("tsa_name"));
            Assert.Equal(tsaCert.NotAfter.ToString("dd.MM.yyyy HH':'mm':'ss 'GMT'"), tsaInfo.GetAttribute("tsa_to_date"));
        }

        [Fact]
        public void SignSignature2_WithTsaInBase64_TimestampsTheCountersignature()
        {
            string name = crypto.CreateDocument();
            string parent = crypto.SignDocument3(name, Pki.Cert("bob").Thumbprint);
            // The TSA URL is passed in base64 here, unlike the plain URL in the first test.
            string counter = crypto.SignSignature2(name, parent, Pki.File("alice.pfx"), Pki.Password, crypto.ConvertToBase64String(tsa.Url));
            Assert.True(counter.StartsWith("Signature-") && counter != parent, crypto.GetLastError());

            Assert.Equal(parent, SigListEntry(name, counter).GetAttribute("child_id"));
            Assert.NotEqual("", SigListEntry(name, counter).GetAttribute("timestamp"));
            // The parent was signed without a TSA, so only the countersignature carries a
            // timestamp.
            Assert.Equal("", SigListEntry(name, parent).GetAttribute("timestamp"));
            Assert.Equal(1, crypto.ValidateSignature(name, parent));
            Assert.Equal(1, crypto.ValidateSignature(name, counter));
            Assert.StartsWith("<root><timestamp ", crypto.GetStampInfo(name, counter));
        }

        [Fact]
        public void Signing_WithATsaThatNothingAnswers_FailsAndLeavesTheDocumentAsItWas()
        {
            string name = crypto.CreateDocument();
            string before = crypto.GetDocumentContent(name);
            // A fresh free port with nothing listening, so the request to the TSA is never
            // answered.
            string unanswered = "http://127.0.0.1:" + TsaFixture.FreePort() + "/tsa/";

            // An empty id is how signing reports failure.
            Assert.Equal("", crypto.SignDocument1(name, "CurrentUser", "My", (int)OpenFlags.ReadOnly, unanswered));
            Assert.NotEqual("", crypto.GetLastError());
            // The failed signing must leave the content byte-for-byte equal and the status
            // "Clean".
            Assert.Equal(before, crypto.GetDocumentContent(name));
            Assert.Equal("Clean", crypto.GetDocumentStatus(name));
        }
    }
}
