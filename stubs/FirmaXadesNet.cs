// Stand-in for the XAdES signing library FirmaXadesNet (not served by any registry here): only the types and
// members the library calls, written from those calls. It signs for real (RSA, exclusive C14N, XAdES
// SignedProperties), countersigns, loads, validates with SignedXml.CheckSignature and upgrades to XAdES-T
// through an RFC 3161 time-stamp authority; the RFC 3161 and CMS work is handed on to BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;
using Microsoft.Xades;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using BcTimeStampToken = Org.BouncyCastle.Tsp.TimeStampToken;

namespace FirmaXadesNet.Crypto
{
    public class SignatureMethod
    {
        public static readonly SignatureMethod RSAwithSHA256 = new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", HashAlgorithmName.SHA256);

        public string URI { get; }
        public HashAlgorithmName Hash { get; }

        private SignatureMethod(string uri, HashAlgorithmName hash)
        {
            URI = uri;
            Hash = hash;
        }
    }

    public class DigestMethod
    {
        public static readonly DigestMethod SHA1 = new DigestMethod(SignedXml.XmlDsigSHA1Url, "1.3.14.3.2.26", "SHA1");
        public static readonly DigestMethod SHA256 = new DigestMethod(SignedXml.XmlDsigSHA256Url, "2.16.840.1.101.3.4.2.1", "SHA256");

        public string URI { get; }
        public string Oid { get; }
        private readonly string name;

        private DigestMethod(string uri, string oid, string name)
        {
            URI = uri;
            Oid = oid;
            this.name = name;
        }

        public byte[] ComputeHash(byte[] data)
        {
            using (HashAlgorithm h = HashAlgorithm.Create(name)) return h.ComputeHash(data);
        }
    }

    public class Signer : IDisposable
    {
        public X509Certificate2 Certificate { get; }
        public RSA SigningKey { get; }

        public Signer(X509Certificate2 certificate)
        {
            Certificate = certificate;
            SigningKey = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
        }

        public void Dispose()
        {
        }
    }
}

namespace FirmaXadesNet.Signature.Parameters
{
    public enum SignaturePackaging
    {
        INTERNALLY_DETACHED
    }

    public class SignatureParameters
    {
        public SignatureMethod SignatureMethod { get; set; } = SignatureMethod.RSAwithSHA256;
        public DateTime SigningDate { get; set; } = DateTime.Now;
        public Signer Signer { get; set; }
        public SignaturePackaging SignaturePackaging { get; set; }
        public string ElementIdToSign { get; set; }
    }
}

namespace FirmaXadesNet.Signature
{
    public class SignatureDocument
    {
        public XmlDocument Document { get; set; }
        public XadesSignedXml XadesSignature { get; set; }
    }
}

namespace FirmaXadesNet
{
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }

    public class XadesService
    {
        /// <summary>Id of the signature that the last Sign or CounterSign made.</summary>
        public string SignatureId { get; private set; }

        /// <summary>
        /// This stub ignores SignaturePackaging and always appends the signature as the last child
        /// of the root element, referencing the element whose id, Id or ID attribute equals
        /// ElementIdToSign. FirmaXadesNet instead chooses the layout (enveloped, enveloping or
        /// detached) from the packaging value.
        /// </summary>
        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(input);
            string id = parameters.ElementIdToSign;
            XmlElement target = doc.SelectSingleNode("//*[@id='" + id + "' or @Id='" + id + "' or @ID='" + id + "']") as XmlElement
                ?? throw new ArgumentException("Element to sign not found: " + id);

            XmlElement signature = BuildSignature(doc, target, "#" + id, parameters, "XadesObjectId-");
            doc.DocumentElement.AppendChild(signature);
            return new SignatureDocument { Document = doc, XadesSignature = XadesSignedXml.Load(doc, signature) };
        }

        public SignatureDocument CounterSign(SignatureDocument sigDocument, SignatureParameters parameters)
        {
            XmlDocument doc = sigDocument.Document;
            XmlElement parent = sigDocument.XadesSignature.GetSignatureElement();
            XmlElement signatureValue = XadesXml.Child(parent, "ds:SignatureValue");

            XmlElement counter = BuildSignature(doc, signatureValue, "#" + signatureValue.GetAttribute("Id"), parameters, "CounterSignature-XadesObjectId-");
            XmlElement holder = XadesXml.Create(doc, "xades:CounterSignature");
            holder.AppendChild(counter);
            XadesXml.UnsignedSignatureProperties(parent).AppendChild(holder);

            return new SignatureDocument { Document = doc, XadesSignature = XadesSignedXml.Load(doc, parent) };
        }

        public SignatureDocument[] Load(XmlDocument xmlDocument)
        {
            List<SignatureDocument> list = new List<SignatureDocument>();
            foreach (XmlElement e in xmlDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                list.Add(new SignatureDocument { Document = xmlDocument, XadesSignature = XadesSignedXml.Load(xmlDocument, e) });
            }
            return list.ToArray();
        }

        public SignatureDocument[] Load(Stream input)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(input);
            return Load(doc);
        }

        public ValidationResult Validate(SignatureDocument sigDocument)
        {
            XadesSignedXml signature = sigDocument.XadesSignature;
            bool valid;
            try
            {
                // This stub checks only the XML-DSig signature against the public key of the
                // certificate in KeyInfo, and it turns a CryptographicException into an invalid
                // result. FirmaXadesNet's validator also checks the signature time-stamp.
                valid = signature.CheckSignature(signature.GetSigningCertificate().PublicKey.Key);
            }
            catch (CryptographicException)
            {
                valid = false;
            }
            return new ValidationResult { IsValid = valid, Message = valid ? "The signature is valid." : "The signature is not valid." };
        }

        private XmlElement BuildSignature(XmlDocument doc, XmlElement target, string targetUri, SignatureParameters parameters, string objectIdPrefix)
        {
            string guid = Guid.NewGuid().ToString();
            SignatureId = "Signature-" + guid;

            XmlElement signature = XadesXml.Create(doc, "ds:Signature");
            signature.SetAttribute("Id", SignatureId);
            XmlElement signedInfo = XadesXml.Append(signature, "ds:SignedInfo");
            XadesXml.Append(signedInfo, "ds:CanonicalizationMethod").SetAttribute("Algorithm", SignedXml.XmlDsigExcC14NTransformUrl);
            XadesXml.Append(signedInfo, "ds:SignatureMethod").SetAttribute("Algorithm", parameters.SignatureMethod.URI);

            XmlElement obj = XadesXml.Create(doc, "ds:Object");
            obj.SetAttribute("Id", objectIdPrefix + guid);
            XmlElement qualifying = XadesXml.Append(obj, "xades:QualifyingProperties");
            qualifying.SetAttribute("Target", "#" + SignatureId);
            XmlElement signedProperties = XadesXml.Append(qualifying, "xades:SignedProperties");
            signedProperties.SetAttribute("Id", "SignedProperties-" + guid);
            // The SignedSignatureProperties written here hold only SigningTime. FirmaXadesNet also
            // writes the SigningCertificate property that XAdES-BES requires.
            XadesXml.Append(XadesXml.Append(signedProperties, "xades:SignedSignatureProperties"), "xades:SigningTime").InnerText =
                XmlConvert.ToString(parameters.SigningDate, XmlDateTimeSerializationMode.Local);

            AppendReference(signedInfo, targetUri, null, target, DigestMethod.SHA256);
            AppendReference(signedInfo, "#SignedProperties-" + guid, XadesXml.SignedPropertiesType, signedProperties, DigestMethod.SHA256);

            XmlElement signatureValue = XadesXml.Append(signature, "ds:SignatureValue");
            signatureValue.SetAttribute("Id", "SignatureValue-" + guid);
            signatureValue.InnerText = Convert.ToBase64String(
                parameters.Signer.SigningKey.SignData(XadesXml.Canonical(signedInfo), parameters.SignatureMethod.Hash, RSASignaturePadding.Pkcs1));

            XadesXml.Append(XadesXml.Append(XadesXml.Append(signature, "ds:KeyInfo"), "ds:X509Data"), "ds:X509Certificate").InnerText =
                Convert.ToBase64String(parameters.Signer.Certificate.RawData);
            signature.AppendChild(obj);
            return signature;
        }

        private static void AppendReference(XmlElement signedInfo, string uri, string type, XmlElement target, DigestMethod digest)
        {
            XmlElement reference = XadesXml.Append(signedInfo, "ds:Reference");
            reference.SetAttribute("URI", uri);
            if (type != null) reference.SetAttribute("Type", type);
            XadesXml.Append(XadesXml.Append(reference, "ds:Transforms"), "ds:Transform").SetAttribute("Algorithm", SignedXml.XmlDsigExcC14NTransformUrl);
            XadesXml.Append(reference, "ds:DigestMethod").SetAttribute("Algorithm", digest.URI);
            XadesXml.Append(reference, "ds:DigestValue").InnerText = Convert.ToBase64String(digest.ComputeHash(XadesXml.Canonical(target)));
        }
    }

    /// <summary>An RFC 3161 time-stamp token, as read back from a signature.</summary>
    public class TimeStampToken
    {
        public byte[] SerialNumber { get; }
        public DateTime Time { get; }
        public byte[] HashedMessage { get; }
        public TsaInformation TsaInformation { get; }

        public TimeStampToken(byte[] encoded)
        {
            BcTimeStampToken token = new BcTimeStampToken(new CmsSignedData(encoded));
            SerialNumber = token.TimeStampInfo.SerialNumber.ToByteArrayUnsigned();
            Time = token.TimeStampInfo.GenTime;
            HashedMessage = token.TimeStampInfo.GetMessageImprintDigest();
            foreach (Org.BouncyCastle.X509.X509Certificate cert in token.GetCertificates().EnumerateMatches(token.SignerID))
            {
                TsaInformation = new TsaInformation(new X509Certificate2(cert.GetEncoded()), cert.SerialNumber.ToByteArrayUnsigned());
                break;
            }
        }
    }

    public class TsaInformation
    {
        public X509Certificate2 TsaCert { get; }
        public X500DistinguishedName TsaCertIssuerName => TsaCert.IssuerName;
        public byte[] TsaCertSerialNumber { get; }

        public TsaInformation(X509Certificate2 tsaCert, byte[] serialNumber)
        {
            TsaCert = tsaCert;
            TsaCertSerialNumber = serialNumber;
        }
    }
}

namespace FirmaXadesNet.Clients
{
    public class TimeStampClient
    {
        private readonly string url;

        public TimeStampClient(string url)
        {
            this.url = url;
        }

        /// <summary>Asks the TSA for a token over the hash (RFC 3161 over HTTP) and returns the token's DER.</summary>
        public byte[] GetTimeStamp(byte[] hash, DigestMethod digestMethod, bool certReq)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(certReq);
            TimeStampRequest request = generator.Generate(digestMethod.Oid, hash, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            byte[] body = request.GetEncoded();

            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.ContentLength = body.Length;
            using (Stream s = http.GetRequestStream()) s.Write(body, 0, body.Length);

            MemoryStream answer = new MemoryStream();
            using (WebResponse response = http.GetResponse())
            using (Stream s = response.GetResponseStream()) s.CopyTo(answer);

            TimeStampResponse tsr = new TimeStampResponse(answer.ToArray());
            tsr.Validate(request);
            if (tsr.TimeStampToken == null) throw new TspException("The TSA refused the request: " + tsr.GetStatusString());
            return tsr.TimeStampToken.GetEncoded();
        }
    }
}

namespace FirmaXadesNet.Upgraders.Parameters
{
    public class UpgradeParameters
    {
        public Clients.TimeStampClient TimeStampClient { get; set; }
        public DigestMethod DigestMethod { get; set; } = DigestMethod.SHA256;
    }
}

namespace FirmaXadesNet.Upgraders
{
    using FirmaXadesNet.Upgraders.Parameters;

    public enum SignatureFormat
    {
        XAdES_T
    }

    public class XadesUpgraderService
    {
        /// <summary>XAdES-T: a SignatureTimeStamp over the canonical SignatureValue, added in the document itself.</summary>
        public void Upgrade(SignatureDocument sigDocument, SignatureFormat toFormat, UpgradeParameters parameters)
        {
            XmlElement signature = sigDocument.XadesSignature.GetSignatureElement();
            byte[] hash = parameters.DigestMethod.ComputeHash(XadesXml.Canonical(XadesXml.Child(signature, "ds:SignatureValue")));
            byte[] token = parameters.TimeStampClient.GetTimeStamp(hash, parameters.DigestMethod, true);

            XmlDocument doc = signature.OwnerDocument;
            XmlElement stamp = XadesXml.Create(doc, "xades:SignatureTimeStamp");
            stamp.SetAttribute("Id", "SignatureTimeStamp-" + Guid.NewGuid());
            XadesXml.Append(stamp, "ds:CanonicalizationMethod").SetAttribute("Algorithm", SignedXml.XmlDsigExcC14NTransformUrl);
            XadesXml.Append(stamp, "xades:EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(token);
            XadesXml.UnsignedSignatureProperties(signature).AppendChild(stamp);

            sigDocument.XadesSignature = XadesSignedXml.Load(doc, signature);
        }
    }
}
