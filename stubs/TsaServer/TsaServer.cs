// Stand-in for a time-stamp authority (TSA): a small program that listens on the loopback URL it is given and
// answers RFC 3161 requests over HTTP (application/timestamp-query in, application/timestamp-reply out). It makes
// its own TSA key and certificate (extended key usage timeStamping) at start; the TSP work is BouncyCastle's.
// Start: mono TsaServer.exe http://127.0.0.1:8318/tsa/
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaStandIn
{
    public class TsaServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TimeStampResponseGenerator responses;
        private long serial;

        public X509Certificate Certificate { get; }

        public TsaServer(string url)
        {
            listener.Prefixes.Add(url);

            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();

            // The certificate is self-signed, with issuer equal to subject and signed by its own
            // new key at each start. A client therefore cannot chain it to a fixed CA, as it would
            // a real time-stamp authority's certificate.
            X509V3CertificateGenerator cert = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Stand-in TSA, O=Security tests");
            cert.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            cert.SetIssuerDN(name);
            cert.SetSubjectDN(name);
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddYears(10));
            cert.SetPublicKey(pair.Public);
            cert.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            Certificate = cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

            TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(pair.Private, Certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.4146.2.3");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { Certificate }));
            responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                try
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    TimeStampRequest request = new TimeStampRequest(body.ToArray());
                    byte[] answer = responses.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (TsaServer server = new TsaServer(args.Length > 0 ? args[0] : "http://127.0.0.1:8318/tsa/"))
            {
                server.Start();
                Console.WriteLine("Stand-in TSA listening; Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
