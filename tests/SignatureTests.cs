/*
 * Tests Crypto's signing, countersigning, signature removal and certificate reports against the
 * test PKI. Alice's key comes from alice.pfx; Bob's comes from the CurrentUser store My, which the
 * constructor fills through Pki.Install. Signing calls return "Signature-" ids. GetSigList,
 * ValidateSignatures and CertificateInfo1 are read to check the link from each countersignature to
 * its parent and that every signature still validates.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

namespace GARRODEX.Tests
{
    public class SignatureTests
    {
        private readonly Crypto crypto = new Crypto();
        /// <summary>
        /// OpenFlags.ReadOnly, as the int that the store-based calls take.
        /// </summary>
        private static readonly int ReadOnly = (int)OpenFlags.ReadOnly;

        public SignatureTests()
        {
            Pki.Install();
        }

        /// <summary>
        /// The header gives the signed content text, which the tamper test changes.
        /// </summary>
        private string NewDocument()
        {
            string name = crypto.CreateDocument();
            Assert.Equal(0, crypto.SetDocInfoParameter(name, "header", "<p>Приказ</p><p>№ 1</p>"));
            return name;
        }

        /// <summary>
        /// Passes the last error as the assertion message, so a failed signing shows its reason.
        /// </summary>
        private string SignedByAlice(string name)
        {
            string id = crypto.SignDocument2(name, Pki.File("alice.pfx"), Pki.Password);
            Assert.True(id.StartsWith("Signature-"), crypto.GetLastError());
            return id;
        }

        /// <summary>
        /// The children of the GetSigList root, one element per signature carrying id, sign_type,
        /// child_id and more.
        /// </summary>
        private XmlNodeList SigList(string name)
        {
            XmlDocument list = new XmlDocument();
            list.LoadXml(crypto.GetSigList(name));
            return list.DocumentElement.ChildNodes;
        }

        /// <summary>The countersignature (sign_type 1) of the document, checked to point at its parent.</summary>
        private string CounterSignature(string name, string parentId)
        {
            // Only the first sign_type 1 entry is returned; with none, the test fails by
            // exception.
            foreach (XmlElement sig in SigList(name))
            {
                if (sig.GetAttribute("sign_type") == "1")
                {
                    Assert.Equal(parentId, sig.GetAttribute("child_id"));
                    return sig.GetAttribute("id");
                }
            }
            throw new Xunit.Sdk.XunitException("no countersignature");
        }

        /// <summary>
        /// The count is checked twice: by GetSigCount and by the validation='Valid' marks in
        /// ValidateSignatures.
        /// </summary>
        private void AssertAllValid(string name, int count)
        {
            Assert.Equal(count, crypto.GetSigCount(name));
            string result = crypto.ValidateSignatures(name);
            // Splitting gives one part more than there are marks: two valid signatures give three
            // parts, and 3 - 1 = 2.
            Assert.Equal(count, result.Split(new[] { "validation='Valid'" }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("Invalid", result);
        }

        /// <summary>
        /// After signing, an edit is refused with the message about existing signatures, not with
        /// the status message.
        /// </summary>
        [Fact]
        public void SignDocument2_SignsWithPfx_AndLocksTheDocument()
        {
            string name = NewDocument();
            string id = SignedByAlice(name);
            Assert.Equal("Signed", crypto.GetDocumentStatus(name));
            Assert.Equal("<root><signature id='" + id + "' sign_type='0' validation='Valid'/></root>", crypto.ValidateSignatures(name));
            Assert.Equal(-1, crypto.AddRecipient(name, "Org", "", "", ""));
            Assert.Equal("Есть подписи. Изменение документа невозможно.", crypto.GetLastError());
        }

        /// <summary>
        /// The changed XML, uploaded as a new document, keeps the signature and the Signed status.
        /// ValidateSignature then gives 0 for the same id, against 1 on the original.
        /// </summary>
        [Fact]
        public void ValidateSignature_FailsOnceTheSignedContentChanges()
        {
            string name = NewDocument();
            string id = SignedByAlice(name);
            Assert.Equal(1, crypto.ValidateSignature(name, id));

            string changed = crypto.GetDocumentContent(name).Replace("Приказ", "Приказ 2");
            string copy = crypto.UploadDocument(crypto.ConvertToBase64String(changed), "");
            Assert.Equal("Signed", crypto.GetDocumentStatus(copy));
            Assert.Equal(0, crypto.ValidateSignature(copy, id));
        }

        /// <summary>
        /// The thumbprint selects Bob's stored key. CertificateInfo1 reports that thumbprint and
        /// the key usage flags as one string.
        /// </summary>
        [Fact]
        public void SignDocument3_SignsWithTheStoredCertificateByThumbprint()
        {
            string name = NewDocument();
            string id = crypto.SignDocument3(name, Pki.Cert("bob").Thumbprint);
            Assert.True(id.StartsWith("Signature-"), crypto.GetLastError());
            AssertAllValid(name, 1);
            Assert.Contains("<thumbprint>" + Pki.Cert("bob").Thumbprint + "</thumbprint>", crypto.CertificateInfo1(name, id));
            Assert.Contains("<key_usage>DataEncipherment, KeyEncipherment, NonRepudiation, DigitalSignature</key_usage>", crypto.CertificateInfo1(name, id));
        }

        /// <summary>
        /// The store picker is expected to yield Bob's certificate, the one Pki.Install puts in My.
        /// </summary>
        [Fact]
        public void SignDocument1_SignsWithTheCertificatePickedFromTheStore()
        {
            string name = NewDocument();
            string id = crypto.SignDocument1(name, "CurrentUser", "My", ReadOnly);
            Assert.True(id.StartsWith("Signature-"), crypto.GetLastError());
            AssertAllValid(name, 1);
            Assert.Contains("<subject>" + Pki.Cert("bob").Subject + "</subject>", crypto.CertificateInfo1(name, id));
        }

        /// <summary>
        /// SignSignature2 returns the parent's id, not the new one. CounterSignature then finds the
        /// countersignature and checks that its child_id is the parent.
        /// </summary>
        [Fact]
        public void SignSignature2_CountersignsWithPfx()
        {
            string name = NewDocument();
            string parent = crypto.SignDocument3(name, Pki.Cert("bob").Thumbprint);
            Assert.Equal(parent, crypto.SignSignature2(name, parent, Pki.File("alice.pfx"), Pki.Password));
            string counter = CounterSignature(name, parent);
            AssertAllValid(name, 2);
            Assert.Contains("<thumbprint>" + Pki.Cert("alice").Thumbprint + "</thumbprint>", crypto.CertificateInfo1(name, counter));
        }

        /// <summary>
        /// As above, but the countersignature uses Bob's stored key chosen by thumbprint.
        /// </summary>
        [Fact]
        public void SignSignature3_CountersignsWithTheStoredCertificateByThumbprint()
        {
            string name = NewDocument();
            string parent = SignedByAlice(name);
            Assert.Equal(parent, crypto.SignSignature3(name, parent, Pki.Cert("bob").Thumbprint));
            Assert.Contains("<thumbprint>" + Pki.Cert("bob").Thumbprint + "</thumbprint>", crypto.CertificateInfo1(name, CounterSignature(name, parent)));
            AssertAllValid(name, 2);
        }

        /// <summary>
        /// As above, with Bob's certificate taken through the store picker.
        /// </summary>
        [Fact]
        public void SignSignature1_CountersignsWithTheCertificatePickedFromTheStore()
        {
            string name = NewDocument();
            string parent = SignedByAlice(name);
            Assert.Equal(parent, crypto.SignSignature1(name, parent, "CurrentUser", "My", ReadOnly));
            Assert.Contains("<thumbprint>" + Pki.Cert("bob").Thumbprint + "</thumbprint>", crypto.CertificateInfo1(name, CounterSignature(name, parent)));
            AssertAllValid(name, 2);
        }

        /// <summary>
        /// Removal takes the signer's own certificate, so Alice's pfx is refused for Bob's
        /// countersignature. Removing the countersignature leaves the document Signed; removing the
        /// last signature makes it Clean and editable.
        /// </summary>
        [Fact]
        public void RemoveSignature2_RemovesTheOwnSignaturesOnly_AndUnlocksTheDocument()
        {
            string name = NewDocument();
            string parent = SignedByAlice(name);
            crypto.SignSignature3(name, parent, Pki.Cert("bob").Thumbprint);
            string counter = CounterSignature(name, parent);

            Assert.Equal(-1, crypto.RemoveSignature2(name, counter, Pki.File("alice.pfx"), Pki.Password));
            Assert.Equal("Выбран неверный сертификат.", crypto.GetLastError());

            Assert.Equal(0, crypto.RemoveSignature2(name, counter, Pki.File("bob.pfx"), Pki.Password));
            AssertAllValid(name, 1);
            Assert.Equal("Signed", crypto.GetDocumentStatus(name));

            Assert.Equal(0, crypto.RemoveSignature2(name, parent, Pki.File("alice.pfx"), Pki.Password));
            Assert.Equal(0, crypto.GetSigCount(name));
            Assert.Equal("Clean", crypto.GetDocumentStatus(name));
            Assert.Equal(0, crypto.AddRecipient(name, "Org", "", "", ""));
        }

        /// <summary>
        /// The picker gives Bob's certificate, which is refused for Alice's signature. The message
        /// expected here has no closing period, unlike RemoveSignature2's. Bob's countersignature
        /// is then made and removed through the same picker.
        /// </summary>
        [Fact]
        public void RemoveSignature1_RemovesWithTheCertificatePickedFromTheStore()
        {
            string name = NewDocument();
            string alice = SignedByAlice(name);
            Assert.Equal(-1, crypto.RemoveSignature1(name, alice, "CurrentUser", "My", ReadOnly));
            Assert.Equal("Выбран неверный сертификат", crypto.GetLastError());

            crypto.SignSignature1(name, alice, "CurrentUser", "My", ReadOnly);
            Assert.Equal(0, crypto.RemoveSignature1(name, CounterSignature(name, alice), "CurrentUser", "My", ReadOnly));
            AssertAllValid(name, 1);
        }

        /// <summary>
        /// With no time-stamp the timestamp attribute is empty, and child_id names the document
        /// itself. The stamp date must lie in local time between two seconds before signing and
        /// now: one second in before, one more in the range.
        /// </summary>
        [Fact]
        public void SignatureDetails_DescribeTheSignatureAndItsCertificate()
        {
            string name = NewDocument();
            DateTime before = DateTime.Now.AddSeconds(-1);
            string id = SignedByAlice(name);
            X509Certificate2 alice = Pki.Cert("alice");

            XmlElement sig = (XmlElement)SigList(name)[0];
            Assert.Equal(id, sig.GetAttribute("id"));
            Assert.Equal("#electronic-document", sig.GetAttribute("child_id"));
            Assert.Equal("", sig.GetAttribute("timestamp"));
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", sig.GetAttribute("sig_algo"));
            Assert.Equal(Convert.ToBase64String(alice.RawData), sig.GetAttribute("cert"));

            Assert.InRange(DateTime.Parse(crypto.GetStampDate(name, id)), before.AddSeconds(-1), DateTime.Now);
            Assert.Equal("Valid", crypto.CertVerify(name, id));

            XmlDocument info = new XmlDocument();
            info.LoadXml(crypto.SignatureInfo(name, id));
            Assert.Equal(id, info.SelectSingleNode("/root/signature/id").InnerText);
            Assert.Equal("0", info.SelectSingleNode("/root/signature/sign_type").InnerText);
            Assert.Equal(alice.SerialNumber, info.SelectSingleNode("/root/signature/certificate/serial").InnerText);
            Assert.Equal(alice.Issuer, info.SelectSingleNode("/root/signature/certificate/issuer").InnerText);
        }

        /// <summary>
        /// GetCertificate2 reads a file and GetCertificate1 the store My; both return base64
        /// certificate data. CertificateInfo2 reads base64 and puts the subject right after the
        /// thumbprint.
        /// </summary>
        [Fact]
        public void CertificateJobs_ReadCertificatesFromFilesStoresAndBase64()
        {
            X509Certificate2 alice = Pki.Cert("alice");
            Assert.Equal(Convert.ToBase64String(alice.RawData), crypto.GetCertificate2(Pki.File("alice.cer")));
            Assert.Equal(Convert.ToBase64String(Pki.Cert("bob").RawData), crypto.GetCertificate1("CurrentUser", "My", ReadOnly));

            string info = crypto.CertificateInfo2(Convert.ToBase64String(alice.RawData));
            Assert.Contains("<thumbprint>" + alice.Thumbprint + "</thumbprint><subject>" + alice.Subject + "</subject>", info);
            Assert.Contains("<key_usage>DataEncipherment, KeyEncipherment, NonRepudiation, DigitalSignature</key_usage>", info);
        }

        /// <summary>
        /// A certificate without the digital-signature usage and one with an untrusted chain are
        /// refused, each with its message. Countersigning an unknown id is refused and adds no
        /// signature.
        /// </summary>
        [Fact]
        public void Signing_RefusesUnfitCertificatesAndUnknownSignatures()
        {
            string name = NewDocument();
            Assert.Equal("", crypto.SignDocument2(name, Pki.File("nosig.pfx"), Pki.Password));
            Assert.Equal("Сертификат не предназначен для создания цифровой подписи.", crypto.GetLastError());
            Assert.Equal("", crypto.SignDocument2(name, Pki.File("untrusted.pfx"), Pki.Password));
            Assert.Equal("Сертификат или цепочка доверенных сертификатов содержат ошибки.", crypto.GetLastError());

            SignedByAlice(name);
            Assert.Equal("", crypto.SignSignature2(name, "Signature-none", Pki.File("alice.pfx"), Pki.Password));
            Assert.Equal("Визируемая подпись не найдена.", crypto.GetLastError());
            Assert.Equal(1, crypto.GetSigCount(name));
        }
    }
}
