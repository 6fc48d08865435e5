/*
 * Tests Crypto's encryption against the test PKI, which the constructor installs so that Bob's key
 * is in the CurrentUser store My. Each test fills a document with a recipient and an attachment
 * and encrypts it for certificates from a file, a base64 list or a store. It then checks the
 * EncryptedKey elements, that the Crypted status refuses edits and signing, and that decryption
 * returns the earlier status.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Xunit;

namespace GARRODEX.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// The message checked after an operation that the document's status forbids.
        /// </summary>
        private const string Refused = "Текущий статус электронного документа не позволяет выполнить операцию.";
        private readonly Crypto crypto = new Crypto();

        public EncryptionTests()
        {
            Pki.Install();
        }

        private string FilledDocument()
        {
            string name = crypto.CreateDocument();
            crypto.AddRecipient(name, "Org", "Dept", "Head", "Ivanov");
            crypto.AddAttachment2(name, "a.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes("attachment")));
            return name;
        }

        /// <summary>
        /// The encrypted content must have an EncryptedData root; one EncryptedKey is expected per
        /// certificate.
        /// </summary>
        private XmlNodeList EncryptedKeys(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(crypto.GetDocumentContent(name));
            Assert.Equal("EncryptedData", doc.DocumentElement.LocalName);
            return doc.GetElementsByTagName("EncryptedKey");
        }

        /// <summary>
        /// The Recipient attribute of the key holds the certificate serial number. Decryption finds
        /// Bob's stored key and restores the XML declaration, the recipients and the attachment.
        /// </summary>
        [Fact]
        public void EncryptDocument2_EncryptsForTheCertificateFile_AndDecryptDocumentRestoresTheFields()
        {
            string name = FilledDocument();
            string recipients = crypto.GetRecipients(name);

            Assert.Equal(0, crypto.EncryptDocument2(name, Pki.File("bob.cer")));
            Assert.Equal("Crypted", crypto.GetDocumentStatus(name));
            Assert.Equal(Pki.Cert("bob").SerialNumber, ((XmlElement)EncryptedKeys(name)[0]).GetAttribute("Recipient"));
            Assert.Equal(-1, crypto.AddRecipient(name, "Org", "", "", ""));
            Assert.Equal(Refused, crypto.GetLastError());
            Assert.Equal("", crypto.SignDocument2(name, Pki.File("alice.pfx"), Pki.Password));
            Assert.Equal(Refused, crypto.GetLastError());

            Assert.Equal(0, crypto.DecryptDocument(name));
            Assert.Equal("Filled", crypto.GetDocumentStatus(name));
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", crypto.GetDocumentContent(name));
            Assert.Equal(recipients, crypto.GetRecipients(name));
            Assert.Equal("attachment", crypto.ConvertFromBase64String(crypto.GetAttachment(name, "a.txt")));
        }

        /// <summary>
        /// The list is a root of cert elements with base64 data; two certificates give two keys.
        /// Decryption goes through Bob's key.
        /// </summary>
        [Fact]
        public void EncryptDocument3_EncryptsForEveryCertificateOfTheList()
        {
            string name = FilledDocument();
            string certData = "<root><cert data=\"" + Convert.ToBase64String(Pki.Cert("alice").RawData) + "\"/><cert data=\"" + Convert.ToBase64String(Pki.Cert("bob").RawData) + "\"/></root>";

            Assert.Equal(0, crypto.EncryptDocument3(name, certData));
            Assert.Equal(2, EncryptedKeys(name).Count);
            Assert.Equal(0, crypto.DecryptDocument(name));
            Assert.Equal("Filled", crypto.GetDocumentStatus(name));
        }

        /// <summary>
        /// Both certificates are added to the CurrentUser store Recipients. A last argument of 0
        /// gives one encrypted key and 1 gives one per certificate there.
        /// </summary>
        [Fact]
        public void EncryptDocument1_TakesOneOrAllCertificatesOfferedByTheStore()
        {
            X509Store store = new X509Store("Recipients", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Pki.Cert("alice"));
            store.Add(Pki.Cert("bob"));
            store.Close();

            string one = FilledDocument();
            Assert.Equal(0, crypto.EncryptDocument1(one, "CurrentUser", "Recipients", (int)OpenFlags.ReadOnly, 0));
            Assert.Equal(1, EncryptedKeys(one).Count);

            string all = FilledDocument();
            Assert.Equal(0, crypto.EncryptDocument1(all, "CurrentUser", "Recipients", (int)OpenFlags.ReadOnly, 1));
            Assert.Equal(2, EncryptedKeys(all).Count);
        }

        /// <summary>
        /// While the document is encrypted its signature is not counted; decryption brings back
        /// Signed and a valid signature.
        /// </summary>
        [Fact]
        public void DecryptDocument_OfASignedDocument_KeepsTheSignatureValid()
        {
            string name = FilledDocument();
            string id = crypto.SignDocument2(name, Pki.File("alice.pfx"), Pki.Password);
            Assert.Equal(0, crypto.EncryptDocument2(name, Pki.File("bob.cer")));
            Assert.Equal(0, crypto.GetSigCount(name));

            Assert.Equal(0, crypto.DecryptDocument(name));
            Assert.Equal("Signed", crypto.GetDocumentStatus(name));
            Assert.Equal("<root><signature id='" + id + "' sign_type='0' validation='Valid'/></root>", crypto.ValidateSignatures(name));
        }

        /// <summary>
        /// Only Bob's key is installed, so a document encrypted for Alice alone cannot be decrypted
        /// and stays Crypted.
        /// </summary>
        [Fact]
        public void DecryptDocument_WithoutTheRecipientsCertificate_Fails()
        {
            string name = FilledDocument();
            Assert.Equal(0, crypto.EncryptDocument2(name, Pki.File("alice.cer")));
            Assert.Equal(-1, crypto.DecryptDocument(name));
            Assert.Equal("Сертификат для расшифрования документа не найден.", crypto.GetLastError());
            Assert.Equal("Crypted", crypto.GetDocumentStatus(name));
        }

        /// <summary>
        /// Compression works on the encrypted content, and decompression returns it unchanged and
        /// Crypted.
        /// </summary>
        [Fact]
        public void EncryptedDocument_CompressesAndDecompressesBackToCrypted()
        {
            string name = FilledDocument();
            crypto.EncryptDocument2(name, Pki.File("bob.cer"));
            string encrypted = crypto.GetDocumentContent(name);
            Assert.Equal(0, crypto.CompressDocument(name));
            Assert.Equal("Compressed", crypto.GetDocumentStatus(name));
            Assert.Equal(0, crypto.DecompressDocument(name));
            Assert.Equal("Crypted", crypto.GetDocumentStatus(name));
            Assert.Equal(encrypted, crypto.GetDocumentContent(name));
        }
    }
}
