/*
 * Tests the document store of Crypto through its public calls. Each test makes documents, changes
 * them and checks the codes returned (0 on success, -1 on refusal), the "" returned on failure and
 * the message GetLastError then gives. xUnit builds a new DocumentTests, and so a new crypto
 * field, for every test. The full listings compared below rely on that instance's store starting
 * empty.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace GARRODEX.Tests
{
    public class DocumentTests
    {
        private readonly Crypto crypto = new Crypto();

        /// <summary>
        /// Writes the bytes under a new GUID-named folder in the temp path and returns the full
        /// path. The fresh folder lets two calls use one name without overwriting each other, as
        /// the duplicate load of name + ".edoc" does.
        /// </summary>
        private static string TempFile(string name, byte[] data)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Two new documents get GUID names and are listed in creation order as Clean. After
        /// DeleteDocument returns 0, reading the document gives "" and the not-found message, and
        /// ClearAll leaves an empty root.
        /// </summary>
        [Fact]
        public void Store_CreatesListsReadsDeletesAndClearsDocuments()
        {
            string first = crypto.CreateDocument();
            string second = crypto.CreateDocument();
            Assert.True(Guid.TryParse(first, out _));
            Assert.Equal("<root><cnt name='" + first + "' status='Clean' /><cnt name='" + second + "' status='Clean' /></root>", crypto.GetDocuments());
            Assert.StartsWith("<?xml", crypto.GetDocumentContent(first));
            Assert.Equal("Clean", crypto.GetDocumentStatus(first));
            Assert.Equal(0, crypto.GetSigCount(first));

            Assert.Equal(0, crypto.DeleteDocument(first));
            Assert.Equal("", crypto.GetDocumentContent(first));
            Assert.Equal("Электронный документ не найден.", crypto.GetLastError());
            Assert.Equal(0, crypto.ClearAll());
            Assert.Equal("<root></root>", crypto.GetDocuments());
        }

        /// <summary>
        /// Each empty argument is refused with its own message. GetDocumentStatus answers "" with
        /// the status "NotDefined", not with an error code.
        /// </summary>
        [Fact]
        public void EmptyArguments_AreRefusedWithTheirMessage()
        {
            Assert.Equal(-1, crypto.DeleteDocument(""));
            Assert.Equal("Не указано имя электронного документа.", crypto.GetLastError());
            Assert.Equal("", crypto.LoadDocument(""));
            Assert.Equal("Не указан путь к электронному документу.", crypto.GetLastError());
            Assert.Equal("", crypto.UploadDocument("", null));
            Assert.Equal("Нет данных электронного документа.", crypto.GetLastError());
            Assert.Equal("NotDefined", crypto.GetDocumentStatus(""));
        }

        [Fact]
        public void LoadAndUpload_TakeXmlAndCompressedDocuments_AndRefuseOthers()
        {
            // The source document lives in a second Crypto, so its name is unknown to crypto until
            // LoadDocument. The attachment added there is what makes the loaded copy Filled.
            Crypto source = new Crypto();
            string name = source.CreateDocument();
            source.AddAttachment2(name, "a.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes("a")));
            string xml = source.GetDocumentContent(name);

            string loaded = crypto.LoadDocument(TempFile(name + ".edoc", Encoding.UTF8.GetBytes(xml)));
            Assert.Equal(name, loaded);
            Assert.Equal("Filled", crypto.GetDocumentStatus(loaded));
            // The same XML loaded again, from another temp folder, is refused because that name is
            // already stored.
            Assert.Equal("", crypto.LoadDocument(TempFile(name + ".edoc", Encoding.UTF8.GetBytes(xml))));
            Assert.Equal("Файл с таким именем уже добавлен в хранилище электронных документов.", crypto.GetLastError());

            Assert.Equal(0, source.CompressDocument(name));
            // Compressed content is base64 text, so it is written as ASCII. The loaded document
            // stays Compressed and gets a name other than the source's.
            string compressed = crypto.LoadDocument(TempFile("other.edoc", Encoding.ASCII.GetBytes(source.GetDocumentContent(name))));
            Assert.False(string.IsNullOrEmpty(compressed));
            Assert.NotEqual(name, compressed);
            Assert.Equal("Compressed", crypto.GetDocumentStatus(compressed));

            // UploadDocument takes the XML as base64, with the second argument empty, and keeps it
            // byte for byte.
            string uploaded = crypto.UploadDocument(crypto.ConvertToBase64String(xml), "");
            Assert.Equal("Filled", crypto.GetDocumentStatus(uploaded));
            Assert.Equal(xml, crypto.GetDocumentContent(uploaded));

            Assert.Equal("", crypto.LoadDocument(TempFile("x.xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><note/>"))));
            Assert.Equal("Файл не является электронным документом.", crypto.GetLastError());
        }

        /// <summary>
        /// The header fragment has an entity, an unclosed br and an unclosed last p. It must come
        /// back as XHTML inside html, with U+00A0 for the entity, a self-closed br and the p
        /// closed. The namespace attribute is cut before comparing. raw_data is kept verbatim; the
        /// unknown footer is refused and reads as "".
        /// </summary>
        [Fact]
        public void DocInfoParameters_HeaderBecomesWellFormedXhtml()
        {
            string name = crypto.CreateDocument();
            Assert.Equal(0, crypto.SetDocInfoParameter(name, "header", "<p>Приказ&nbsp;№ 1<br>от сегодня</p><p>Второй"));
            string header = crypto.GetDocInfoParameterValue(name, "header");
            Assert.Equal("<html><p>Приказ\u00a0№ 1<br />от сегодня</p><p>Второй</p></html>", header.Replace(" xmlns=\"http://www.w3.org/1999/xhtml\"", ""));

            Assert.Equal(0, crypto.SetDocInfoParameter(name, "raw_data", "abc"));
            Assert.Equal("abc", crypto.GetDocInfoParameterValue(name, "raw_data"));

            Assert.Equal(-1, crypto.SetDocInfoParameter(name, "footer", "x"));
            Assert.Equal("Параметр не найден.", crypto.GetLastError());
            Assert.Equal("", crypto.GetDocInfoParameterValue(name, "footer"));
        }

        /// <summary>
        /// A 40x20 PNG set as the logo must come back as a 93x105 PNG. The logo is cut from the
        /// content between the background:url data prefix and the next ");".
        /// </summary>
        [Fact]
        public void SetDocInfoLogo_ResizesOtherImagesTo93x105Png()
        {
            string name = crypto.CreateDocument();
            MemoryStream png = new MemoryStream();
            using (Bitmap bmp = new Bitmap(40, 20)) bmp.Save(png, ImageFormat.Png);

            Assert.Equal(0, crypto.SetDocInfoLogo(name, Convert.ToBase64String(png.ToArray())));
            string content = crypto.GetDocumentContent(name);
            int start = content.IndexOf("background:url(Data:image/png;base64,") + "background:url(Data:image/png;base64,".Length;
            string logo = content.Substring(start, content.IndexOf(");", start) - start);
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String(logo))))
            {
                Assert.Equal(new Size(93, 105), img.Size);
                Assert.Equal(ImageFormat.Png, img.RawFormat);
            }
        }

        /// <summary>
        /// Removing index 0 drops the first recipient, and empty branch and post stay as empty
        /// elements. A recipient with every field empty is refused.
        /// </summary>
        [Fact]
        public void Recipients_AreAddedListedAndRemoved()
        {
            string name = crypto.CreateDocument();
            Assert.Equal(0, crypto.AddRecipient(name, "Org1", "Dept1", "Head", "Ivanov"));
            Assert.Equal(0, crypto.AddRecipient(name, "Org2", "", "", "Petrov"));
            Assert.Equal(0, crypto.RemoveRecipient(name, 0));
            Assert.Equal("<root><destination><org>Org2</org><branch></branch><post></post><fio>Petrov</fio></destination></root>", crypto.GetRecipients(name));
            Assert.Equal(0, crypto.RemoveRecipients(name));
            Assert.Equal("<root></root>", crypto.GetRecipients(name));
            Assert.Equal(-1, crypto.AddRecipient(name, "", "", "", ""));
            Assert.Equal("Не указаны данные получателя.", crypto.GetLastError());

            // reading the recipients leaves a signed document, whitespace and all, as it was
            Pki.Install();
            // The newline and indent go in before upload, so the signature covers them.
            // ValidateSignature must still give 1 after GetRecipients has read the document.
            string signed = crypto.UploadDocument(crypto.ConvertToBase64String(crypto.GetDocumentContent(name).Replace("<header>", "<header>\n  ")), "");
            string id = crypto.SignDocument2(signed, Pki.File("alice.pfx"), Pki.Password);
            crypto.GetRecipients(signed);
            Assert.Equal(1, crypto.ValidateSignature(signed, id));
        }

        /// <summary>
        /// An empty post is refused. Only the message is checked, not the return value.
        /// </summary>
        [Fact]
        public void Signers_AreAddedListedAndRemoved()
        {
            string name = crypto.CreateDocument();
            Assert.Equal(0, crypto.AddSigner(name, "Director", "Ivanov"));
            Assert.Equal(0, crypto.AddSigner(name, "Accountant", "Petrova"));
            Assert.Equal(0, crypto.RemoveSigner(name, 0));
            Assert.Equal("<root><signaturestextinfo><post>Accountant</post><fio>Petrova</fio></signaturestextinfo></root>", crypto.GetSigners(name));
            Assert.Equal(0, crypto.RemoveSigners(name));
            Assert.Equal("<root></root>", crypto.GetSigners(name));
            crypto.AddSigner(name, "", "Ivanov");
            Assert.Equal("Не указана должность лица.", crypto.GetLastError());
        }

        /// <summary>
        /// Bytes including 0 and 255 round-trip as the same base64 string; once removed, the read
        /// gives "".
        /// </summary>
        [Fact]
        public void RawData_IsAddedReadAndRemoved()
        {
            string name = crypto.CreateDocument();
            string data = Convert.ToBase64String(new byte[] { 0, 1, 2, 255 });
            Assert.Equal(0, crypto.AddRawData(name, data));
            Assert.Equal(data, crypto.GetRawData(name));
            Assert.Equal(0, crypto.RemoveRawData(name));
            Assert.Equal("", crypto.GetRawData(name));
            Assert.Equal(-1, crypto.AddRawData(name, ""));
            Assert.Equal("Не указана строка данных.", crypto.GetLastError());
        }

        /// <summary>
        /// The same eight bytes go in once from a file and once as base64, so both entries report
        /// size 8. The first attachment makes the document Filled; it goes back to Clean only when
        /// the last one is removed.
        /// </summary>
        [Fact]
        public void Attachments_FromFileAndBase64_AreListedSavedAndRemoved()
        {
            string name = crypto.CreateDocument();
            byte[] binary = { 0x89, 0x50, 0x4E, 0x47, 0xD0, 0x96, 0x00, 0xC3 };
            string file = TempFile("scan.png", binary);

            Assert.Equal(0, crypto.AddAttachment1(name, file));
            Assert.Equal("<root><cnt name='" + name + "' status='Filled' /></root>", crypto.GetDocuments());
            Assert.Equal(0, crypto.AddAttachment2(name, "data.bin", Convert.ToBase64String(binary)));
            Assert.Equal(-1, crypto.AddAttachment2(name, "data.bin", Convert.ToBase64String(binary)));
            Assert.Equal("Файл с таким названием уже добавлен в электронный документ.", crypto.GetLastError());

            Assert.Equal(2, crypto.GetAttachmentsCount(name));
            // GetAttachmentsList returns base64, decoded here to the list in insertion order.
            Assert.Equal("<docs><doc name='scan.png' size='8' /><doc name='data.bin' size='8' /></docs>", crypto.ConvertFromBase64String(crypto.GetAttachmentsList(name)));
            string content = crypto.GetDocumentContent(name);
            Assert.Contains("href=\"data:image/png;base64,", content);
            Assert.Contains("href=\"data:application/octet-stream;base64,", content);

            Assert.Equal(Convert.ToBase64String(binary), crypto.GetAttachment(name, "data.bin"));
            string saved = Path.Combine(Path.GetDirectoryName(file), "saved.bin");
            Assert.Equal(0, crypto.SaveAttachment(name, "scan.png", saved));
            Assert.Equal(binary, File.ReadAllBytes(saved));

            Assert.Equal(0, crypto.RemoveAttachment(name, "scan.png"));
            Assert.Equal("Filled", crypto.GetDocumentStatus(name));
            Assert.Equal(0, crypto.RemoveAttachment(name, "data.bin"));
            Assert.Equal(0, crypto.GetAttachmentsCount(name));
            Assert.Equal("<root><cnt name='" + name + "' status='Clean' /></root>", crypto.GetDocuments());

            // data.bin was removed above, yet the message expected is the status one. So for a
            // compressed document the status check comes before the attachment lookup.
            Assert.Equal(0, crypto.CompressDocument(name));
            Assert.Equal(-1, crypto.SaveAttachment(name, "data.bin", saved));
            Assert.Equal("Текущий статус электронного документа не позволяет выполнить операцию.", crypto.GetLastError());
        }

        /// <summary>
        /// A recipient alone leaves the status Clean, as the result of DecompressDocument shows.
        /// The compressed content is base64 of gzip data (it starts with 1f 8b). Decompressing
        /// restores the exact XML, and decompressing a Clean document is refused.
        /// </summary>
        [Fact]
        public void CompressDocument_LocksTheDocument_UntilDecompressed()
        {
            string name = crypto.CreateDocument();
            crypto.AddRecipient(name, "Org", "", "", "");
            string xml = crypto.GetDocumentContent(name);

            Assert.Equal(0, crypto.CompressDocument(name));
            Assert.Equal("Compressed", crypto.GetDocumentStatus(name));
            Assert.Equal(new byte[] { 0x1f, 0x8b }, new ArraySegment<byte>(Convert.FromBase64String(crypto.GetDocumentContent(name)), 0, 2));
            Assert.Equal(-1, crypto.CompressDocument(name));
            Assert.Equal(-1, crypto.AddRecipient(name, "Org", "", "", ""));
            Assert.Equal("Текущий статус электронного документа не позволяет выполнить операцию.", crypto.GetLastError());

            Assert.Equal(0, crypto.DecompressDocument(name));
            Assert.Equal("Clean", crypto.GetDocumentStatus(name));
            Assert.Equal(xml, crypto.GetDocumentContent(name));
            Assert.Equal(-1, crypto.DecompressDocument(name));
        }

        /// <summary>
        /// ConvertToBase64String encodes UTF-8, so Cyrillic text and angle brackets round-trip.
        /// </summary>
        [Fact]
        public void Base64Conversions_RoundTripUtf8()
        {
            string text = "Электронный документ <ok>";
            string b64 = crypto.ConvertToBase64String(text);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), b64);
            Assert.Equal(text, crypto.ConvertFromBase64String(b64));
        }
    }
}
