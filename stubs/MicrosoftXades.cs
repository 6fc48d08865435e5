// Stand-in for the XAdES object model Microsoft.Xades that the XAdES library FirmaXadesNet ships (not served by
// any registry here): XadesSignedXml, a SignedXml read from a ds:Signature element, and the XAdES properties the
// library reads through it. Only the members that are called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        private XmlElement signatureElement;

        public XadesObject XadesObject { get; private set; }
        public UnsignedProperties UnsignedProperties => XadesObject.QualifyingProperties.UnsignedProperties;

        /// <summary>
        /// Only the internal Load sets signatureElement and XadesObject. A caller that builds the
        /// object here and calls LoadXml gets the base SignedXml behaviour, so UnsignedProperties
        /// and GetSigningCertificate then fail. Microsoft.Xades overrides LoadXml to read the XAdES
        /// object as well.
        /// </summary>
        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        internal static XadesSignedXml Load(XmlDocument document, XmlElement signature)
        {
            XadesSignedXml xml = new XadesSignedXml(document);
            xml.LoadXml(signature);
            xml.signatureElement = signature;
            xml.XadesObject = new XadesObject(signature);
            return xml;
        }

        public XmlElement GetSignatureElement() => signatureElement;

        public X509Certificate2 GetSigningCertificate() =>
            new X509Certificate2(Convert.FromBase64String(XadesXml.Child(signatureElement, "ds:KeyInfo/ds:X509Data/ds:X509Certificate").InnerText));

        /// <summary>The reference to the signed content (not the one to the SignedProperties).</summary>
        public Reference GetContentReference()
        {
            foreach (Reference reference in SignedInfo.References)
            {
                if (reference.Type != XadesXml.SignedPropertiesType) return reference;
            }
            return null;
        }
    }

    public class XadesObject
    {
        public string Id { get; }
        public QualifyingProperties QualifyingProperties { get; }

        internal XadesObject(XmlElement signature)
        {
            XmlElement obj = XadesXml.Child(signature, "ds:Object[xades:QualifyingProperties]");
            Id = obj?.GetAttribute("Id") ?? "";
            QualifyingProperties = new QualifyingProperties(signature, XadesXml.Child(obj, "xades:QualifyingProperties"));
        }
    }

    public class QualifyingProperties
    {
        public SignedProperties SignedProperties { get; }
        public UnsignedProperties UnsignedProperties { get; }

        internal QualifyingProperties(XmlElement signature, XmlElement element)
        {
            SignedProperties = new SignedProperties(XadesXml.Child(element, "xades:SignedProperties"));
            UnsignedProperties = new UnsignedProperties(signature, XadesXml.Child(element, "xades:UnsignedProperties/xades:UnsignedSignatureProperties"));
        }
    }

    public class SignedProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; }

        internal SignedProperties(XmlElement element)
        {
            SignedSignatureProperties = new SignedSignatureProperties(XadesXml.Child(element, "xades:SignedSignatureProperties/xades:SigningTime"));
        }
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; }

        internal SignedSignatureProperties(XmlElement signingTime)
        {
            if (signingTime != null) SigningTime = XmlConvert.ToDateTime(signingTime.InnerText, XmlDateTimeSerializationMode.Local);
        }
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; }

        internal UnsignedProperties(XmlElement signature, XmlElement unsignedSignatureProperties)
        {
            UnsignedSignatureProperties = new UnsignedSignatureProperties(signature.OwnerDocument, unsignedSignatureProperties);
        }
    }

    public class UnsignedSignatureProperties
    {
        public List<XadesSignedXml> CounterSignatureCollection { get; } = new List<XadesSignedXml>();
        public List<TimeStamp> SignatureTimeStampCollection { get; } = new List<TimeStamp>();

        internal UnsignedSignatureProperties(XmlDocument document, XmlElement element)
        {
            if (element == null) return;
            foreach (XmlElement counter in element.SelectNodes("xades:CounterSignature/ds:Signature", XadesXml.Namespaces))
            {
                CounterSignatureCollection.Add(XadesSignedXml.Load(document, counter));
            }
            foreach (XmlElement stamp in element.SelectNodes("xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", XadesXml.Namespaces))
            {
                SignatureTimeStampCollection.Add(new TimeStamp(new EncapsulatedTimeStamp(stamp)));
            }
        }
    }

    public class TimeStamp
    {
        public EncapsulatedTimeStamp EncapsulatedTimeStamp { get; }

        internal TimeStamp(EncapsulatedTimeStamp encapsulatedTimeStamp)
        {
            EncapsulatedTimeStamp = encapsulatedTimeStamp;
        }
    }

    public class EncapsulatedTimeStamp
    {
        private readonly XmlElement element;

        public byte[] PkiData => Convert.FromBase64String(element.InnerText);

        internal EncapsulatedTimeStamp(XmlElement element)
        {
            this.element = element;
        }

        public XmlElement GetXml() => element;
    }

    /// <summary>Names, namespaces and the canonical form shared by the XAdES stand-in.</summary>
    internal static class XadesXml
    {
        internal const string XadesNamespaceUrl = "http://uri.etsi.org/01903/v1.3.2#";
        internal const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        internal static readonly XmlNamespaceManager Namespaces = CreateNamespaces();

        private static XmlNamespaceManager CreateNamespaces()
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xades", XadesNamespaceUrl);
            return ns;
        }

        internal static XmlElement Child(XmlElement parent, string path) => parent?.SelectSingleNode(path, Namespaces) as XmlElement;

        /// <summary>Creates an element from a "ds:" or "xades:" qualified name.</summary>
        internal static XmlElement Create(XmlDocument doc, string qualifiedName)
        {
            string prefix = qualifiedName.Substring(0, qualifiedName.IndexOf(':'));
            return doc.CreateElement(qualifiedName, Namespaces.LookupNamespace(prefix));
        }

        internal static XmlElement Append(XmlElement parent, string qualifiedName) => (XmlElement)parent.AppendChild(Create(parent.OwnerDocument, qualifiedName));

        /// <summary>The signature's xades:UnsignedProperties/xades:UnsignedSignatureProperties, made where missing.</summary>
        internal static XmlElement UnsignedSignatureProperties(XmlElement signature)
        {
            XmlElement qualifying = Child(signature, "ds:Object/xades:QualifyingProperties");
            XmlElement unsigned = Child(qualifying, "xades:UnsignedProperties") ?? Append(qualifying, "xades:UnsignedProperties");
            return Child(unsigned, "xades:UnsignedSignatureProperties") ?? Append(unsigned, "xades:UnsignedSignatureProperties");
        }

        /// <summary>Exclusive C14N of an element on its own, as SignedXml computes it for a same-document reference.</summary>
        internal static byte[] Canonical(XmlElement element)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(element.OuterXml);
            XmlDsigExcC14NTransform transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(doc);
            MemoryStream output = new MemoryStream();
            ((Stream)transform.GetOutput(typeof(Stream))).CopyTo(output);
            return output.ToArray();
        }
    }
}
