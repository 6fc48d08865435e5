using System;
using System.Xml;
using Xunit;

namespace GARRODEX.Tests
{
    public class SignatureTests
    {
        private readonly Crypto crypto = new Crypto();

        public SignatureTests()
        {
            Pki.Install();
        }

        private string NewDocument()
        {
            string name = crypto.CreateDocument();
            Assert.Equal(0, crypto.SetDocInfoParameter(name, "header", "<p>Приказ</p><p>№ 1</p>"));
            return name;
        }

        [Fact]
        public void SignDocument2_SignsWithPfx_AndLocksTheDocument()
        {
            string name = NewDocument();
            string id = crypto.SignDocument2(name, Pki.File("alice.pfx"), Pki.Password);
            Assert.True(id.StartsWith("Signature-"), crypto.GetLastError());
            Assert.Equal("Signed", crypto.GetDocumentStatus(name));
            Assert.Equal("<root><signature id='" + id + "' sign_type='0' validation='Valid'/></root>", crypto.ValidateSignatures(name));
            Assert.Equal(-1, crypto.AddRecipient(name, "Org", "", "", ""));
            Assert.Equal("Есть подписи. Изменение документа невозможно.", crypto.GetLastError());
        }
    }
}
