/*
 * Keeps a set of named electronic documents as strings in an in-memory store and offers operations
 * that fill, sign, countersign, verify, encrypt, decrypt, compress and decompress them. Each
 * public method looks the document up by name in the cs field, parses the stored text into an
 * XmlDocument when needed, edits or reads it, and writes the resulting OuterXml back to the same
 * entry. The document's state is mostly rederived from its content by CheckStatus, which most edit
 * methods call first so they can refuse encrypted or compressed text. Most methods report failure
 * by writing a code and message into the shared err field and returning -1, an empty string or the
 * exception text, so a caller should read GetLastError after a call. XAdES signing and checking go
 * through FirmaXadesNet, and encryption uses XML Encryption from the .NET library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO.Compression;
using System.Xml.Xsl;
using FirmaXadesNet;
using FirmaXadesNet.Upgraders;
using FirmaXadesNet.Upgraders.Parameters;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using FirmaXadesNet.Signature.Parameters;


namespace GARRODEX
{
    /// <summary>
    /// Each instance owns its own store and its own error slot. A caller that wants the message of
    /// a failed call must read it before making any other call on the same object, because nearly
    /// every method overwrites err on entry or on exit. Documents are addressed only by name, and
    /// the entry returned by the store is edited in place by assigning its InnerData and Status.
    /// </summary>
    public class Crypto
    {
        #region * ini *
        // Объявление локального хранилища для данного класса
        ZenrivikCntStore cs = new ZenrivikCntStore();

        // Сообщение об ошибке
        public LastError err = new LastError(0, "");
        #endregion /* ini */

        #region * methods *

        #region // Основные методы

        /// <summary>
        /// Создание и занесение в хранилище нового электронного документа. 
        /// </summary>
        /// <returns>Имя документа в хранилище.</returns>
        public string CreateDocument()
        {
            string cntName = "";
            try
            {
                // The blank template is parsed before storing so that malformed template text
                // fails here, inside the try, rather than in a later call that reparses the stored
                // text.
                XmlDocument xDoc = new XmlDocument();
                // PreserveWhitespace keeps the template's whitespace nodes, so they survive into
                // the stored OuterXml instead of being dropped by the parser.
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(GARRODEX.Properties.Resources.blank);

                // A fresh GUID string names the document. The name is also the store key that each
                // later call takes as cntName, so the caller must keep the returned value.
                string docName = Guid.NewGuid().ToString();

                // New documents enter the store marked Clean directly, without running
                // CheckStatus. The stored Status is what GetDocuments reports, while most edit
                // methods recompute the status from content anyway.
                cs.AddCnt(new ZenrivikContainer(docName, xDoc.OuterXml, DateTime.Now, CntStat.Clean));

                cntName = docName;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                // On failure the exception text is returned in place of a name, so a caller cannot
                // tell a name from an error message by the return value alone and must check
                // err.Code or GetLastError.
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return cntName;
        }
        
        /// <summary>
        /// Загрузка электронного документа в хранилище из файла.
        /// </summary>
        /// <param name="cntPath">Путь к файлу.</param>
        /// <returns>Имя документа в хранилище.</returns>
        public string LoadDocument(string cntPath)
        {
            string cntName = "";
            // Only the empty string is caught here. A null path passes this test,
            // GetFileNameWithoutExtension yields null, and File.ReadAllText then throws inside the
            // try, so the exception text is returned.
            if (cntPath == "") { FormatErrorMessage(-1, "Не указан путь к электронному документу."); return cntName; }
            try
            {
                // The file name without its extension becomes the candidate document name. For
                // example a path ending in "report.xml" gives "report", which the GUID test below
                // replaces with a fresh GUID.
                string docName = Path.GetFileNameWithoutExtension(cntPath);
                if (docName != null)
                {
                    // The duplicate test runs on the name taken from the file, before any GUID
                    // replacement. Since names that are not GUIDs are replaced just below and the
                    // other add methods also produce GUIDs, in practice this only rejects a
                    // GUID-named file that is already in the store.
                    if (cs.GetCnt(docName) != null)
                    {
                        FormatErrorMessage(-1, "Файл с таким именем уже добавлен в хранилище электронных документов."); return cntName;
                    }
                    else
                    {
                        // Only names that parse as a GUID are kept. This keeps the file's GUID
                        // when a document saved earlier under its own name is loaded back, so the
                        // caller sees the same name again.
                        if (!IsGuid(docName))
                        {
                            docName = Guid.NewGuid().ToString();
                        }
                    }
                }

                // The file is read whole as text; its content, not its extension, decides whether
                // it is XML or Base64 and which status it gets.
                string cntData = File.ReadAllText(cntPath);
                CntStat st = CntStat.NotDefined;

                // Text containing an XML declaration, or a comment beginning with "?xml", is
                // treated as XML and parsed. Anything else is assumed to be Base64 and is examined
                // as binary below; text that is neither makes FromBase64String throw.
                if (cntData.Contains("<?xml") || cntData.Contains("<!--?xml"))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cntData);

                    // The tests run in a fixed order, so a document with both a ds:Signature
                    // element and attachments counts as Signed, and Filled wins over Crypted.
                    // GetElementsByTagName matches the qualified name, so a signature element
                    // written with another prefix or none is not seen. The ?. operator makes a
                    // missing element give null, and null > 0 is false, so the test falls through
                    // to the next one.
                    if (xDoc.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Signed;
                    }
                    else if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Filled;
                    }
                    else if (xDoc.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Crypted;
                    }
                    else if (xDoc.GetElementsByTagName("e-doc")[0]?.ChildNodes.Count > 0)
                    {
                        // Unlike CheckStatus, which labels any other parseable XML Clean, loading
                        // requires a non-empty e-doc element. XML without one ends as NotDefined
                        // and is rejected below without being stored.
                        st = CntStat.Clean;
                    }
                    else
                    {
                        st = CntStat.NotDefined;
                    }
                }
                else
                {
                    // Non-XML content must be valid Base64, otherwise FromBase64String throws and
                    // the exception text is returned instead of a name.
                    byte[] buff = Convert.FromBase64String(cntData);
                    byte[] data = new byte[2];

                    using (MemoryStream ms = new MemoryStream(buff))
                    {
                        ms.Position = 0;

                        // Only the first two decoded bytes are inspected. If the decoded data is
                        // empty, Read returns 0 and the status stays NotDefined.
                        if (ms.Read(data, 0, 2) > 0)
                        {
                            // The two bytes must decode to the characters 0x1F and 0x8B, the
                            // leading bytes of gzip output such as the GZipStream data
                            // CompressDocument stores. Any other start leaves the text undefined.
                            if (Encoding.UTF7.GetString(data) == "\x1f\x8b")
                            {
                                st = CntStat.Compressed;
                            }
                            else
                            {
                                st = CntStat.NotDefined;
                            }
                        }
                    }
                }
                // NotDefined covers XML without the expected elements and Base64 that does not
                // start with the gzip header; in both cases nothing is stored and the return is
                // empty.
                if (st == CntStat.NotDefined)
                {
                    FormatErrorMessage(-1, "Файл не является электронным документом."); return cntName;
                }

                // The file text is stored unchanged with the status found above, so a compressed
                // file stays as its Base64 text and XML keeps its original formatting.
                cs.AddCnt(new ZenrivikContainer(docName, cntData, DateTime.Now, st));

                cntName = docName;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return cntName;
        }

        /// <summary>
        /// Загрузка электронного документа в хранилище из входящего потока данных.
        /// </summary>
        /// <param name="cntData64">Содержимое электронного документа в кодировке <code>Base64</code>.</param>
        /// <param name="cntName">Необязательный параметр. Указывает имя документа. Если параметр не задан, ему будет автоматически присвоено значение GUID.</param>
        /// <returns>Имя документа в хранилище.</returns>
        public string UploadDocument(string cntData64, string cntName)
        {
            string retDocName = "";
            // Only the empty string is caught here. A null cntData64 reaches
            // ConvertFromBase64String inside the try, which throws, and the exception text is
            // returned.
            if (cntData64 == "") { FormatErrorMessage(-1, "Нет данных электронного документа."); return retDocName; }
            try
            {
                // Unlike LoadDocument, the name is optional: empty or null gets a fresh GUID, and
                // a name that is not a GUID is also replaced, so the returned name can differ from
                // the one passed in. A GUID name already in the store is rejected.
                if (!string.IsNullOrEmpty(cntName))
                {
                    if (cs.GetCnt(cntName) != null)
                    {
                        FormatErrorMessage(-1, "Электронный документ с таким именем уже добавлен в хранилище электронных документов."); return retDocName;
                    }
                    else
                    {
                        if (!IsGuid(cntName))
                        {
                            cntName = Guid.NewGuid().ToString();
                        }
                    }
                }
                else
                {
                    cntName = Guid.NewGuid().ToString();
                }

                // The Base64 input is decoded as UTF-8 text so the XML test below sees the markup.
                // For gzip data the decoded string is not meaningful text, and only the raw bytes
                // decoded again below are examined.
                string cntData = ConvertFromBase64String(cntData64);
                CntStat st = CntStat.NotDefined;

                // Only "<?xml" is accepted here, not the commented form LoadDocument also checks.
                // XML without a declaration is therefore examined as Base64 bytes and ends
                // NotDefined unless it happens to start with the gzip header.
                if (cntData.Contains("<?xml"))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.PreserveWhitespace = true;
                    xDoc.LoadXml(cntData);

                    // Same precedence as in LoadDocument and CheckStatus: Signed, then Filled,
                    // then Crypted, then Clean only when a non-empty e-doc element exists.
                    if (xDoc.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Signed;
                    }
                    else if (xDoc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Filled;
                    }
                    else if (xDoc.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Crypted;
                    }
                    else if (xDoc.GetElementsByTagName("e-doc")[0]?.ChildNodes.Count > 0)
                    {
                        st = CntStat.Clean;
                    }
                    else
                    {
                        st = CntStat.NotDefined;
                    }
                }
                else
                {
                    // The caller's original Base64 string is decoded again to get the raw bytes
                    // for the gzip header check, since the UTF-8 decoding above would not preserve
                    // arbitrary binary bytes.
                    byte[] buff = Convert.FromBase64String(cntData64);
                    byte[] data = new byte[2];

                    using (MemoryStream ms = new MemoryStream(buff))
                    {
                        ms.Position = 0;

                        if (ms.Read(data, 0, 2) > 0)
                        {
                            if (Encoding.UTF7.GetString(data) == "\x1f\x8b")
                            {
                                st = CntStat.Compressed;
                            }
                            else
                            {
                                st = CntStat.NotDefined;
                            }
                        }
                    }
                }
                if (st == CntStat.NotDefined)
                {
                    FormatErrorMessage(-1, "Файл не является электронным документом."); return retDocName;
                }

                // Compressed content is stored as the caller's Base64 string, the same form
                // CompressDocument produces and DecompressDocument expects. The other accepted
                // statuses store the decoded XML text.
                if (st == CntStat.Compressed)
                {
                    cs.AddCnt(new ZenrivikContainer(cntName, cntData64, DateTime.Now, st));
                }
                else
                {
                    cs.AddCnt(new ZenrivikContainer(cntName, cntData, DateTime.Now, st));
                }
                retDocName = cntName;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            // Success returns without calling FormatErrorMessage, so err keeps whatever an earlier
            // call left in it; callers should not read GetLastError after a successful upload.
            return retDocName;
        }

        /// <summary>
        /// Список документов в хранилище.
        /// </summary>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;cnt name="certificate_name" status="certificate_status"/&gt;&lt;/root&gt;</code></returns>
        public string GetDocuments()
        {
            string retStr = "";
            try
            {
                retStr = @"<root>";
                foreach (ZenrivikContainer cnt in cs.GetAll())
                {
                    // Each entry becomes one cnt element with its name and stored Status. Values
                    // are concatenated into single-quoted attributes as they are, which relies on
                    // names being GUIDs as the add methods make them and on Status giving an enum
                    // member name. With no documents the result is "<root></root>".
                    retStr += "<cnt name='" + cnt.Name + "' status='" + cnt.Status.ToString() + "' />";
                }
                retStr += @"</root>";
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Удаляет из хранилища указанный документ.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int DeleteDocument(string cntName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                // No existence check is made first; whatever RemoveCnt does with an unknown name
                // decides the outcome, and only an exception it throws turns into -1.
                cs.RemoveCnt(cntName);
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Получение содержимого документа из хранилища.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Содержимое документа в формате XML.</returns>
        public string GetDocumentContent(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            try
            {
                ZenrivikContainer cnt = cs.GetCnt(cntName);

                // The null check turns an unknown name into a "not found" error with an empty
                // result, instead of the exception text other readers return.
                if (cnt == null)
                {
                    FormatErrorMessage(-1, "Электронный документ не найден."); return "";
                }

                // The stored text is returned as it is, so for a compressed document it is the
                // Base64 gzip string and for an encrypted one the EncryptedData XML.
                retStr = cnt.InnerData;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }
        #endregion /* Главные методы */

        #region // Доменные методы

        // Методы, реализующие свойства шаблона

        /// <summary>
        /// Установка параметра информации о документе.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="parName">XPath имя параметра.</param>
        /// <param name="parValue">Значение параметра.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int SetDocInfoParameter(string cntName, string parName, string parValue)
        {
            int rett = 0;
            // An empty name returns 0, the success value, while still setting err to -1, so
            // callers of this method must read err rather than trust the return value.
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            // Any signature freezes the content, since changing signed markup would invalidate it.
            // GetSigCount returns -1 for an unknown or unparseable document, which does not pass
            // the > 0 test, so such calls continue and fail later. GetSigCount also rewrites err.
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            if (parName == "") { FormatErrorMessage(-1, "Не указан параметр."); return rett; }
            try
            {
                // CheckStatus is recomputed from content rather than taken from the stored Status,
                // so edits are refused for Crypted and Compressed text regardless of what Status
                // says.
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    // A document without a container element is left unchanged and the method
                    // still reports success with 0.
                    if (doc.GetElementsByTagName("container")[0] != null)
                    {
                        XmlNamespaceManager mgr = new XmlNamespaceManager(doc.NameTable);
                        mgr.AddNamespace("xn", "http://www.w3.org/1999/xhtml");

                        // parName is a slash-separated path below container, and each step is put
                        // in the XHTML namespace: "header" becomes //xn:container/xn:header and
                        // "a/b" becomes //xn:container/xn:a/xn:b. The prefix is needed because
                        // XPath does not apply a default namespace to unprefixed names.
                        XmlNode node = doc.SelectSingleNode("//xn:container/xn:" + parName.Replace("/", "/xn:"), mgr);

                        if (node != null)
                        {
                            // Only the header and content fields pass through TextValidating,
                            // which turns arbitrary HTML into well-formed markup. Other parameters
                            // must already be valid XML fragments, otherwise assigning InnerXml
                            // throws and the call returns -1.
                            if (parName == "header" | parName == "content")
                            {
                                node.InnerXml = TextValidating(parValue);
                            }
                            else
                            {
                                node.InnerXml = parValue;
                            }
                            // The edited document replaces the stored text. doc was loaded without
                            // PreserveWhitespace, so whitespace-only nodes of the original text
                            // are dropped when it is saved back.
                            cnt.InnerData = doc.OuterXml;

                            rett = 0;
                        }
                        else { FormatErrorMessage(-1, "Параметр не найден."); return -1; }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Получить значение параметра информации о документе.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="parName">Параметр.</param>
        /// <returns>Значение параметра: строка в случае успеха и пустая строка в случае ошибки.</returns>
        public string GetDocInfoParameterValue(string cntName, string parName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            if (parName == "") { FormatErrorMessage(-1, "Не указан параметр."); return retStr; }
            try
            {
                CntStat st = CheckStatus(cntName);
                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("container")[0] != null)
                    {
                        XmlNamespaceManager mgr = new XmlNamespaceManager(doc.NameTable);
                        mgr.AddNamespace("xn", "http://www.w3.org/1999/xhtml");

                        // The path is built exactly as in SetDocInfoParameter, so the same parName
                        // reads back what that method wrote.
                        XmlNode node = doc.SelectSingleNode("//xn:container/xn:" + parName.Replace("/", "/xn:"), mgr);

                        if (node != null)
                        {
                            // InnerXml returns markup as well as text, for example a header
                            // holding <p>Hi</p> yields that markup rather than "Hi".
                            retStr = node.InnerXml;
                        }
                        else { FormatErrorMessage(-1, "Параметр не найден."); return retStr; }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return retStr;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                // On an exception the exception text is returned in place of a value; err.Code
                // tells it apart from a real value.
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Задание логотипа на бланке документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="logo_image64">Изображение логотипа в кодировке <code>Base64</code></param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int SetDocInfoLogo(string cntName, string logo_image64)
        {
            int rett = 0;
            // As in SetDocInfoParameter, an empty name returns 0 while err records -1.
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            if (logo_image64 == "") { FormatErrorMessage(-1, "Не задано изображение логотипа."); return rett; }
            try
            {
                CntStat st = CheckStatus(cntName);
                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // The logo is decoded with System.Drawing; data that is not Base64 or not an
                    // image throws and the call returns -1.
                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(logo_image64));
                    Image img = Image.FromStream(ms);

                    // A logo of exactly 93 by 105 pixels is kept as the caller sent it. Any other
                    // size is redrawn by ResizeOrigImg onto a 93 by 105 canvas and re-encoded, so
                    // the stored logo always has those dimensions when it was resized.
                    if (img.Width != 93 | img.Height != 105)
                    {
                        Image orig = img;
                        img = ResizeOrigImg(img);
                        // The original is disposed only after the resized copy exists, because
                        // ResizeOrigImg draws from it.
                        orig.Dispose();
                        // The resized bitmap is encoded through ImageToByte and replaces the
                        // caller's Base64 string in the data URL written below.
                        logo_image64 = Convert.ToBase64String(ImageToByte(img));
                    }

                    img.Dispose();
                    ms.Dispose();

                    #region
                    ZenrivikContainer cnt = cs.GetCnt(cntName);
                    string strDoc = cnt.InnerData;

                    // The logo lives in a CSS background declaration inside the style element, so
                    // it is located by text search instead of through the DOM. A document without
                    // "<style" is left unchanged and the call still reports success.
                    int styleIndex = strDoc.IndexOf("<style");
                    if (styleIndex > 0)
                    {
                        int backgroundIndex = strDoc.IndexOf("background:", styleIndex);
                        if (backgroundIndex > 0)
                        {
                            // The declaration is taken from the first "background:" after "<style"
                            // up to and including the next ");", so backgroundEnd points just past
                            // that pair of characters.
                            int backgroundEnd = strDoc.IndexOf(");", backgroundIndex) + 2;

                            if (backgroundEnd > 0)
                            {
                                string str = strDoc.Substring(backgroundIndex, backgroundEnd - backgroundIndex);
                                if (!string.IsNullOrEmpty(str))
                                {
                                    // For example "background:url(old.png);" becomes
                                    // "background:url(Data:image/png;base64,<logo>);".
                                    // String.Replace swaps every occurrence of that exact text in
                                    // the document, not only the one inside the style element.
                                    strDoc = strDoc.Replace(str, "background:url(Data:image/png;base64," + logo_image64 + ");");

                                    cnt.InnerData = strDoc;
                                }
                            }
                        }
                    }
                    #endregion /* логика */
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Добавить получателя документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="org">Организация.</param>
        /// <param name="branch">Подразделение.</param>
        /// <param name="pos">Должность.</param>
        /// <param name="fio">ФИО должностного лица.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int AddRecipient(string cntName, string org, string branch, string pos, string fio)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            // At least one of the four fields must be non-empty; fields left empty still produce
            // empty elements in the recipient entry.
            if (org == "" && branch == "" && pos == "" && fio == "") { FormatErrorMessage(-1, "Не указаны данные получателя."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    // Elements are created in the XHTML namespace, the same one the xn-prefixed
                    // XPath lookups in SetDocInfoParameter use, so recipients match the rest of
                    // the container's elements.
                    XmlElement dest = doc.CreateElement("destination", "http://www.w3.org/1999/xhtml");
                    XmlElement nameorg = doc.CreateElement("nameorg", "http://www.w3.org/1999/xhtml"); nameorg.InnerText = org;
                    XmlElement str_sub = doc.CreateElement("structuralsubdivision", "http://www.w3.org/1999/xhtml"); str_sub.InnerText = branch;
                    XmlElement post = doc.CreateElement("post", "http://www.w3.org/1999/xhtml"); post.InnerText = pos;

                    XmlElement le = doc.CreateElement("legalentity", "http://www.w3.org/1999/xhtml");
                    XmlElement fio_0 = doc.CreateElement("fio", "http://www.w3.org/1999/xhtml"); fio_0.InnerText = fio;

                    le.AppendChild(nameorg);
                    le.AppendChild(str_sub);
                    le.AppendChild(post);

                    dest.AppendChild(le);
                    // A destination holds a legalentity with nameorg, structuralsubdivision and
                    // post, followed by fio as a sibling of legalentity. GetRecipients reads these
                    // back by tag name, so renaming any of them breaks that method.
                    dest.AppendChild(fio_0);

                    // The new entry goes into the first destinations element. If the document has
                    // none, the indexer returns null and the call fails with -1.
                    doc.GetElementsByTagName("destinations")[0].AppendChild(dest);

                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Удалить получателя документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="index">Идентификатор получателя: 0 в случае успеха и -1 в случае ошибки.</param>
        /// <returns></returns>
        public int RemoveRecipient(string cntName, int index)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    XmlNodeList dests = doc.GetElementsByTagName("destinations");
                    // index counts child nodes of destinations. doc is loaded without
                    // PreserveWhitespace, so whitespace nodes are dropped and index 0 is the first
                    // recipient. An index out of range yields a null child and RemoveChild throws,
                    // giving -1.
                    dests[0].RemoveChild(dests[0].ChildNodes[index]);

                    // Recipients play no part in what CheckStatus examines, so computing the
                    // status from the text before the edited document is written gives the same
                    // result as computing it afterwards.
                    cnt.Status = CheckStatus(cntName);
                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Удалить всех получателей документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int RemoveRecipients(string cntName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("destinations")[0]?.ChildNodes.Count > 0)
                    {
                        // RemoveAll also strips any attributes of destinations, leaving an empty
                        // element that AddRecipient can still append to.
                        doc.GetElementsByTagName("destinations")[0].RemoveAll();
                    }

                    // The text is written back even when nothing was removed, which still drops
                    // whitespace-only nodes since doc ignored them on load.
                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Получить информацию о получателях документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Cтрока XML следующей структуры:<code>&lt;root&gt;&lt;destination&gt;&lt;org&gt;organization&lt;/org&gt;&lt;branch&gt;branch&lt;/branch&gt;&lt;post&gt;post&lt;/post&gt;&lt;fio&gt;fio&lt;/fio&gt;&lt;/destination&gt;&lt;/root&gt;</code></returns>
        public string GetRecipients(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    string strRetVal = "";

                    // With no destinations element the result is an empty string, not an empty
                    // root element.
                    if (doc.GetElementsByTagName("destinations").Count > 0)
                    {
                        strRetVal += "<root>";
                        foreach (XmlElement node in doc.GetElementsByTagName("destinations")[0].ChildNodes)
                        {
                            // Each destination is flattened into org, branch, post and fio by tag
                            // name, so <nameorg>Org</nameorg> becomes <org>Org</org>. The ?.
                            // operator turns a missing child into an empty value instead of an
                            // exception.
                            strRetVal +=
                                "<destination><org>" + node.GetElementsByTagName("nameorg")[0]?.InnerText + "</org><branch>" +
                                node.GetElementsByTagName("structuralsubdivision")[0]?.InnerText + "</branch><post>" +
                                node.GetElementsByTagName("post")[0]?.InnerText + "</post><fio>" +
                                node.GetElementsByTagName("fio")[0]?.InnerText + "</fio></destination>";
                        }
                        strRetVal += "</root>";
                    }

                    // Even though this method only reads, the stored text is replaced by the
                    // reserialized document, which keeps whitespace because doc was loaded with
                    // PreserveWhitespace.
                    cnt.InnerData = doc.OuterXml;

                    retStr = strRetVal;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return retStr;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Добавление лица, подписывающего электронный документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="position">Должность.</param>
        /// <param name="fio">ФИО.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int AddSigner(string cntName, string position, string fio)
        {
            int rett = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            if (position == "") { FormatErrorMessage(-1, "Не указана должность лица."); return rett; }
            if (fio == "") { FormatErrorMessage(-1, "Не указано ФИО лица."); return rett; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    // A signaturestextinfo block holds post then fio. GetSigners later reads these
                    // two children by position, so their order must stay as built here.
                    XmlElement stinf = doc.CreateElement("signaturestextinfo", "http://www.w3.org/1999/xhtml");
                    XmlElement post = doc.CreateElement("post", "http://www.w3.org/1999/xhtml"); post.InnerText = position;
                    XmlElement fio_0 = doc.CreateElement("fio", "http://www.w3.org/1999/xhtml"); fio_0.InnerText = fio;

                    stinf.AppendChild(post);
                    stinf.AppendChild(fio_0);

                    XmlNode currNode = doc.GetElementsByTagName("executor")[0];
                    // The block is inserted just before the first executor element, so signer
                    // entries accumulate in the order they were added, ahead of executor. A
                    // document without executor makes currNode null and the call fails with -1.
                    currNode.ParentNode.InsertBefore(stinf, currNode);

                    // Status is read from the stored text before the write; adding a signer does
                    // not touch anything CheckStatus examines, so the order makes no difference to
                    // the result.
                    cnt.Status = CheckStatus(cntName);
                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Удаление лица, подписывающего электронный документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="index">Идентификатор лица: 0 в случае успеха и -1 в случае ошибки.</param>
        /// <returns></returns>
        public int RemoveSigner(string cntName, int index)
        {
            int rett = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    XmlNodeList stis = doc.GetElementsByTagName("signaturestextinfo");
                    // index counts signaturestextinfo elements in document order, so 0 removes the
                    // first signer. The removal goes through the first container element, so it
                    // only works when the block is a direct child of container; otherwise
                    // RemoveChild throws and -1 is returned.
                    doc.GetElementsByTagName("container")[0].RemoveChild(stis[index]);

                    cnt.Status = CheckStatus(cntName);
                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Удаление всех лиц, подписывающих электронный документ.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int RemoveSigners(string cntName)
        {
            int rett = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    XmlNodeList stis = doc.GetElementsByTagName("signaturestextinfo");

                    // The loop walks backwards because GetElementsByTagName returns a live list
                    // that shrinks as nodes are removed; counting upwards would skip every other
                    // signer.
                    for (int i = stis.Count - 1; i > -1; i--)
                    {
                        doc.GetElementsByTagName("container")[0].RemoveChild(stis[i]);
                    }

                    cnt.Status = CheckStatus(cntName);
                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Получить информацию о лицах, подписывающих электронный документ.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;signaturestextinfo&gt;&lt;post&gt;post&lt;/post&gt;&lt;fio&gt;fio&lt;/fio&gt;&lt;/signaturestextinfo&gt;&lt;/root&gt;</code></returns>
        public string GetSigners(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    string nodeFill = "";
                    XmlNodeList signaturestextinfos = doc.GetElementsByTagName("signaturestextinfo");
                    // GetElementsByTagName returns a list rather than null, so the result is
                    // always wrapped in root and is "<root></root>" when there are no signers.
                    if (signaturestextinfos != null)
                    {
                        nodeFill = "<root>";
                        for (int i = 0; i < signaturestextinfos.Count; i++)
                        {
                            // ChildNodes[0] and [1] are read by position as post and fio, matching
                            // the order AddSigner builds. doc is loaded without
                            // PreserveWhitespace, so whitespace between the two children does not
                            // shift these positions.
                            nodeFill += "<signaturestextinfo><post>" + signaturestextinfos[i].ChildNodes[0].InnerText + "</post><fio>" + signaturestextinfos[i].ChildNodes[1].InnerText + "</fio></signaturestextinfo>";
                        }
                        nodeFill += "</root>";
                    }

                    // Status is refreshed on the entry although the method only reads, so Status
                    // on the entry matches CheckStatus after a call here.
                    cnt.Status = CheckStatus(cntName);
                    retStr = nodeFill;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return retStr;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Добавление необработанных данных к электронному документу.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="rawData64">Данные.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int AddRawData(string cntName, string rawData64)
        {
            int rett = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            // The empty-data check comes before the signature check and returns -1, while an empty
            // name returns 0 with err set to -1.
            if (rawData64 == "") { FormatErrorMessage(-1, "Не указана строка данных."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    XmlNode node = doc.GetElementsByTagName("raw_data")[0];
                    // Raw data goes into the first raw_data element as text, replacing what was
                    // there; the string is stored as given, not decoded or checked as Base64.
                    // Without a raw_data element node is null and the call fails with -1.
                    node.InnerText = rawData64;

                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Извлечение из документа необработанных данных в кодировке <code>Base64</code>.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Строка в кодировке <code>Base64</code>.</returns>
        public string GetRawData(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    // Whitespace is preserved on load so that a value made only of whitespace is
                    // read back rather than dropped.
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    XmlNode node = doc.GetElementsByTagName("raw_data")[0];

                    // A document without raw_data makes node null and this line throws, so the
                    // exception text is returned as the result.
                    retStr = node.InnerText;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return retStr;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Удаление из документа необработанных данных.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int RemoveRawData(string cntName)
        {
            int rett = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return rett; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    // Setting InnerText to empty keeps the raw_data element itself, so AddRawData
                    // can fill it again later.
                    doc.GetElementsByTagName("raw_data")[0].InnerText = "";

                    cnt.InnerData = doc.OuterXml;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return rett;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return rett;
        }

        /// <summary>
        /// Добавление приложения к электронному документу из файла.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="docPath">Путь к файлу.</param>
        /// <returns></returns>
        public int AddAttachment1(string cntName, string docPath)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            if (docPath == "") { FormatErrorMessage(-1, "Не указан имя добавляемого документа."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    FileInfo file2Upload = new FileInfo(docPath);
                    // The limit compares the stored text length in characters plus the file size
                    // in bytes against 10,240,000. The file is embedded as Base64, about four
                    // characters per three bytes, so a 6,000,000-byte file added to a
                    // 2,000,000-character document passes the test with 8,000,000 yet adds about
                    // 8,000,000 characters to the text.
                    if ((cnt.InnerData.Length + file2Upload.Length) > 10240000)
                    {
                        FormatErrorMessage(-1, "При добавлении этого файла общий размер электронного документа превысит допустимое значение." + "\n" + "Размер электронного документа должен быть не более 10 Мб."); return -1;
                    }

                    // The whole file is read into memory; a missing or unreadable path throws here
                    // and the call returns -1.
                    byte[] fileBytes = File.ReadAllBytes(docPath);
                    string strBase64 = Convert.ToBase64String(fileBytes);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        // Each application's first child is expected to be its a element, whose
                        // download attribute holds the file name. A match with the new file's name
                        // rejects the addition; entries whose first child is a whitespace node are
                        // skipped.
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            XmlNode node = doc.GetElementsByTagName("applications")[0];
                            XmlNode docNode = node.ChildNodes[i].ChildNodes[0];

                            if (docNode.NodeType != XmlNodeType.Whitespace)
                            {
                                if (docNode.Attributes.GetNamedItem("download")?.InnerText == Path.GetFileName(docPath))
                                {
                                    FormatErrorMessage(-1, "Файл с таким названием уже добавлен в электронный документ."); return -1;
                                }
                            }
                        }
                    }

                    string sExtention = Path.GetExtension(docPath);
                    // The extension is looked up as returned by Path.GetExtension, with its
                    // leading dot, in the mime resource; an extension with no entry falls back to
                    // application/octet-stream just below.
                    string sMimeType = GetMimeType(sExtention);

                    if (sMimeType == "")
                    {
                        sMimeType = "application/octet-stream";
                    }

                    // The file travels inside the document as a data URL of the form
                    // data:<mime>;base64,<content>. GetAttachment splits href on commas and takes
                    // the second part to recover the content.
                    string sDataUrl = "data:" + sMimeType + ";base64," + Convert.ToBase64String(fileBytes);

                    // Each attachment becomes an application element holding an a element with
                    // download, href and size attributes and a name child, followed by an empty
                    // data element. The read methods look for download on the first child, so a
                    // must stay first.
                    XmlElement docAtt = doc.CreateElement("application", "http://www.w3.org/1999/xhtml");

                    XmlElement a = doc.CreateElement("a", "http://www.w3.org/1999/xhtml");
                    XmlElement b = doc.CreateElement("data", "http://www.w3.org/1999/xhtml");

                    XmlAttribute download = doc.CreateAttribute("download");
                    download.InnerText = Path.GetFileName(docPath);

                    XmlAttribute href = doc.CreateAttribute("href");
                    href.InnerText = sDataUrl;

                    XmlAttribute size = doc.CreateAttribute("size");
                    // size records the byte count before encoding, for example 3 for a file whose
                    // Base64 form has 4 characters.
                    size.InnerText = fileBytes.Length.ToString();

                    XmlElement att_name = doc.CreateElement("name", "http://www.w3.org/1999/xhtml");
                    att_name.InnerText = Path.GetFileName(docPath);

                    a.Attributes.Append(download);
                    a.Attributes.Append(href);
                    a.Attributes.Append(size);

                    a.AppendChild(att_name);

                    docAtt.AppendChild(a);
                    docAtt.AppendChild(b);

                    // Appending to the first applications element fails with -1 if the document
                    // has none.
                    doc.GetElementsByTagName("applications")[0].AppendChild(docAtt);

                    cnt.InnerData = doc.OuterXml;
                    // The text is stored before CheckStatus runs, so the new status sees the
                    // attachment: a Clean document becomes Filled. Swapping these two lines would
                    // compute the status from the old text.
                    cnt.Status = CheckStatus(cntName);
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Добавление приложения к электронному документу.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="docName">Имя файла приложения.</param>
        /// <param name="docData64">Данные приложения в формате Base64.</param>
        /// <returns></returns>
        public int AddAttachment2(string cntName, string docName, string docData64)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            // docData64 is not checked for empty: an empty string decodes to zero bytes and is
            // attached as an empty file, while null makes FromBase64String throw and gives -1.
            if (docName == "") { FormatErrorMessage(-1, "Не указан имя добавляемого документа."); return -1; }

            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    // Decoding here serves only to measure the size and to reject invalid Base64;
                    // the caller's string itself, not a re-encoding, goes into the data URL.
                    int fileSize = Convert.FromBase64String(docData64).Length;

                    if ((cnt.InnerData.Length + fileSize) > 10240000)
                    {
                        FormatErrorMessage(-1, "При добавлении этого файла общий размер электронного документа превысит допустимое значение." + "\n" + "Размер электронного документа должен быть не более 10 Мб."); return -1;
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            XmlNode node = doc.GetElementsByTagName("applications")[0];
                            XmlNode docNode = node.ChildNodes[i].ChildNodes[0];

                            if (docNode.NodeType != XmlNodeType.Whitespace)
                            {
                                // Path.GetFileName strips any directory part the caller included,
                                // so "dir/a.txt" and "a.txt" count as the same attachment name.
                                if (docNode.Attributes.GetNamedItem("download")?.InnerText == Path.GetFileName(docName))
                                {
                                    FormatErrorMessage(-1, "Файл с таким названием уже добавлен в электронный документ."); return -1;
                                }
                            }
                        }
                    }

                    string sExtention = Path.GetExtension(docName);
                    string sMimeType = GetMimeType(sExtention);

                    if (sMimeType == "")
                    {
                        sMimeType = "application/octet-stream";
                    }

                    // The caller's Base64 string is embedded exactly as passed, so its formatting,
                    // including any line breaks, appears in href.
                    string sDataUrl = "data:" + sMimeType + ";base64," + docData64;

                    XmlElement docAtt = doc.CreateElement("application", "http://www.w3.org/1999/xhtml");

                    XmlElement a = doc.CreateElement("a", "http://www.w3.org/1999/xhtml");
                    XmlElement b = doc.CreateElement("data", "http://www.w3.org/1999/xhtml");

                    XmlAttribute download = doc.CreateAttribute("download");
                    download.InnerText = Path.GetFileName(docName);

                    XmlAttribute href = doc.CreateAttribute("href");
                    href.InnerText = sDataUrl;

                    XmlAttribute size = doc.CreateAttribute("size");
                    size.InnerText = fileSize.ToString();

                    XmlElement att_name = doc.CreateElement("name", "http://www.w3.org/1999/xhtml");
                    att_name.InnerText = Path.GetFileName(docName);

                    a.Attributes.Append(download);
                    a.Attributes.Append(href);
                    a.Attributes.Append(size);

                    a.AppendChild(att_name);

                    docAtt.AppendChild(a);
                    docAtt.AppendChild(b);

                    doc.GetElementsByTagName("applications")[0].AppendChild(docAtt);

                    cnt.InnerData = doc.OuterXml;
                    // As in AddAttachment1, the new text is stored before the status is
                    // recomputed, so the attachment makes the document Filled.
                    cnt.Status = CheckStatus(cntName);
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Удаление приложения к электронному документу.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="docName">Имя удаляемого приложения.</param>
        /// <returns></returns>
        public int RemoveAttachment(string cntName, string docName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) > 0) { FormatErrorMessage(-1, "Есть подписи. Изменение документа невозможно."); return -1; }
            if (docName == "") { FormatErrorMessage(-1, "Не указано имя удаляемого документа."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            XmlNode node = doc.GetElementsByTagName("applications")[0];
                            XmlNode childNode = node.ChildNodes[i];
                            XmlNode docNode = node.ChildNodes[i].ChildNodes[0];

                            if (docNode.NodeType != XmlNodeType.Whitespace)
                            {
                                // Matching compares the download attribute with docName exactly,
                                // without Path.GetFileName. A name that matches nothing leaves the
                                // document unchanged and the call still reports success.
                                if (docNode.Attributes.GetNamedItem("download")?.InnerText == docName)
                                {
                                    node.RemoveChild(childNode);
                                }
                            }
                        }

                        // The text is stored only when applications had children; with no
                        // attachments nothing is written and the status is untouched.
                        cnt.InnerData = doc.OuterXml;

                        // GetAttachmentsCount reparses the text just stored and also rewrites err.
                        // When it reaches 0 the status becomes Clean; otherwise the entry keeps
                        // its previous Status.
                        if (GetAttachmentsCount(cntName) == 0)
                        {
                            cnt.Status = CntStat.Clean;
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Получить данные приклепленного к электронному документу файла.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="docName">Имя приложения.</param>
        /// <returns>Данные приложения в формате Base64.</returns>
        public string GetAttachment(string cntName, string docName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return retStr; }
            if (docName == "") { FormatErrorMessage(-1, "Не указано имя извлекаемого документа."); return retStr; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(cnt.InnerData);

                    if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                    {
                        for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                        {
                            XmlNode node = doc.GetElementsByTagName("applications")[0];
                            XmlNode docNode = node.ChildNodes[i].ChildNodes[0];

                            if (docNode.NodeType != XmlNodeType.Whitespace)
                            {
                                if (docNode.Attributes.GetNamedItem("download")?.InnerText == docName)
                                {
                                    // href holds data:<mime>;base64,<content>, so splitting on
                                    // commas and taking index 1 yields the Base64 content. The
                                    // loop does not stop at a match, so if several entries share
                                    // the name the last one wins.
                                    retStr = docNode.Attributes["href"].Value.Split(new char[] { ',' })[1];
                                }
                            }
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return retStr;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return ex.Message;
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Сохранение присоединенного к электронному документу файла.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="docName">Имя приложения.</param>
        /// <param name="docPath">Путь к файлу для сохранения приложения.</param>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int SaveAttachment(string cntName, string docName, string docPath)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (docName == "") { FormatErrorMessage(-1, "Не указано имя извлекаемого файла."); return -1; }
            if (docPath == "") { FormatErrorMessage(-1, "Не указан путь к каталогу для сохранения файла."); return -1; }

            try
            {
                // GetAttachment reports failures through err and may return exception text.
                // FromBase64String runs first, so exception text that is not Base64 throws before
                // the err test and becomes -1 through the catch; an unknown attachment name gives
                // an empty string and code 0, which writes a zero-length file.
                byte[] docBytes = Convert.FromBase64String(GetAttachment(cntName, docName));
                if (err.Code != 0) return -1;
                // WriteAllBytes creates the file at docPath or overwrites an existing one.
                File.WriteAllBytes(docPath, docBytes);
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Количество присоединенных файлов к электронному документу.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Количество файлов.</returns>
        public int GetAttachmentsCount(string cntName)
        {
            int retInt = 0;
            // Returns -1 for an empty name and for any exception, including an unknown name, so -1
            // is distinct from a real count of 0.
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                ZenrivikContainer cnt = cs.GetCnt(cntName);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(cnt.InnerData);

                // The count is of child nodes of applications; doc is loaded without
                // PreserveWhitespace, which drops whitespace-only children. No status check
                // precedes it: compressed Base64 fails to parse and gives -1, and an encrypted
                // document shows 0 because its applications are inside EncryptedData.
                retInt = (doc.GetElementsByTagName("applications")[0] == null) ? 0 : doc.GetElementsByTagName("applications")[0].ChildNodes.Count;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return retInt;
        }

        /// <summary>
        /// Получить список присоединенных файлов.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;docs&gt;&lt;doc name='name' size='size' /&gt;&lt;/docs&gt;</code></returns>
        public string GetAttachmentsList(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            try
            {
                ZenrivikContainer cnt = cs.GetCnt(cntName);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(cnt.InnerData);

                // With no attachments the result is an empty string, not an empty docs list.
                if (doc.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    string nodeFill = "<docs>";

                    for (int i = 0; i < doc.GetElementsByTagName("applications")[0].ChildNodes.Count; i++)
                    {
                        if (doc.GetElementsByTagName("applications")[0].ChildNodes[i].NodeType != XmlNodeType.Whitespace)
                        {
                            XmlElement act = doc.GetElementsByTagName("applications")[0].ChildNodes[i] as XmlElement;
                            // Each entry reports the download and size attributes of the
                            // application's first a element, placed in single-quoted attributes as
                            // they are.
                            nodeFill += "<doc name='" + act.GetElementsByTagName("a")[0].Attributes.GetNamedItem("download")?.InnerText + "' size='" + act.GetElementsByTagName("a")[0].Attributes.GetNamedItem("size")?.InnerText + "' />";
                        }
                    }
                    nodeFill += "</docs>";

                    // The list is returned Base64-encoded with a line break every 76 characters,
                    // unlike the other list methods, which return plain XML;
                    // ConvertFromBase64String decodes it back.
                    retStr = ConvertToBase64String(nodeFill);
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Подписание электронного документа с использованием сертификата из указанного хранилища. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="storeLocation">Хранилище: <code>CurrentUser</code> или <code>LocalMachine</code>.</param>
        /// <param name="storeName">Имя хранилища.</param>
        /// <param name="flags">Параметр задает каким образом открывается хранилище.</param>
        /// <returns>Идентификатор подписи в случае успеха и пустая строка в случае ошибки.</returns>
        public string SignDocument1(string cntName, string storeLocation, string storeName, int flags, string tsaService = null)
        {
            string sigId = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    StoreLocation sl = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                    // The location string is compared exactly, so anything but "CurrentUser",
                    // including "currentuser", selects LocalMachine. The store name is passed as
                    // given.
                    X509Store store = new X509Store(storeName, sl);
                    // The caller's integer is cast straight to OpenFlags, so 0 opens the store
                    // read-only.
                    OpenFlags of = (OpenFlags)flags;
                    X509SelectionFlag multy = X509SelectionFlag.SingleSelection;
                    store.Open(of);

                    // Candidates are narrowed to certificates valid now and matching
                    // FindByKeyUsage with the DataEncipherment, NonRepudiation and
                    // DigitalSignature flags, sorted in descending order by friendly name or, when
                    // that is empty, the subject's simple name. The dialog blocks until the user
                    // chooses one or closes it.
                    X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                        new X509Certificate2Collection(store.Certificates
                            .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                            .Find(X509FindType.FindByKeyUsage,
                                X509KeyUsageFlags.DataEncipherment |
                                X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                            .OrderByDescending(c => string.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName)
                            .ToArray()),
                        "Выбор сертификата", "Выберите сертификат с личной подписью", multy
                        );

                    store.Close();

                    // Closing the dialog without a choice gives an empty collection, reported as
                    // no certificate selected.
                    if (col.Count == 0)
                    {
                        FormatErrorMessage(-1, "Сертификат подписи не выбран."); return "";
                    }
                    // With SingleSelection the collection holds at most one certificate, which is
                    // taken here.
                    X509Certificate2 cert = col[0];

                    // NotAfter is a local time, so comparing it with DateTime.Now is consistent;
                    // an expired certificate stops the call before the document is touched.
                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    // CheckCertificateLocal requires Verify to pass and the chain to show no
                    // problems on any element; any failure stops signing without changing the
                    // document.
                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    var signatureParameters = SignatureParametersObtainer();
                    // INTERNALLY_DETACHED places the signature inside the same XML document and
                    // signs the element whose Id is electronic-document, which the document must
                    // carry. RemoveSignature1 and RemoveSignature2 recognise such top-level
                    // signatures by the #electronic-document reference.
                    signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.INTERNALLY_DETACHED;
                    signatureParameters.ElementIdToSign = "electronic-document";

                    var service = new XadesService();
                    SignatureDocument signDoc;
                    // The Signer wraps the certificate's private key and is disposed once Sign
                    // returns; the result lives on in signDoc.
                    using (var signer = signatureParameters.Signer = new Signer(cert))
                    {
                        // The stored text is handed to the library as UTF-8 bytes.
                        using (var doc = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                        {
                            signDoc = service.Sign(doc, signatureParameters);
                        }
                    }

                    // A time-stamp is added only when tsaService is non-empty and is neither the
                    // text "undefined" nor "null". Here the value is used directly as the service
                    // address.
                    if (!string.IsNullOrEmpty(tsaService) && tsaService != "undefined" && tsaService != "null")
                    {
                        var upgradeParameters = new UpgradeParameters();

                        upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(tsaService);
                        upgradeParameters.DigestMethod = DigestMethod.SHA256;

                        var upgradeService = new XadesUpgraderService();
                        try
                        {
                            // The upgrade to XAdES-T is tried with a SHA-256 digest; if it throws
                            // for any reason it is retried once with SHA-1. An error from the
                            // retry propagates to the outer catch and fails the whole call,
                            // leaving the stored document unsigned.
                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                        catch
                        {
                            upgradeParameters.DigestMethod = DigestMethod.SHA1;

                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                    }

                    // The entry is updated only after signing and any time-stamp succeed, so a
                    // failure at any earlier step leaves the stored text unchanged. This method
                    // stores Document.InnerXml and the other signing methods OuterXml; for an
                    // XmlDocument both hold the same markup.
                    cnt.Status = CntStat.Signed;
                    cnt.InnerData = signDoc.Document.InnerXml;
                    // The returned Id names the new signature and is what the countersigning,
                    // removal and inspection methods take as sigId.
                    sigId = signDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return sigId;
        }

        /// <summary>
        /// Подписание электронного документа с использованием сертификата из файла. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="certPath">Имя файла с сертификатом.</param>
        /// <param name="certPass">Пароль для файла с сертификатом.</param>
        /// <returns>Идентификатор подписи в случае успеха и пустая строка в случае ошибки.</returns>
        public string SignDocument2(string cntName, string certPath, string certPass, string tsaService = null)
        {
            string sigId = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указан путь к электронному документу."); return ""; }
            if (certPath == "") { FormatErrorMessage(-1, "Не указан путь к файлу сертификата."); return ""; }
            // File.Exists is checked before the try, so a missing certificate file fails without
            // touching the document.
            if (!File.Exists(certPath)) { FormatErrorMessage(-1, "Сертификат не найден."); return ""; }

            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    X509Certificate2 cert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.Exportable);

                    // A file without a private key, such as a bare public certificate, is used
                    // only for its thumbprint to find the same certificate in the current user's
                    // personal store, which may hold the key. If no match exists, indexing [0] on
                    // the empty result throws and the call fails with the exception text in err.
                    if (!cert.HasPrivateKey)
                    {
                        X509Store storeSign = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        storeSign.Open(OpenFlags.ReadOnly);
                        // validOnly true drops certificates that fail validation, so a copy in the
                        // store whose chain does not validate is not found.
                        cert = new X509Certificate2(storeSign.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, true)[0]);
                        storeSign.Close();
                        if (cert == null)
                        {
                            FormatErrorMessage(-1, "Сертификат не найден."); return "";
                        }
                        if (!cert.HasPrivateKey)
                        {
                            FormatErrorMessage(-1, "Сертификат не содержит личный ключ для создания ЕЦП."); return "";
                        }
                    }

                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    //проверить что сертификат для подписи
                    if (cert.Extensions.Count > 0)
                    {
                        X509Extension[] exts = new X509Extension[cert.Extensions.Count];
                        cert.Extensions.CopyTo(exts, 0);
                        // The key usage extension is found by its OID friendly name in English or
                        // Russian. If neither matches, keyUsageExt stays null and no key usage
                        // restriction is applied.
                        X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)exts.Where(p => p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа").FirstOrDefault();

                        if (keyUsageExt != null)
                        {
                            // KeyUsages.ToString() lists the set flags by name, for example
                            // "DigitalSignature, NonRepudiation", so the test looks for that
                            // flag's name in the text.
                            if (!keyUsageExt.KeyUsages.ToString().Contains("DigitalSignature"))
                            {
                                FormatErrorMessage(-1, "Сертификат не предназначен для создания цифровой подписи."); return "";
                            }
                        }
                    }

                    // Chain checking comes last, after the cheaper local tests, and shares
                    // CheckCertificateLocal with the other signing methods.
                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    var signatureParameters = SignatureParametersObtainer();
                    signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.INTERNALLY_DETACHED;
                    signatureParameters.ElementIdToSign = "electronic-document";

                    var service = new XadesService();
                    SignatureDocument signDoc;
                    using (var signer = signatureParameters.Signer = new Signer(cert))
                    {
                        using (var doc = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                        {
                            signDoc = service.Sign(doc, signatureParameters);
                        }
                    }

                    // Only null or empty skips the time-stamp here; unlike SignDocument1, the
                    // texts "undefined" or "null" would be taken as service addresses.
                    if (!string.IsNullOrEmpty(tsaService))
                    {
                        var upgradeParameters = new UpgradeParameters();

                        upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(tsaService);
                        upgradeParameters.DigestMethod = DigestMethod.SHA256;

                        var upgradeService = new XadesUpgraderService();
                        try
                        {
                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                        catch
                        {
                            upgradeParameters.DigestMethod = DigestMethod.SHA1;

                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                    }

                    cnt.Status = CntStat.Signed;
                    // As in SignDocument1, the stored text and status change only after every
                    // earlier step has succeeded.
                    cnt.InnerData = signDoc.Document.OuterXml;
                    sigId = signDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message); return "";
            }
            FormatErrorMessage(0, "");
            return sigId;
        }

        /// <summary>
        /// Подписание электронного документа с использованием сертификата по его отпечатку.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="certThumbprint">Отпечаток сертификата.</param>
        /// <returns></returns>
        public string SignDocument3(string cntName, string certThumbprint, string tsaService = null)
        {
            string sigId = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указан путь к электронному документу."); return ""; }
            if (certThumbprint == "") { FormatErrorMessage(-1, "Не указан отпечаток сертификата."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // The certificate is looked up by thumbprint in the current user's personal
                    // store with validOnly true; no match makes [0] throw, and the exception text
                    // goes into err.
                    X509Certificate2 cert = new X509Certificate2(store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, true)[0]);
                    store.Close();
                    if (cert == null)
                    {
                        FormatErrorMessage(-1, "Сертификат не найден."); return "";
                    }
                    // A certificate without an accessible private key cannot sign, so it is
                    // rejected before the validity and chain checks.
                    if (!cert.HasPrivateKey)
                    {
                        FormatErrorMessage(-1, "Сертификат не содержит личный ключ для создания ЕЦП."); return "";
                    }

                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    //проверить что сертификат для подписи
                    if (cert.Extensions.Count > 0)
                    {
                        X509Extension[] exts = new X509Extension[cert.Extensions.Count];
                        cert.Extensions.CopyTo(exts, 0);
                        // Same key usage lookup as SignDocument2: the extension is found by its
                        // English or Russian friendly name, and a certificate without it passes.
                        X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)exts.Where(p => p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа").FirstOrDefault();

                        if (keyUsageExt != null)
                        {
                            if (!keyUsageExt.KeyUsages.ToString().Contains("DigitalSignature"))
                            {
                                FormatErrorMessage(-1, "Сертификат не предназначен для создания цифровой подписи."); return "";
                            }
                        }
                    }

                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    var signatureParameters = SignatureParametersObtainer();
                    signatureParameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.INTERNALLY_DETACHED;
                    signatureParameters.ElementIdToSign = "electronic-document";

                    var service = new XadesService();
                    SignatureDocument signDoc;
                    using (var signer = signatureParameters.Signer = new Signer(cert))
                    {
                        using (var doc = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                        {
                            // Signing is configured exactly as in the other two SignDocument
                            // methods, so all three produce signatures that the removal methods
                            // treat alike.
                            signDoc = service.Sign(doc, signatureParameters);
                        }
                    }

                    // As in SignDocument2, only null or empty skips the time-stamp, and the value
                    // is used directly as the service address.
                    if (!string.IsNullOrEmpty(tsaService))
                    {
                        var upgradeParameters = new UpgradeParameters();

                        upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(tsaService);
                        upgradeParameters.DigestMethod = DigestMethod.SHA256;

                        var upgradeService = new XadesUpgraderService();
                        try
                        {
                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                        catch
                        {
                            upgradeParameters.DigestMethod = DigestMethod.SHA1;

                            upgradeService.Upgrade(signDoc, SignatureFormat.XAdES_T, upgradeParameters);
                        }
                    }

                    cnt.Status = CntStat.Signed;
                    cnt.InnerData = signDoc.Document.OuterXml;
                    sigId = signDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return sigId;
        }

        /// <summary>
        /// Подписание подписи ЭД с использованием сертификата из указанного хранилища. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи, подписываемой третьей стороной.</param>
        /// <param name="storeLocation">Хранилище: CurrentUser или LocalMachine.</param>
        /// <param name="storeName">Имя хранилища.</param>
        /// <param name="flags">Параметр, который задает, каким образом следует открывать хранилище.</param>
        /// <returns>Идентификатор подписи в случае успеха и пустая строка в случае ошибки.</returns>
        public string SignSignature1(string cntName, string sigId, string storeLocation, string storeName, int flags, string tsaService = null)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа"); return ""; }
            // A document with no signatures is refused because there is nothing to countersign. -1
            // from an unknown or unparseable document does not equal 0, so such calls continue and
            // fail at CheckStatus.
            if (GetSigCount(cntName) == 0) { FormatErrorMessage(-1, "Подписи не найдены. Подписывать нечего."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор визируемой подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    StoreLocation sl = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                    X509Store store = new X509Store(storeName, sl);
                    OpenFlags of = (OpenFlags)flags;
                    X509SelectionFlag multy = X509SelectionFlag.SingleSelection;
                    // Store and dialog handling match SignDocument1: the location string selects
                    // CurrentUser only on an exact match, and flags are cast straight to
                    // OpenFlags.
                    store.Open(of);

                    X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                        new X509Certificate2Collection(store.Certificates
                            .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                            .Find(X509FindType.FindByKeyUsage,
                                X509KeyUsageFlags.DataEncipherment |
                                X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                            .OrderByDescending(c => string.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName)
                            .ToArray()),
                        "Выбор сертификата", "Выберите сертификат с личной подписью", multy
                        );

                    store.Close();

                    if (col.Count == 0)
                    {
                        FormatErrorMessage(-1, "Сертификат подписи не выбран."); return "";
                    }
                    X509Certificate2 cert = col[0];

                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    // doc1 is loaded without PreserveWhitespace, and the countersigned result is
                    // later reserialized from the document built on it.
                    doc1.LoadXml(cnt.InnerData);

                    /***********************************/

                    SignatureDocument signatureDoc = null;

                    // Only the signature method and signing time are preset; no packaging or
                    // element Id is set, since CounterSign attaches the new signature to an
                    // existing one rather than to the document element.
                    SignatureParameters parameters = SignatureParametersObtainer();

                    XadesService xs = new XadesService();

                    // The signatures found by Load are matched by Id; the first whose Id equals
                    // sigId is countersigned and the loop then stops at the break.
                    foreach (SignatureDocument sd in xs.Load(doc1))
                    {
                        //Если подпись по id равна подписи в Id - добавить контрподпись
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            using (var signer = parameters.Signer = new Signer(cert))
                            {
                                signatureDoc = xs.CounterSign(sd, parameters);

                                // The countersigned document is validated immediately; an invalid
                                // result returns an empty string with the library's message in
                                // err, and the stored text is not changed.
                                var v = xs.Validate(signatureDoc);
                                if (!v.IsValid)
                                {
                                    FormatErrorMessage(-1, v.Message);
                                    return "";
                                }

                                // A time-stamp is added only when a service is given, is neither
                                // "undefined" nor "null", and the result carries at least one
                                // countersignature in its unsigned properties.
                                if (!string.IsNullOrEmpty(tsaService) && tsaService != "undefined" && tsaService != "null" && signatureDoc.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                {
                                    // sigId is replaced by xs.SignatureId, the Id the service
                                    // holds after CounterSign. The document is reloaded from its
                                    // serialized text so the signature with that Id can be found
                                    // and upgraded on its own.
                                    sigId = xs.SignatureId;

                                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(signatureDoc.Document.OuterXml)))
                                    {
                                        foreach (SignatureDocument signature in xs.Load(stream))
                                        {
                                            if (signature.XadesSignature.Signature.Id == sigId)
                                            {
                                                signatureDoc = signature;

                                                var upgradeParameters = new UpgradeParameters();

                                                // Here tsaService is decoded from Base64 before use,
                                                // so callers of the SignSignature methods pass the
                                                // service address Base64-encoded, for example as
                                                // produced by ConvertToBase64String, whereas the
                                                // SignDocument methods take it as plain text.
                                                upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService));
                                                upgradeParameters.DigestMethod = DigestMethod.SHA256;

                                                var upgradeService = new XadesUpgraderService();
                                                try
                                                {
                                                    // Same SHA-256 first, SHA-1 on failure retry as in
                                                    // the document signing methods; a failing retry
                                                    // aborts the whole call before anything is stored.
                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                                catch
                                                {
                                                    upgradeParameters.DigestMethod = DigestMethod.SHA1;

                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The whole document from the chosen SignatureDocument replaces the
                            // stored text, so a time-stamp added to the reloaded copy is kept.
                            cnt.InnerData = signatureDoc.Document.OuterXml;
                            break;
                        }
                    }
                    // signatureDoc stays null only when no signature had the requested Id, because
                    // every match either assigns it or returns early.
                    if (signatureDoc == null)
                    {
                        FormatErrorMessage(-1, "Визируемая подпись не найдена."); return "";
                    }
                    cnt.Status = CntStat.Signed;
                    // The value returned is the Id of signatureDoc's XadesSignature, which after a
                    // time-stamp is the reloaded signature selected by xs.SignatureId.
                    retStr = signatureDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Подписание подписи ЭД с использованием сертификата из файла. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи, подписываемой третьей стороной.</param>
        /// <param name="certPath">Имя файла.</param>
        /// <param name="certPass">Пароль файла.</param>
        /// <returns>Идентификатор подписи в случае успеха и пустая строка в случае ошибки.</returns>
        public string SignSignature2(string cntName, string sigId, string certPath, string certPass, string tsaService = null)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            // Same guard as SignSignature1: only a document with zero signatures is refused here.
            if (GetSigCount(cntName) == 0) { FormatErrorMessage(-1, "Подписи не найдены. Подписывать нечего."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор визируемой подписи."); return ""; }
            if (certPath == "") { FormatErrorMessage(-1, "Не указан путь к файлу сертификата."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // Unlike SignDocument2, no File.Exists test precedes this, so a missing file
                    // makes the constructor throw and the exception text ends up in err.
                    X509Certificate2 cert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.Exportable);
                    if (!cert.HasPrivateKey)
                    {
                        X509Store storeSign = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        storeSign.Open(OpenFlags.ReadOnly);
                        // When the file has no private key, the same certificate is sought by
                        // thumbprint in the current user's personal store; no match makes [0]
                        // throw.
                        cert = new X509Certificate2(storeSign.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, true)[0]);
                        storeSign.Close();
                        if (cert == null)
                        {
                            FormatErrorMessage(-1, "Сертификат не найден."); return "";
                        }
                        if (!cert.HasPrivateKey)
                        {
                            FormatErrorMessage(-1, "Сертификат не содержит личный ключ для создания ЕЦП."); return "";
                        }
                    }

                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    //проверить что сертификат для подписи
                    if (cert.Extensions.Count > 0)
                    {
                        X509Extension[] exts = new X509Extension[cert.Extensions.Count];
                        cert.Extensions.CopyTo(exts, 0);
                        X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)exts.Where(p => p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа").FirstOrDefault();

                        if (keyUsageExt != null)
                        {
                            if (!keyUsageExt.KeyUsages.ToString().Contains("DigitalSignature"))
                            {
                                FormatErrorMessage(-1, "Сертификат не предназначен для создания цифровой подписи."); return "";
                            }
                        }
                    }

                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    /***********************************/

                    SignatureDocument signatureDoc = null;

                    SignatureParameters parameters = SignatureParametersObtainer();

                    XadesService xs = new XadesService();

                    // From here the countersigning matches SignSignature1; only the way the
                    // certificate is obtained differs.
                    foreach (SignatureDocument sd in xs.Load(doc1))
                    {
                        //Если подпись по id равна подписи в Id - добавить контрподпись
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            using (var signer = parameters.Signer = new Signer(cert))
                            {
                                signatureDoc = xs.CounterSign(sd, parameters);

                                var v = xs.Validate(signatureDoc);
                                if (!v.IsValid)
                                {
                                    FormatErrorMessage(-1, v.Message);
                                    return "";
                                }

                                if (!string.IsNullOrEmpty(tsaService) && tsaService != "undefined" && tsaService != "null" && signatureDoc.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                {
                                    // sigId is reused to hold the countersignature's Id read from
                                    // the service, so the reloaded copy can be searched for it.
                                    sigId = xs.SignatureId;

                                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(signatureDoc.Document.OuterXml)))
                                    {
                                        foreach (SignatureDocument signature in xs.Load(stream))
                                        {
                                            if (signature.XadesSignature.Signature.Id == sigId)
                                            {
                                                signatureDoc = signature;

                                                var upgradeParameters = new UpgradeParameters();

                                                // tsaService is Base64-decoded here as in
                                                // SignSignature1, so the same encoded address works
                                                // for all three countersigning methods.
                                                upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService));
                                                upgradeParameters.DigestMethod = DigestMethod.SHA256;

                                                var upgradeService = new XadesUpgraderService();
                                                try
                                                {
                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                                catch
                                                {
                                                    upgradeParameters.DigestMethod = DigestMethod.SHA1;

                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The stored text changes only once countersigning, validation and any
                            // time-stamp have all succeeded.
                            cnt.InnerData = signatureDoc.Document.OuterXml;
                            break;
                        }
                    }
                    if (signatureDoc == null)
                    {
                        FormatErrorMessage(-1, "Визируемая подпись не найдена."); return "";
                    }
                    cnt.Status = CntStat.Signed;
                    retStr = signatureDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Подписание подписи ЭД с использованием сертификата по его отпечатку. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи, подписываемой третьей стороной.</param>
        /// <returns>Идентификатор подписи в случае успеха и пустая строка в случае ошибки.</returns>
        public string SignSignature3(string cntName, string sigId, string certThumbprint, string tsaService = null)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            // The signature count check comes before the empty sigId and thumbprint checks, so an
            // unsigned document reports that first.
            if (GetSigCount(cntName) == 0) { FormatErrorMessage(-1, "Подписи не найдены. Подписывать нечего."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор визируемой подписи."); return ""; }
            if (certThumbprint == "") { FormatErrorMessage(-1, "Не указан отпечаток сертификата."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // As in SignDocument3, the certificate comes from the current user's personal
                    // store by thumbprint with validOnly true, and no match makes [0] throw.
                    X509Certificate2 cert = new X509Certificate2(store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, true)[0]);
                    store.Close();
                    if (cert == null)
                    {
                        FormatErrorMessage(-1, "Сертификат не найден."); return "";
                    }
                    // The private key is required because CounterSign uses it to produce the new
                    // signature.
                    if (!cert.HasPrivateKey)
                    {
                        FormatErrorMessage(-1, "Сертификат не содержит личный ключ для создания ЕЦП."); return "";
                    }

                    if (cert.NotAfter < DateTime.Now)
                    {
                        FormatErrorMessage(-1, "Период действия сертификата истёк."); return "";
                    }

                    //проверить что сертификат для подписи
                    if (cert.Extensions.Count > 0)
                    {
                        X509Extension[] exts = new X509Extension[cert.Extensions.Count];
                        cert.Extensions.CopyTo(exts, 0);
                        X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)exts.Where(p => p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа").FirstOrDefault();

                        if (keyUsageExt != null)
                        {
                            if (!keyUsageExt.KeyUsages.ToString().Contains("DigitalSignature"))
                            {
                                FormatErrorMessage(-1, "Сертификат не предназначен для создания цифровой подписи."); return "";
                            }
                        }
                    }

                    if (!CheckCertificateLocal(cert))
                    {
                        FormatErrorMessage(-1, "Сертификат или цепочка доверенных сертификатов содержат ошибки."); return "";
                    }
                    
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    /***********************************/

                    SignatureDocument signatureDoc = null;

                    SignatureParameters parameters = SignatureParametersObtainer();

                    XadesService xs = new XadesService();

                    // The countersigning steps mirror SignSignature1 and SignSignature2, including
                    // validation before anything is stored.
                    foreach (SignatureDocument sd in xs.Load(doc1))
                    {
                        //Если подпись по id равна подписи в Id - добавить контрподпись
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            using (var signer = parameters.Signer = new Signer(cert))
                            {
                                signatureDoc = xs.CounterSign(sd, parameters);

                                var v = xs.Validate(signatureDoc);
                                if (!v.IsValid)
                                {
                                    FormatErrorMessage(-1, v.Message);
                                    return "";
                                }

                                if (!string.IsNullOrEmpty(tsaService) && tsaService != "undefined" && tsaService != "null" && signatureDoc.XadesSignature.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                {
                                    // The Id of the countersignature just created is taken from
                                    // the service so the time-stamp is applied to that signature
                                    // and not to the one being countersigned.
                                    sigId = xs.SignatureId;

                                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(signatureDoc.Document.OuterXml)))
                                    {
                                        foreach (SignatureDocument signature in xs.Load(stream))
                                        {
                                            if (signature.XadesSignature.Signature.Id == sigId)
                                            {
                                                signatureDoc = signature;

                                                var upgradeParameters = new UpgradeParameters();

                                                // tsaService must be Base64-encoded here as in the
                                                // other countersigning methods.
                                                upgradeParameters.TimeStampClient = new FirmaXadesNet.Clients.TimeStampClient(ConvertFromBase64String(tsaService));
                                                upgradeParameters.DigestMethod = DigestMethod.SHA256;

                                                var upgradeService = new XadesUpgraderService();
                                                try
                                                {
                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                                catch
                                                {
                                                    upgradeParameters.DigestMethod = DigestMethod.SHA1;

                                                    upgradeService.Upgrade(signatureDoc, SignatureFormat.XAdES_T, upgradeParameters);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The document taken from signatureDoc, including any time-stamp,
                            // replaces the stored text before the loop ends.
                            cnt.InnerData = signatureDoc.Document.OuterXml;
                            break;
                        }
                    }
                    if (signatureDoc == null)
                    {
                        FormatErrorMessage(-1, "Визируемая подпись не найдена."); return "";
                    }
                    cnt.Status = CntStat.Signed;
                    retStr = signatureDoc.XadesSignature.Signature.Id;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Удаление подписи.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи.</param>
        /// <param name="storeLocation">Хранилище: <code>CurrentUser</code> или <code>LocalMachine</code>.</param>
        /// <param name="storeName">Имя хранилища.</param>
        /// <param name="flags">Параметр, который задает, каким образом следует открывать хранилище.</param>
        /// <returns></returns>
        public int RemoveSignature1(string cntName, string sigId, string storeLocation, string storeName, int flags)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            // A document without signatures is refused before the store dialog opens, so the user
            // is never asked for a certificate in that case.
            if (GetSigCount(cntName) == 0) { FormatErrorMessage(-1, "Подписи не найдены. Удалять нечего."); return -1; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // загружаем сертификат подписи
                    StoreLocation sl = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                    X509Store store = new X509Store(storeName, sl);
                    OpenFlags of = (OpenFlags)flags;
                    X509SelectionFlag multy = X509SelectionFlag.SingleSelection;
                    store.Open(of);

                    // The chosen certificate is used only to prove who may remove a signature: its
                    // thumbprint must equal the signing certificate of the target, and its private
                    // key is never used.
                    X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                        new X509Certificate2Collection(store.Certificates
                            .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                            .Find(X509FindType.FindByKeyUsage,
                                X509KeyUsageFlags.DataEncipherment |
                                X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                            .OrderByDescending(c => string.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName)
                            .ToArray()),
                        "Выбор сертификата", "Выберите сертификат с личной подписью", multy
                        );

                    store.Close();

                    if (col.Count == 0)
                    {
                        FormatErrorMessage(-1, "Сертификат подписи не выбран."); return -1;
                    }
                    X509Certificate2 cert = col[0];
                    /***********************************/
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // Whitespace is preserved so removing one signature leaves the remaining
                    // signed content byte for byte as it was.
                    doc.LoadXml(cnt.InnerData);

                    XadesService xs = new XadesService();

                    foreach (SignatureDocument sd in xs.Load(doc))
                    {
                        //Если подпись по id равна подписи в Id - удалить
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            // A thumbprint mismatch stops the search with an error and leaves the
                            // document unchanged.
                            if (sd.XadesSignature.GetSigningCertificate().Thumbprint == cert.Thumbprint)
                            {
                                // A signature whose first reference is #electronic-document is a
                                // top-level one made by the SignDocument methods and is removed by
                                // itself.
                                if (sd.XadesSignature.Signature.SignedInfo.References[0] is Reference firstRef && firstRef.Uri == "#electronic-document")
                                {
                                    sd.XadesSignature.GetSignatureElement().ParentNode.RemoveChild(sd.XadesSignature.GetSignatureElement());
                                }
                                else
                                {
                                    // Otherwise the signature's parent element is removed from its
                                    // grandparent, so a countersignature goes together with the
                                    // element that wraps it.
                                    XmlNode node = sd.XadesSignature.GetSignatureElement().ParentNode.ParentNode;
                                    node.RemoveChild(sd.XadesSignature.GetSignatureElement().ParentNode);

                                    // If that removal leaves the grandparent empty, it is removed
                                    // too, so no empty unsigned-property container is left behind.
                                    if (node.ChildNodes.Count == 0)
                                    {
                                        node.ParentNode.RemoveChild(node);
                                    }
                                }
                                // The stored text is taken from sd.Document after the removal. If
                                // no signature had sigId, nothing is stored and the call still
                                // returns 0.
                                cnt.InnerData = sd.Document.OuterXml;
                                break;
                            }
                            else
                            {
                                FormatErrorMessage(-1, "Выбран неверный сертификат"); return -1;
                            }
                        }
                    }
                    /***********************************/
                    if (GetSigCount(cntName) > 0)
                    {
                        // Status stays Signed while signatures remain; otherwise CheckStatus
                        // recomputes it from the stored text, for example Filled when attachments
                        // exist.
                        cnt.Status = CntStat.Signed;
                    }
                    else
                    {
                        cnt.Status = CheckStatus(cntName);
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Удаление подписи.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи.</param>
        /// <param name="certPath">Имя файла с сертификатом.</param>
        /// <param name="certPass">Пароль файла с сертификатом.</param>
        /// <returns></returns>
        public int RemoveSignature2(string cntName, string sigId, string certPath, string certPass)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (GetSigCount(cntName) == 0) { FormatErrorMessage(-1, "Подписи не найдены. Удалять нечего."); return -1; }
            // No check is made on certPath; an empty or missing path makes the certificate
            // constructor throw inside the try, giving -1.
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    // The certificate file is loaded only for its thumbprint, so a public
                    // certificate without a key is enough.
                    X509Certificate2 cert = new X509Certificate2(certPath, certPass, X509KeyStorageFlags.DefaultKeySet);

                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // Whitespace is preserved for the same reason as in RemoveSignature1, so the
                    // remaining signatures keep their exact signed content.
                    doc.LoadXml(cnt.InnerData);
                    /***********************************/
                    XadesService xs = new XadesService();

                    foreach (SignatureDocument sd in xs.Load(doc))
                    {
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            // Removal is allowed only with the certificate that made the
                            // signature; a different one gives an error and no change.
                            if (sd.XadesSignature.GetSigningCertificate().Thumbprint == cert.Thumbprint)
                            {
                                // The top-level versus nested removal rule is the same as in
                                // RemoveSignature1.
                                if (sd.XadesSignature.Signature.SignedInfo.References[0] is Reference firstRef && firstRef.Uri == "#electronic-document")
                                {
                                    sd.XadesSignature.GetSignatureElement().ParentNode.RemoveChild(sd.XadesSignature.GetSignatureElement());
                                }
                                else
                                {
                                    XmlNode node = sd.XadesSignature.GetSignatureElement().ParentNode.ParentNode;
                                    node.RemoveChild(sd.XadesSignature.GetSignatureElement().ParentNode);

                                    if (node.ChildNodes.Count == 0)
                                    {
                                        node.ParentNode.RemoveChild(node);
                                    }
                                }
                                // The stored text is replaced only when a matching signature was
                                // removed; an unknown sigId leaves it as it was and returns 0.
                                cnt.InnerData = sd.Document.OuterXml;
                                break;
                            }
                            else
                            {
                                FormatErrorMessage(-1, "Выбран неверный сертификат."); return -1;
                            }
                        }
                    }
                    /***********************************/

                    if (GetSigCount(cntName) > 0)
                    {
                        // While signatures remain the status stays Signed; otherwise CheckStatus
                        // recomputes it from the text just stored.
                        cnt.Status = CntStat.Signed;
                    }
                    else
                    {
                        cnt.Status = CheckStatus(cntName);
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Количество подписей, присутствующих в электронном документе.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns></returns>
        public int GetSigCount(string cntName)
        {
            int retVal = 0;
            // Returns -1 for an empty name or any failure. -1 passes both the > 0 guard in the
            // edit methods and the == 0 guard in the signing and removal methods, so those calls
            // carry on and fail at a later step.
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                ZenrivikContainer cnt = cs.GetCnt(cntName);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(cnt.InnerData);

                XadesService xs = new XadesService();
                // The count is the number of signatures FirmaXadesNet's Load finds. No status
                // check precedes it: compressed text fails to parse and returns -1, and an
                // encrypted document shows none. Each call also rewrites err.
                retVal = xs.Load(doc).Length;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return retVal;
        }

        /// <summary>
        /// Список подписей в документе.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;signature id='sig_id' sign_type='0' child_id='child_id' digest='digest' createtime='createtime' timestamp='timestamp' hash_algo='hash' hash_algo_oid='hash_oid' sig_algo='sig_algo' sig_algo_oid='sig_algo_oid' cert='cert' /&gt;&lt;/root&gt;</code></returns>
        public string GetSigList(string cntName)
        {
            string retStr = "";
            string lst = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            try
            {
                ZenrivikContainer cnt = cs.GetCnt(cntName);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(cnt.InnerData);

                XadesService xs = new XadesService();

                SignatureDocument[] sds = xs.Load(doc);
                // With no signatures the result is an empty string, not an empty root element.
                if (sds.Length > 0)
                {
                    lst = "<root>";

                    // Each loaded signature yields one signature element; sign_type is 1 when its
                    // XadesObject Id contains "CounterSignature", otherwise 0.
                    foreach (SignatureDocument sd in sds)
                    {
                        string hash_algo = "";

                        // Only the digest method of the first reference is reported, and it stands
                        // for the whole signature's hash algorithm.
                        foreach (Reference reference in sd.XadesSignature.SignedInfo.References) { hash_algo = reference.DigestMethod; break; }

                        // child_id rewrites the content reference: "#SignatureValue-1234" becomes
                        // "Signature-1234", while "#electronic-document" stays unchanged.
                        // hash_algo_oid maps the text after '#' in the digest URI, such as
                        // "sha256", through CryptoConfig, and sig_algo_oid is the OID CryptoConfig
                        // gives for "RSA". timestamp is the first time-stamp's inner text or
                        // empty, and cert is the signing certificate's raw bytes in Base64.
                        lst += "<signature id='" + sd.XadesSignature.Signature.Id + "' sign_type='" + (sd.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") + "' child_id='" + sd.XadesSignature.GetContentReference().Uri.Replace("#SignatureValue", "Signature") + "' digest='" + Convert.ToBase64String(sd.XadesSignature.SignatureValue) + "' createtime='" + String.Format("{0}", sd.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime) + "' timestamp='" + (sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0 ? sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0].EncapsulatedTimeStamp.GetXml().InnerText : "") + "' hash_algo='" + hash_algo + "' hash_algo_oid='" + CryptoConfig.MapNameToOID(hash_algo.Substring(hash_algo.IndexOf('#') + 1)) + "' sig_algo='" + sd.XadesSignature.SignedInfo.SignatureMethod + "' sig_algo_oid='" + CryptoConfig.MapNameToOID("RSA") + "' cert='" + Convert.ToBase64String(sd.XadesSignature.GetSigningCertificate().GetRawCertData()) + "' />";
                    }
                    lst += "</root>";
                }

                retStr = lst;
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Проверка подписей данного документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;signature id=\"Signature-19587c40-5270-492b-a9ac-95bec2d1d9a5\" sign_type=\"0\" validation=\"Valid\" /&gt;&lt;/root&gt;</code></returns>
        public string ValidateSignatures(string cntName)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // Whitespace is preserved because signatures are checked against exact
                    // content, and dropping whitespace nodes would change what is digested.
                    doc.LoadXml(cnt.InnerData);

                    XadesService xs = new XadesService();

                    retStr = "<root>";
                    foreach (SignatureDocument sd in xs.Load(doc))
                    {
                        // Each signature is validated on its own and recorded as Valid or Invalid
                        // with its Id and sign_type; the loop does not stop at the first invalid
                        // one.
                        if (xs.Validate(sd).IsValid)
                        {
                            retStr += "<signature id='" + sd.XadesSignature.Signature.Id + "' sign_type='" + (sd.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") + "' validation='Valid'/>";
                        }
                        else
                        {
                            retStr += "<signature id='" + sd.XadesSignature.Signature.Id + "' sign_type='" + (sd.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") + "' validation='Invalid'/>";
                        }
                    }

                    retStr += @"</root>";
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            // A document without signatures gives "<root></root>", which is turned into an empty
            // string; errors also return empty, so only err tells the two apart. The success path
            // does not reset err.
            if (retStr == "<root></root>") { retStr = ""; }
            return retStr;
        }

        /// <summary>
        /// Возвращает результат проверки конкретной подписи.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи.</param>
        /// <returns></returns>
        public int ValidateSignature(string cntName, string sigId)
        {
            int retVal = 0;
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(cnt.InnerData);

                    XadesService xs = new XadesService();

                    foreach (SignatureDocument sd in xs.Load(doc))
                    {
                        //Если подпись по id равна подписи в Id - проверить
                        if (sd.XadesSignature.Signature.Id == sigId)
                        {
                            if (xs.Validate(sd).IsValid)
                            {
                                retVal = 1;
                            }
                            else
                            {
                                retVal = 0;
                            }
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return retVal;
        }

        /// <summary>
        /// Шифрование данных документа с использованием сертификата из хранилища.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="storeLocation">Хранилище: <code>CurrentUser</code> или <code>LocalMachine</code>.</param>
        /// <param name="storeName">Имя хранилища.</param>
        /// <param name="flags">Параметр, который задает, каким образом следует открывать хранилище.</param>
        /// <param name="multy">Параметр, который указывает количество сертификатов, которые могут быть выбраны: 0 или 1.</param>
        /// <returns></returns>
        public int EncryptDocument1(string cntName, string storeLocation, string storeName, int flags, int multy)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    StoreLocation sl = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                    X509Store store = new X509Store(storeName, sl);
                    OpenFlags of = (OpenFlags)flags;
                    // multy is cast straight to X509SelectionFlag: 0 allows one certificate and 1
                    // several, and each chosen certificate becomes a recipient able to decrypt.
                    X509SelectionFlag multySelection = (X509SelectionFlag)multy;
                    store.Open(of);

                    // Only certificates valid now that match FindByKeyUsage with DataEncipherment
                    // are offered. Signed documents may also be encrypted, since the status test
                    // above excludes only Crypted and Compressed.
                    X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(new X509Certificate2Collection(store.Certificates
                            .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                            .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DataEncipherment, true)
                    .OrderByDescending(c => string.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName).ToArray()),
                    "Выбор сертификата", "Выберите сертификат получателя для шифрования", multySelection);

                    store.Close();

                    if (col.Count == 0)
                    {
                        FormatErrorMessage(-1, "Сертификат получателя не выбран."); return -1;
                    }

                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    XmlElement element = doc1.DocumentElement;

                    // The whole root element is encrypted. A root without children is left as it
                    // is, and the call still reports success with the status unchanged.
                    if (element.ChildNodes.Count > 0)
                    {
                        // keyName ties the content to its keys: the EncryptedData names it in its
                        // KeyInfo, and each EncryptedKey carries the same value as CarriedKeyName.
                        string keyName = Guid.NewGuid().ToString();

                        // A fresh 256-bit symmetric key is generated for each call; with its
                        // default 128-bit block, RijndaelManaged matches the AES-256 algorithm
                        // declared on the EncryptedData.
                        RijndaelManaged key = new RijndaelManaged();
                        key.KeySize = 256;

                        EncryptedXml eXml1 = new EncryptedXml();
                        EncryptedData data1 = new EncryptedData()
                        {
                            Type = EncryptedXml.XmlEncElementUrl,
                            EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                            KeyInfo = new KeyInfo()
                        };

                        // EncryptData with content false encrypts the whole element, tags
                        // included, and ReplaceElement later swaps the element itself for
                        // EncryptedData, which becomes the new document root.
                        data1.CipherData.CipherValue = eXml1.EncryptData(element, key, false);
                        data1.KeyInfo.AddClause(new KeyInfoName(keyName));

                        foreach (X509Certificate2 co in col)
                        {
                            // Each recipient's public key is cast to RSACryptoServiceProvider, so
                            // a certificate whose key is of any other type makes the cast throw
                            // and the call fails with -1 before anything is stored.
                            RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)co.PublicKey.Key;

                            // The symmetric key is wrapped for each recipient with RSA PKCS#1
                            // v1.5, useOAEP false matching the rsa-1_5 URI. Recipient holds the
                            // certificate's serial number, which DecryptDocument uses to find the
                            // matching certificate in the current user's personal store.
                            EncryptedKey encryptedKey = new EncryptedKey()
                            {
                                CipherData = new CipherData(EncryptedXml.EncryptKey(key.Key, publicKey, false)),
                                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
                                Recipient = co.SerialNumber,
                                CarriedKeyName = keyName
                            };

                            encryptedKey.KeyInfo.AddClause(new KeyInfoName(encryptedKey.Recipient));
                            data1.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                        }

                        // From here the document root is EncryptedData, which CheckStatus reports
                        // as Crypted; signatures, attachments and all other content are inside the
                        // ciphertext and no longer visible to the other methods.
                        EncryptedXml.ReplaceElement(element, data1, false);

                        cnt.Status = CntStat.Crypted;
                        cnt.InnerData = doc1.OuterXml;
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Шифрование данных документа с использованием сертификата из файла.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="certPath">Путь к файлу с сертификатом.</param>
        /// <returns></returns>
        public int EncryptDocument2(string cntName, string certPath)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (certPath == "") { FormatErrorMessage(-1, "Не указан путь к файлу сертификата."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    X509Certificate2Collection col = new X509Certificate2Collection();
                    // The certificate file supplies only the public key, giving exactly one
                    // recipient and no dialog. A file that cannot be read throws and gives -1.
                    col.Add(new X509Certificate2(certPath));

                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    XmlElement element = doc1.DocumentElement;

                    // The encryption steps from here on are the same as in EncryptDocument1; only
                    // the source of the recipients differs.
                    if (element.ChildNodes.Count > 0)
                    {
                        string keyName = Guid.NewGuid().ToString();

                        RijndaelManaged key = new RijndaelManaged();
                        key.KeySize = 256;

                        EncryptedXml eXml1 = new EncryptedXml();
                        EncryptedData data1 = new EncryptedData()
                        {
                            Type = EncryptedXml.XmlEncElementUrl,
                            EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                            KeyInfo = new KeyInfo()
                        };

                        data1.CipherData.CipherValue = eXml1.EncryptData(element, key, false);
                        data1.KeyInfo.AddClause(new KeyInfoName(keyName));

                        foreach (X509Certificate2 co in col)
                        {
                            RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)co.PublicKey.Key;

                            EncryptedKey encryptedKey = new EncryptedKey()
                            {
                                CipherData = new CipherData(EncryptedXml.EncryptKey(key.Key, publicKey, false)),
                                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
                                Recipient = co.SerialNumber,
                                CarriedKeyName = keyName
                            };

                            encryptedKey.KeyInfo.AddClause(new KeyInfoName(encryptedKey.Recipient));
                            data1.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                        }

                        EncryptedXml.ReplaceElement(element, data1, false);

                        cnt.Status = CntStat.Crypted;
                        cnt.InnerData = doc1.OuterXml;
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Шифрование данных документа с использованием сертификата.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="certData">XML данные сертификата.</param>
        /// <returns></returns>
        public int EncryptDocument3(string cntName, string certData)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            if (certData == "") { FormatErrorMessage(-1, "Не указан путь к файлу сертификата."); return -1; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    X509Certificate2Collection col = new X509Certificate2Collection();

                    XmlDocument doc = new XmlDocument();
                    // certData is XML whose first root element lists one child per certificate,
                    // each with the certificate bytes in Base64 in a data attribute, for example
                    // <root><cert data='…'/></root>. Import adds the certificates found in each
                    // blob, and each becomes a recipient below.
                    doc.LoadXml(certData);

                    foreach (XmlNode record in doc.GetElementsByTagName("root")[0].ChildNodes)
                    {
                        byte[] certBytes = Convert.FromBase64String(record.Attributes.GetNamedItem("data").Value);

                        col.Import(certBytes);
                    }

                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    XmlElement element = doc1.DocumentElement;

                    if (element.ChildNodes.Count > 0)
                    {
                        string keyName = Guid.NewGuid().ToString();

                        RijndaelManaged key = new RijndaelManaged();
                        key.KeySize = 256;

                        EncryptedXml eXml1 = new EncryptedXml();
                        EncryptedData data1 = new EncryptedData()
                        {
                            Type = EncryptedXml.XmlEncElementUrl,
                            EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                            KeyInfo = new KeyInfo()
                        };

                        data1.CipherData.CipherValue = eXml1.EncryptData(element, key, false);
                        data1.KeyInfo.AddClause(new KeyInfoName(keyName));

                        // One EncryptedKey is added for every certificate imported above, all
                        // wrapping the same symmetric key, so any one recipient can decrypt.
                        foreach (X509Certificate2 co in col)
                        {
                            RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)co.PublicKey.Key;

                            EncryptedKey encryptedKey = new EncryptedKey()
                            {
                                CipherData = new CipherData(EncryptedXml.EncryptKey(key.Key, publicKey, false)),
                                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
                                Recipient = co.SerialNumber,
                                CarriedKeyName = keyName
                            };

                            encryptedKey.KeyInfo.AddClause(new KeyInfoName(encryptedKey.Recipient));
                            data1.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
                        }

                        EncryptedXml.ReplaceElement(element, data1, false);

                        cnt.Status = CntStat.Crypted;
                        cnt.InnerData = doc1.OuterXml;
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Расшифровывание данных в документе.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns></returns>
        public int DecryptDocument(string cntName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                // Only Crypted documents are accepted; an unknown name throws inside CheckStatus
                // and returns -1.
                if (CheckStatus(cntName) == CntStat.Crypted)
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    // The first KeyInfo element in document order is scanned for EncryptedKey
                    // children, one per recipient added when the document was encrypted.
                    foreach (XmlNode node in doc1.GetElementsByTagName("KeyInfo")[0].ChildNodes)
                    {
                        if (node.Name == "EncryptedKey")
                        {
                            string serialNumber = node.Attributes.GetNamedItem("Recipient").Value;

                            X509Store storeMy = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                            storeMy.Open(OpenFlags.ReadOnly);
                            // The Recipient attribute carries the serial number written by the
                            // encrypt methods. It is searched in the current user's personal store
                            // with validOnly false, so an expired certificate can still decrypt.
                            var items = storeMy.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
                            storeMy.Close();

                            if (items.Count == 0)
                            {
                                // A recipient without a matching local certificate is skipped and
                                // the next EncryptedKey is tried.
                                continue;
                            }

                            if (items.Count > 0)
                            {
                                X509Certificate2 certDec = new X509Certificate2(items[0]);
                                if (certDec != null)
                                {
                                    RSA privateKey;
                                    try
                                    {
                                        // The private key is first taken through the PrivateKey
                                        // property as RSACryptoServiceProvider. If that is null,
                                        // or the property or cast throws, for example when the key
                                        // lives in a CNG provider, GetRSAPrivateKey is used
                                        // instead.
                                        privateKey = (RSACryptoServiceProvider)certDec.PrivateKey;
                                        if (privateKey == null)
                                        {
                                            privateKey = (RSACng)certDec.GetRSAPrivateKey();
                                        }
                                    }
                                    catch
                                    {
                                        privateKey = (RSACng)certDec.GetRSAPrivateKey();
                                    }

                                    string originalValue = certDec.SerialNumber;

                                    EncryptedXml xml = new EncryptedXml(doc1);
                                    // The serial number is registered as a key name mapped to the
                                    // private key and set as Recipient. Each EncryptedKey names
                                    // its recipient's serial in its KeyInfo, so EncryptedXml
                                    // resolves it through this mapping, unwraps the symmetric key
                                    // and replaces EncryptedData with the original element.
                                    xml.AddKeyNameMapping(originalValue, privateKey);
                                    xml.Recipient = originalValue;
                                    xml.DecryptDocument();
                                    // The first recipient with a usable local certificate ends the
                                    // search; if its decryption throws, later recipients are not
                                    // tried and the call fails with -1.
                                    break;
                                }
                            }
                        }
                    }

                    // EncryptedData still present means no local certificate matched, and the
                    // stored text is left encrypted.
                    if (doc1.GetElementsByTagName("EncryptedData").Count > 0)
                    {
                        FormatErrorMessage(-1, "Сертификат для расшифрования документа не найден."); return -1;
                    }

                    string strDoc = "";
                    if (doc1.OuterXml.Contains("<?xml") || doc1.OuterXml.Contains("<!--?xml"))
                    {
                        strDoc = doc1.OuterXml;
                    }
                    else
                    {
                        // When the serialized document has no declaration, a UTF-8 declaration is
                        // prefixed before the text goes through the transform.
                        strDoc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + doc1.OuterXml;
                    }

                    XmlDocument xsltDoc = new XmlDocument();
                    // The decrypted document passes through the edoc_transform stylesheet from the
                    // resources before being stored; the stored result is whatever that stylesheet
                    // produces.
                    xsltDoc.LoadXml(GARRODEX.Properties.Resources.edoc_transform);
                    XslCompiledTransform transform = new XslCompiledTransform();

                    using (XmlReader reader = XmlReader.Create(new StringReader(xsltDoc.InnerXml)))
                    {
                        transform.Load(reader);
                    }

                    StringWriter results = new StringWriter();

                    using (XmlReader reader = XmlReader.Create(new StringReader(strDoc)))
                    {
                        // The transform writes into a StringWriter, whose encoding is UTF-16, so
                        // the output's XML declaration names that encoding.
                        transform.Transform(reader, null, results);
                    }

                    strDoc = results.ToString();
                    // The UTF-16 label is rewritten to UTF-8 to match how the signing methods
                    // convert the text to bytes. The replacement also applies to any other
                    // occurrence of "UTF-16" or "utf-16" in the text.
                    cnt.InnerData = strDoc.Replace("UTF-16", "UTF-8").Replace("utf-16", "UTF-8");
                    
                    // The status is computed from the text just stored, for example Signed when
                    // the decrypted content holds a signature.
                    cnt.Status = CheckStatus(cntName);
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Сжимает содержимое электронного документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns></returns>
        public int CompressDocument(string cntName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                // Any status except Compressed is accepted, including Crypted and Signed;
                // compressing a document twice is refused.
                if (CheckStatus(cntName) != CntStat.Compressed)
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    // The stored text is encoded as UTF-8 bytes before compression, which is the
                    // encoding DecompressDocument reads back.
                    byte[] buffer = Encoding.UTF8.GetBytes(cnt.InnerData);

                    using (MemoryStream origin = new MemoryStream())
                    {
                        using (GZipStream compress = new GZipStream(origin, CompressionMode.Compress))
                        {
                            compress.Write(buffer, 0, buffer.Length);
                        }

                        // origin is read only after the GZipStream has been disposed, because
                        // disposing writes the final compressed block and the gzip trailer. The
                        // result is stored as Base64 without line breaks.
                        cnt.InnerData = Convert.ToBase64String(origin.ToArray());
                    }
                    cnt.Status = CntStat.Compressed;
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Распаковывает содержимое электронного документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns></returns>
        public int DecompressDocument(string cntName)
        {
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return -1; }
            try
            {
                if (CheckStatus(cntName) == CntStat.Compressed)
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    using (MemoryStream origin = new MemoryStream(Convert.FromBase64String(cnt.InnerData)))
                    {
                        using (GZipStream decompress = new GZipStream(origin, CompressionMode.Decompress))
                        {
                            // StreamReader detects a byte order mark and otherwise reads UTF-8,
                            // matching the encoding CompressDocument used.
                            using (StreamReader sw = new StreamReader(decompress))
                            {
                                cnt.InnerData = sw.ReadToEnd();
                            }
                        }
                    }
                    // The status is recomputed from the restored text, for example back to Signed
                    // or Crypted as it was before compression.
                    cnt.Status = CheckStatus(cntName);
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return -1;
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Возвращает статус электронного документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <returns>Статус электронного документа: <code>Clean, Filled, Signed, Crypted, Compressed, NotDefined</code>.</returns>
        public string GetDocumentStatus(string cntName)
        {
            string retStr = "";
            // Errors also return the text "NotDefined", so that value alone does not tell an
            // undefined document from a failed lookup; err does.
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return $"{CntStat.NotDefined}"; }
            try
            {
                // CheckStatus computes from content, not from the stored Status, so the answer can
                // differ from what GetDocuments lists for the same entry.
                retStr = CheckStatus(cntName).ToString();
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return $"{CntStat.NotDefined}";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Очищает всё хранилище.
        /// </summary>
        /// <returns>0 в случае успеха и -1 в случае ошибки.</returns>
        public int ClearAll()
        {
            try
            {
                cs.Clear();
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return -1;
            }
            FormatErrorMessage(0, "");
            return 0;
        }

        /// <summary>
        /// Получить информацию об последней ошибке.
        /// </summary>
        /// <returns>Текст последней ошибки.</returns>
        public string GetLastError()
        {
            // Only the message is returned; the numeric code stays available through err.Code.
            return err.Error;
        }
        #endregion /* Доменные методы */

        #region // Вспомогательные методы

        /// <summary>
        /// Получает информацию о сертификате подписи, выбранном из хранилища.
        /// </summary>
        /// <param name="storeLocation">Хранилище: <code>CurrentUser</code> или <code>LocalMachine</code>.</param>
        /// <param name="storeName">Имя хранилища.</param>
        /// <param name="flags">Параметр, который задает, каким образом следует открывать хранилище.</param>
        /// <returns>Информация о сертификате подписи.</returns>
        public string GetCertificate1(string storeLocation, string storeName, int flags)
        {
            string certFill = "";

            try
            {
                // загружаем сертификат подписи
                StoreLocation sl = (storeLocation == "CurrentUser") ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                X509Store store = new X509Store(storeName, sl);
                OpenFlags of = (OpenFlags)flags;
                X509SelectionFlag multy = X509SelectionFlag.SingleSelection;
                store.Open(of);

                X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                    new X509Certificate2Collection(store.Certificates
                            .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                            .Find(X509FindType.FindByKeyUsage,
                                X509KeyUsageFlags.DataEncipherment |
                                X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true)
                            .OrderByDescending(c => string.IsNullOrEmpty(c.FriendlyName) ? c.GetNameInfo(X509NameType.SimpleName, false) : c.FriendlyName)
                            .ToArray()),
                    "Выбор сертификата", "Выберите сертификат", multy
                    );

                store.Close();

                if (col.Count == 0)
                {
                    FormatErrorMessage(-1, "Сертификат не выбран."); return "";
                }
                // The selected certificate is returned as Base64 of its raw DER bytes, the form
                // CertificateInfo2 and EncryptDocument3's data attribute accept.
                certFill = Convert.ToBase64String(col[0].GetRawCertData());
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return certFill;
        }

        /// <summary>
        /// Получает информацию о сертификате подписи из файла.
        /// </summary>
        /// <param name="certPath64">Путь к файлу сертификата.</param>
        /// <returns>Информация о сертификате подписи.</returns>
        public string GetCertificate2(string certPath64)
        {
            string certFill = "";
            if (certPath64 == "") { FormatErrorMessage(-1, "Не указан путь к файлу сертификата."); return ""; }
            try
            {
                // The argument is opened as a certificate file path, and the certificate's raw
                // bytes are returned as Base64.
                X509Certificate2 cert1 = new X509Certificate2(certPath64);
                certFill = Convert.ToBase64String(cert1.GetRawCertData());
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return certFill;
        }

        /// <summary>
        /// Получает информацию о штампе времени по содержимому электронного документа.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи.</param>
        /// <returns>Информация о штампе времени.</returns>
        public string GetStampInfo(string cntName, string sigId)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XadesService xs = new XadesService();
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        // The document is loaded from its UTF-8 bytes as a stream. Only a
                        // signature that matches sigId and has at least one signature time-stamp
                        // is reported; otherwise the result is empty with success.
                        SignatureDocument[] sds = xs.Load(stream);

                        if (sds.Length > 0)
                        {
                            foreach (SignatureDocument sd in sds)
                            {
                                //Если подпись по id равна подписи в Id и есть штамп времени - отрисовывать
                                if (sd.XadesSignature.Signature.Id == sigId && sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0)
                                {
                                    // The first encapsulated time-stamp's PKI data is parsed as a
                                    // TimeStampToken, and its serial number and message hash are
                                    // shown as uppercase hex without separators, for example bytes
                                    // 0x0A 0xFF give "0AFF".
                                    TimeStampToken tst = new TimeStampToken(sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection[0].EncapsulatedTimeStamp.PkiData);
                                    retStr = @"<root>";
                                    retStr += "<timestamp serial_number='" + BytesToHexString(tst.SerialNumber) + "' ";
                                    // Times are converted to local time and written in the pattern
                                    // dd.MM.yyyy HH:mm:ss followed by the literal text GMT; the
                                    // quoted colons keep the culture's time separator out of the
                                    // result.
                                    retStr += "created='" + $"{tst.Time.ToLocalTime():dd.MM.yyyy HH':'mm':'ss 'GMT'}" + "' ";
                                    retStr += "data_hash='" + BytesToHexString(tst.HashedMessage) + "'>";
                                    // The time-stamp authority's issuer, issuer serial, subject
                                    // and validity dates follow in a TSA element nested in the
                                    // timestamp element.
                                    retStr += "<TSA issuer_name='" + tst.TsaInformation.TsaCertIssuerName.Name + "' ";
                                    retStr += "issuer_serial='" + BytesToHexString(tst.TsaInformation.TsaCertSerialNumber) + "' ";
                                    retStr += "tsa_name='" + tst.TsaInformation.TsaCert.Subject + "' ";
                                    retStr += "tsa_from_date='" + $"{tst.TsaInformation.TsaCert.NotBefore.ToLocalTime():dd.MM.yyyy HH':'mm':'ss 'GMT'}" + "' ";
                                    retStr += "tsa_to_date='" + $"{tst.TsaInformation.TsaCert.NotAfter.ToLocalTime():dd.MM.yyyy HH':'mm':'ss 'GMT'}" + "'/></timestamp></root>";
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Получает дату подписания, если она есть.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Идентификатор подписи.</param>
        /// <returns>Дата подписания, если она есть.</returns>
        public string GetStampDate(string cntName, string sigId)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XadesService xs = new XadesService();
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] sds = xs.Load(stream);

                        if (sds.Length > 0)
                        {
                            foreach (SignatureDocument sd in sds)
                            {
                                //Если подпись по id равна подписи в Id - отрисовывать
                                if (sd.XadesSignature.Signature.Id == sigId)
                                {
                                    // SigningTime is formatted with the current culture's default
                                    // format, so the text varies with the system locale; an
                                    // unknown sigId yields an empty string with success.
                                    retStr = String.Format("{0}", sd.XadesSignature.XadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Проверяет достоверность сертификата подписи.
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Имя подписи.</param>
        /// <returns>Строка <code>Valid</code> или <code>Invalid</code>.</returns>
        public string CertVerify(string cntName, string sigId)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);
                    X509Certificate2 cert = new X509Certificate2();

                    XadesService xs = new XadesService();
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        SignatureDocument[] sds = xs.Load(stream);

                        if (sds.Length > 0)
                        {
                            foreach (SignatureDocument sd in sds)
                            {
                                //Если подпись по id равна подписи в Id - проверить
                                if (sd.XadesSignature.Signature.Id == sigId)
                                {
                                    // The signing certificate is copied from its raw bytes. Only
                                    // the first signature with the given Id is used, because the
                                    // loop stops there.
                                    cert = new X509Certificate2(sd.XadesSignature.GetSigningCertificate().RawData);
                                    break;
                                }
                            }
                        }
                    }

                    // Validity is decided in three steps: Verify with the default policy, then the
                    // built chain's overall status, then each chain element other than the
                    // certificate itself. Any failing step sets Invalid, and a later step cannot
                    // turn it back to Valid.
                    if (!cert.Verify())
                    {
                        retStr = "Invalid";
                    }

                    X509Chain ch = new X509Chain();
                    ch.Build(cert);
                    ch.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    if (ch.ChainStatus.Length > 0)
                    {
                        retStr = "Invalid";
                    }

                    foreach (X509ChainElement t in ch.ChainElements)
                    {
                        // The end certificate is skipped by serial number; its own status is
                        // covered by the Verify call and the overall chain status.
                        if (t.Certificate.SerialNumber == cert.SerialNumber) continue;
                        if (t.ChainElementStatus.Length > 0)
                        {
                            retStr = "Invalid";
                        }
                    }

                    // Reaching here without any failure gives "Valid"; errors give an empty string
                    // with err set.
                    if (retStr != "Invalid")
                    {
                        retStr = "Valid";
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Получить данные подписи электронного документа. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Имя подписи.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;signature&gt;&lt;id&gt;Signature-19587c40-5270-492b-a9ac-95bec2d1d9a5&lt;/id&gt;&lt;sign_type&gt;0&lt;/sign_type&gt;&lt;sign_value&gt;sign_value&lt;/sign_value&gt;&lt;hasstamp&gt;true/false&lt;/hasstamp&gt;&lt;hash_algo&gt;hash_algo&lt;/hash_algo&gt;&lt;hash_algo_oid&gt;hash_algo_oid&lt;/hash_algo_oid&gt;&lt;sig_algo&gt;sig_algo&lt;/sig_algo&gt;&lt;sig_algo_oid&gt;sig_algo_oid&lt;/sig_algo_oid&gt;&lt;certificate&gt;&lt;version&gt;version&lt;/version&gt;&lt;serial&gt;serial&lt;/serial&gt;&lt;subject&gt;subject&lt;/subject&gt;&lt;validity_from&gt;from&lt;/validity_from&gt;&lt;validity_till&gt;till&lt;/validity_till&gt;&lt;issuer&gt;issuer&lt;/issuer&gt;&lt;key_usage&gt;key_usage&lt;/key_usage&gt;&lt;/certificate&gt;&lt;/signature&gt;&lt;/root&gt;</code></returns>
        public string SignatureInfo(string cntName, string sigId)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XmlDocument doc1 = new XmlDocument();
                    doc1.LoadXml(cnt.InnerData);

                    XadesService xs = new XadesService();
                    SignatureDocument[] sds = xs.Load(doc1);

                    if (sds.Length > 0)
                    {
                        // With no signatures at all the result stays empty; when signatures exist
                        // but none has sigId, the result is just "<root></root>".
                        retStr = "<root>";

                        string nodeCount = "<counter_signatures>";

                        foreach (SignatureDocument sd in sds)
                        {
                            if (sd.XadesSignature.Signature.Id == sigId)
                            {
                                string hash_algo = "";

                                // As in GetSigList, the first reference's digest method stands for
                                // the signature's hash algorithm.
                                foreach (Reference reference in sd.XadesSignature.SignedInfo.References) { hash_algo = reference.DigestMethod; break; }

                                var xcert = new X509Certificate2(sd.XadesSignature.GetSigningCertificate().RawData);

                                // keyUsage stays "all" when the certificate has no key usage
                                // extension recognised by its English or Russian friendly name.
                                string keyUsage = "all";
                                X509Extension[] exts = new X509Extension[xcert.Extensions.Count];
                                xcert.Extensions.CopyTo(exts, 0);
                                X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)exts.Where(p => p.Oid?.FriendlyName?.ToLower() == "key usage" || p.Oid?.FriendlyName?.ToLower() == "использование ключа").FirstOrDefault();
                                if (keyUsageExt != null)
                                {
                                    keyUsage = keyUsageExt.KeyUsages.ToString();
                                }

                                // sign_value is the signature value in uppercase hex with a space
                                // after every byte, via Base64ToHex, for example bytes 0x01 0xAB
                                // give "01 AB ". hasstamp is true when there is at least one
                                // signature time-stamp, and the certificate dates come from
                                // GetEffectiveDateString and GetExpirationDateString, which follow
                                // the current culture.
                                retStr += "<signature>" +
                                "<id>" + sd.XadesSignature.Signature.Id + "</id>" + 
                                "<sign_type>" + (sd.XadesSignature.XadesObject.Id.Contains("CounterSignature") ? "1" : "0") + "</sign_type>" +
                                "<sign_value>" + Base64ToHex(Convert.ToBase64String(sd.XadesSignature.SignatureValue)) + "</sign_value>" +
                                "<hasstamp>" + ((sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Count == 0) ? "false" : "true") + "</hasstamp>" +
                                "<hash_algo>" + hash_algo + "</hash_algo>" +
                                "<hash_algo_oid>" + CryptoConfig.MapNameToOID(hash_algo.Substring(hash_algo.IndexOf('#') + 1)) + "</hash_algo_oid>" +
                                "<sig_algo>" + sd.XadesSignature.SignedInfo.SignatureMethod + "</sig_algo>" +
                                "<sig_algo_oid>" + CryptoConfig.MapNameToOID("RSA") + "</sig_algo_oid>" +
                                "<certificate><version>" + xcert.Version + "</version><serial>" + xcert.SerialNumber + "</serial><subject>" + xcert.Subject + "</subject><validity_from>" + xcert.GetEffectiveDateString() + "</validity_from><validity_till>" + xcert.GetExpirationDateString() + "</validity_till><issuer>" + xcert.Issuer + "</issuer><key_usage>" + keyUsage + "</key_usage></certificate>" +
                                "</signature>";

                                if (sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection.Count > 0)
                                {
                                    foreach (Microsoft.Xades.XadesSignedXml childXml in sd.XadesSignature.XadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.CounterSignatureCollection)
                                    {
                                        xcert = new X509Certificate2(childXml.GetSigningCertificate().RawData);

                                        nodeCount += "<counter_signature id='" + childXml.Signature.Id + "' serial='" + xcert.SerialNumber + "' thumbprint='" + xcert.Thumbprint + "' subject='" + xcert.Subject + "'/>";
                                    }
                                }
                            }
                        }
                        nodeCount += "</counter_signatures>";
                        retStr += @"</root>";
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Получит данные сертификата электронного документа. 
        /// </summary>
        /// <param name="cntName">Имя документа.</param>
        /// <param name="sigId">Имя подписи.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;version&gt;&lt;/version&gt;&lt;serial&gt;&lt;/serial&gt;&lt;thumbprint&gt;&lt;/thumbprint&gt;&lt;subject&gt;&lt;/subject&gt;&lt;validity_from&gt;&lt;/validity_from&gt;&lt;validity_till&gt;&lt;/validity_till&gt;&lt;issuer&gt;&lt;/issuer&gt;&lt;key_usage&gt;&lt;/key_usage&gt;&lt;clientId&gt;&lt;/clientId&gt;&lt;clientMvdId&gt;&lt;/clientMvdId&gt;&lt;clientBirthDate&gt;&lt;/clientBirthDate&gt;&lt;clientOrgRegNum&gt;&lt;/clientOrgRegNum&gt;&lt;clientOrgFiscalCode&gt;&lt;/clientOrgFiscalCode&gt;&lt;/root&gt;</code></returns>
        public string CertificateInfo1(string cntName, string sigId)
        {
            string retStr = "";
            if (cntName == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            if (sigId == "") { FormatErrorMessage(-1, "Не указан идентификатор подписи."); return ""; }
            try
            {
                CntStat st = CheckStatus(cntName);

                if ((st != CntStat.Crypted) && (st != CntStat.Compressed))
                {
                    ZenrivikContainer cnt = cs.GetCnt(cntName);

                    XadesService xs = new XadesService();
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(cnt.InnerData)))
                    {
                        // The document is loaded from its UTF-8 bytes; only the first signature
                        // whose Id equals sigId is described, since the loop stops after it.
                        SignatureDocument[] sds = xs.Load(stream);

                        if (sds.Length > 0)
                        {
                            foreach (SignatureDocument sd in sds)
                            {
                                //Если подпись по id равна подписи в Id - отрисовывать
                                if (sd.XadesSignature.Signature.Id == sigId)
                                {
                                    X509Certificate2 xcert = new X509Certificate2(sd.XadesSignature.GetSigningCertificate().RawData);

                                    // The common certificate fields come first, Subject and Issuer
                                    // as distinguished-name strings; the remaining elements follow
                                    // after the extensions have been scanned.
                                    retStr += "<root><version>" + xcert.Version + "</version><serial>" + xcert.SerialNumber + "</serial><thumbprint>" + xcert.Thumbprint + "</thumbprint><subject>" + xcert.Subject + "</subject><validity_from>" + xcert.GetEffectiveDateString() + "</validity_from><validity_till>" + xcert.GetExpirationDateString() + "</validity_till><issuer>" + xcert.Issuer + "</issuer>";

                                    string keyUsage = "all";
                                    string clientId = "";
                                    string clientMvdId = "";
                                    string clientBirthDate = "";
                                    string clientOrgRegNum = "";
                                    string clientOrgFiscalCode = "";

                                    X509Extension[] exts = new X509Extension[xcert.Extensions.Count];
                                    xcert.Extensions.CopyTo(exts, 0);
                                    for (int i = 0; i < exts.Count(); i++)
                                    {
                                        if (exts[i].Oid?.FriendlyName?.ToLower() == "key usage" || exts[i].Oid?.FriendlyName?.ToLower() == "использование ключа")
                                        {
                                            // A key usage extension found by its English or
                                            // Russian friendly name replaces the "all" default
                                            // with the flag names, for example "DigitalSignature,
                                            // NonRepudiation".
                                            X509KeyUsageFlags keyUsage1 = ((X509KeyUsageExtension)exts[i]).KeyUsages;

                                            keyUsage = keyUsage1.ToString();
                                        }

                                        // The listed OIDs have their raw extension bytes read as
                                        // text in the system default code page, with control
                                        // characters removed by \p{C}+. An extension with another
                                        // OID is ignored.
                                        switch (exts[i].Oid.Value)
                                        {
                                            case "1.3.6.1.4.1.50561.5.1.1":
                                                // The first two OIDs both fill clientId with the
                                                // text after the first '=' up to any next one, for
                                                // example cleaned text "X=123" gives "123"; text
                                                // without '=' makes the index throw and the whole
                                                // call returns empty.
                                                clientId = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                                                break;
                                            case "1.3.6.1.4.1.58637.2.1.1":
                                                clientId = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                                                break;
                                            case "1.3.6.1.4.1.52072.1.1":
                                                string ctMvdIdDdMm = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                                                // This value is split by length: the last eight
                                                // characters become clientBirthDate and everything
                                                // before them clientMvdId, so a 12-character text
                                                // gives a 4-character clientMvdId. Text shorter than
                                                // eight characters makes Substring throw and the
                                                // whole call returns empty.
                                                clientMvdId = ctMvdIdDdMm.Substring(0, ctMvdIdDdMm.Length - 8);
                                                clientBirthDate = ctMvdIdDdMm.Substring(clientMvdId.Length, 8);
                                                break;
                                            case "1.3.6.1.4.1.52072.1.2":
                                                // The last two OIDs fill clientOrgRegNum and
                                                // clientOrgFiscalCode with the whole cleaned text.
                                                clientOrgRegNum = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                                                break;
                                            case "1.3.6.1.4.1.52072.1.3":
                                                clientOrgFiscalCode = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                                                break;
                                        }
                                    }

                                    retStr += "<key_usage>" + keyUsage + "</key_usage><clientId>" + clientId + "</clientId><clientMvdId>" + clientMvdId + "</clientMvdId><clientBirthDate>" + clientBirthDate + "</clientBirthDate><clientOrgRegNum>" + clientOrgRegNum + "</clientOrgRegNum><clientOrgFiscalCode>" + clientOrgFiscalCode + "</clientOrgFiscalCode>";

                                    retStr += "</root>";
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    FormatErrorMessage(-1, "Текущий статус электронного документа не позволяет выполнить операцию."); return "";
                }
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }

        /// <summary>
        /// Получит данные сертификата электронного документа из свойства. 
        /// </summary>
        /// <param name="certData64">Закодированная в <code>Base64</code> строка с данными сертификата.</param>
        /// <returns>Строка XML следующей структуры:<code>&lt;root&gt;&lt;version&gt;&lt;/version&gt;&lt;serial&gt;&lt;/serial&gt;&lt;thumbprint&gt;&lt;/thumbprint&gt;&lt;subject&gt;&lt;/subject&gt;&lt;validity_from&gt;&lt;/validity_from&gt;&lt;validity_till&gt;&lt;/validity_till&gt;&lt;issuer&gt;&lt;/issuer&gt;&lt;key_usage&gt;&lt;/key_usage&gt;&lt;clientId&gt;&lt;/clientId&gt;&lt;clientMvdId&gt;&lt;/clientMvdId&gt;&lt;clientBirthDate&gt;&lt;/clientBirthDate&gt;&lt;clientOrgRegNum&gt;&lt;/clientOrgRegNum&gt;&lt;clientOrgFiscalCode&gt;&lt;/clientOrgFiscalCode&gt;&lt;/root&gt;</code></returns>
        public string CertificateInfo2(string certData64)
        {
            string retStr = "";
            if (certData64 == "") { FormatErrorMessage(-1, "Не указано имя электронного документа."); return ""; }
            try
            {
                // certData64 is Base64 of certificate bytes, for example the output of
                // GetCertificate1 or GetCertificate2; invalid Base64 or bytes that are not a
                // certificate throw and give an empty result.
                byte[] certBytes = Convert.FromBase64String(certData64);

                X509Certificate2 xcert = new X509Certificate2(certBytes);

                retStr += "<root><version>" + xcert.Version + "</version><serial>" + xcert.SerialNumber + "</serial><thumbprint>" + xcert.Thumbprint + "</thumbprint><subject>" + xcert.Subject + "</subject><validity_from>" + xcert.GetEffectiveDateString() + "</validity_from><validity_till>" + xcert.GetExpirationDateString() + "</validity_till><issuer>" + xcert.Issuer + "</issuer>";

                string keyUsage = "all";
                string clientId = "";
                string clientMvdId = "";
                string clientBirthDate = "";
                string clientOrgRegNum = "";
                string clientOrgFiscalCode = "";

                X509Extension[] exts = new X509Extension[xcert.Extensions.Count];
                xcert.Extensions.CopyTo(exts, 0);
                // The extension scan matches CertificateInfo1 case for case, so both methods
                // produce the same fields for the same certificate.
                for (int i = 0; i < exts.Count(); i++)
                {
                    if (exts[i].Oid?.FriendlyName?.ToLower() == "key usage" || exts[i].Oid?.FriendlyName?.ToLower() == "использование ключа")
                    {
                        X509KeyUsageFlags keyUsage1 = ((X509KeyUsageExtension)exts[i]).KeyUsages;

                        keyUsage = keyUsage1.ToString();
                    }

                    switch (exts[i].Oid.Value)
                    {
                        case "1.3.6.1.4.1.50561.5.1.1":
                            clientId = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                            break;
                        case "1.3.6.1.4.1.58637.2.1.1":
                            clientId = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty).Split(new string[] { "=" }, StringSplitOptions.None)[1];
                            break;
                        case "1.3.6.1.4.1.52072.1.1":
                            string ctMvdIdDdMm = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                            // The same length split as in CertificateInfo1: the final eight
                            // characters are the birth date field and the rest the clientMvdId
                            // field.
                            clientMvdId = ctMvdIdDdMm.Substring(0, ctMvdIdDdMm.Length - 8);
                            clientBirthDate = ctMvdIdDdMm.Substring(clientMvdId.Length, 8);
                            break;
                        case "1.3.6.1.4.1.52072.1.2":
                            clientOrgRegNum = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                            break;
                        case "1.3.6.1.4.1.52072.1.3":
                            clientOrgFiscalCode = Regex.Replace(Encoding.Default.GetString(exts[i].RawData), @"\p{C}+", string.Empty);
                            break;
                    }
                }

                retStr += "<key_usage>" + keyUsage + "</key_usage><clientId>" + clientId + "</clientId><clientMvdId>" + clientMvdId + "</clientMvdId><clientBirthDate>" + clientBirthDate + "</clientBirthDate><clientOrgRegNum>" + clientOrgRegNum + "</clientOrgRegNum><clientOrgFiscalCode>" + clientOrgFiscalCode + "</clientOrgFiscalCode>";

                retStr += "</root>";
            }
            catch (Exception ex)
            {
                FormatErrorMessage(-1, ex.Message);
                return "";
            }
            FormatErrorMessage(0, "");
            return retStr;
        }
        #endregion /* Вспомогательные методы */

        #region // сервисные методы
        /// <summary>
        /// Encodes text as UTF-8 and then Base64 with a line break every 76 characters, the form
        /// GetAttachmentsList returns; Convert.FromBase64String skips those line breaks when
        /// decoding.
        /// </summary>
        public string ConvertToBase64String(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input), Base64FormattingOptions.InsertLineBreaks);
        }

        /// <summary>
        /// Reads Base64 as UTF-8 text; used for uploaded documents and for the time-stamp service
        /// address in the countersigning methods. Invalid Base64 throws to the caller.
        /// </summary>
        public string ConvertFromBase64String(string input)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(input));
        }

        /// <summary>
        /// The single place where methods record their result in err; code 0 with an empty message
        /// means success.
        /// </summary>
        private void FormatErrorMessage(int errCode, string errMessage)
        {
            err.Code = errCode;
            err.Error = errMessage;
        }

        /// <summary>
        /// Derives the status from the stored text instead of the Status field: XML is Signed,
        /// Filled, Crypted or Clean in that order of precedence, and anything else is decoded as
        /// Base64 and counts as Compressed only when it starts with the gzip header. Unlike the
        /// loaders, XML with none of the markers counts as Clean. If GetCnt returns null for an
        /// unknown name, reading InnerData throws, and the callers' catch blocks turn that into an
        /// error.
        /// </summary>
        private CntStat CheckStatus(string cntName)
        {
            CntStat st = CntStat.NotDefined;

            ZenrivikContainer cnt = cs.GetCnt(cntName);

            if (cnt.InnerData.Contains("<?xml") || cnt.InnerData.Contains("<!--?xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.LoadXml(cnt.InnerData);

                if (doc1.GetElementsByTagName("ds:Signature")[0]?.ChildNodes.Count > 0)
                {
                    st = CntStat.Signed;
                }
                else if (doc1.GetElementsByTagName("applications")[0]?.ChildNodes.Count > 0)
                {
                    st = CntStat.Filled;
                }
                else if (doc1.GetElementsByTagName("EncryptedData")[0]?.ChildNodes.Count > 0)
                {
                    st = CntStat.Crypted;
                }
                else
                {
                    st = CntStat.Clean;
                }
            }
            else
            {
                // Non-XML text that is not valid Base64 throws here, so CheckStatus raises an
                // exception rather than returning NotDefined in that case.
                byte[] buff = Convert.FromBase64String(cnt.InnerData);
                byte[] data = new byte[2];

                using (MemoryStream ms = new MemoryStream(buff))
                {
                    ms.Position = 0;

                    if (ms.Read(data, 0, 2) > 0)
                    {
                        if (Encoding.UTF7.GetString(data) == "\x1f\x8b")
                        {
                            st = CntStat.Compressed;
                        }
                        else
                        {
                            st = CntStat.NotDefined;
                        }
                    }
                }
            }
            return st;
        }

        /// <summary>
        /// Returns true only when Verify passes, the built chain reports no overall status, and no
        /// element other than the certificate itself has a status; any exception counts as failure
        /// rather than propagating.
        /// </summary>
        private bool CheckCertificateLocal(X509Certificate2 certificate)
        {
            try
            {
                if (!certificate.Verify()) return false;
                X509Chain ch = new X509Chain();
                ch.Build(certificate);
                ch.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                if (ch.ChainStatus.Length > 0) return false;
                foreach (X509ChainElement t in ch.ChainElements)
                {
                    if (t.Certificate.SerialNumber == certificate.SerialNumber) continue;
                    if (t.ChainElementStatus.Length > 0) return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private string BytesToHexString(byte[] value)
        {
            // BitConverter gives hyphen-separated pairs such as "0A-FF", and removing the hyphens
            // leaves "0AFF".
            return BitConverter.ToString(value).Replace("-", string.Empty);
        }

        /// <summary>
        /// Turns Base64 into uppercase hex with a space after every byte, for example "AQI=" (bytes
        /// 1 and 2) gives "01 02 ", trailing space included.
        /// </summary>
        private string Base64ToHex(string str64)
        {
            string ret = "";
            byte[] asciiBytes = Convert.FromBase64String(str64);

            for (int i = 0; i < asciiBytes.Length; i++)
            {
                ret += string.Format("{0:X2}", asciiBytes[i]) + " ";
            }

            return ret;
        }

        /// <summary>
        /// Accepts any format the Guid constructor parses, with or without braces or hyphens; null
        /// or malformed input lands in the catch and gives false.
        /// </summary>
        private bool IsGuid(string stringValue)
        {
            try
            {
                Guid guid = new Guid(stringValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Property ids that ResizeOrigImg compares with PropertyItem.Id to decide whether to
        /// rotate the image.
        /// </summary>
        private const int PropertyTagOrientation = 274;
        private const int PropertyTagExifOrientation = 5029;

        /// <summary>
        /// Fits an image into a 93 by 105 transparent canvas, keeping its aspect ratio and centring
        /// it, after turning it upright according to its orientation property. The caller owns both
        /// the input and the returned bitmap.
        /// </summary>
        private System.Drawing.Image ResizeOrigImg(System.Drawing.Image image)
        {
            int iWidth, iHeight;

            double coef, coef1, coef2;

            foreach (var prop in image.PropertyItems)
            {
                if (prop.Id == PropertyTagOrientation || prop.Id == PropertyTagExifOrientation)
                {
                    // Only the first byte of the property value is read. Value 6 rotates 90
                    // degrees, 8 rotates 270 and 3 rotates 180, all clockwise; other values leave
                    // the image as it is, and the first applied rotation ends the loop.
                    var val = prop.Value[0];
                    if (val == 6)
                    {
                        image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    }
                    if (val == 8)
                    {
                        image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                    }
                    if (val == 3)
                    {
                        image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    }
                }
            }

            coef = 93d;
            coef2 = 105d;

            // The image is compared with the 93:105 box by cross-multiplying. For 200 by 400,
            // 400·93 = 37200 exceeds 200·105 = 21000, so the height is fitted: scale 105/400 =
            // 0.2625 gives 52 by 105.
            if (image.Height * coef > image.Width * coef2)
            {
                coef1 = (coef2 / image.Height);
                iHeight = (int)(image.Height * coef1);
                iWidth = (int)(image.Width * coef1);
            }
            else
            {
                // Otherwise the width is fitted. For 300 by 100, 100·93 = 9300 does not exceed
                // 300·105 = 31500, so scale 93/300 = 0.31 gives 93 by 31.
                coef = (coef / image.Width);
                iHeight = (int)(image.Height * coef);
                iWidth = (int)(image.Width * coef);
            }

            // Bitmap(int, int) uses 32-bit ARGB, so the transparent background cleared below
            // survives in the result.
            var newImage = new Bitmap(93, 105);

            using (var g = Graphics.FromImage(newImage))
            {
                g.Clear(Color.Transparent);
                // The offsets centre the scaled image with integer division: 52 wide gives x = (93
                // − 52) / 2 = 20, and 31 high gives y = (105 − 31) / 2 = 37.
                g.DrawImage(image, (93 - iWidth) / 2, (105 - iHeight) / 2, iWidth, iHeight);

                // Flush pushes pending drawing into newImage before it is returned to the caller.
                g.Flush();
                g.Dispose();

                return newImage;
            }
        }

        private byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            // ImageConverter saves the image as an encoded byte array, which SetDocInfoLogo then
            // writes as Base64 into the logo's data URL.
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        private string GetMimeType(string extention)
        {
            string retVal = "";
            // The mime resource is read as lines split on carriage returns, each holding
            // semicolon-separated fields.
            string[] arrMime = GARRODEX.Properties.Resources.mime.Split(new char[] { '\r' });

            foreach (string mime in arrMime)
            {
                string[] line = mime.Split(new char[] { ';' });
                // The third field is compared with the extension case-insensitively and the second
                // field is returned without line feeds, so a line "x;text/plain;.txt" matched by
                // ".TXT" gives "text/plain". A line with fewer than three fields makes line[2]
                // throw, and the calling attach method fails with -1.
                if (line[2].ToLower() == extention.ToLower())
                {
                    retVal = line[1].Replace("\n", "");
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds fresh signing parameters with RSA-SHA256 and the current local time as signing
        /// time; each signing call takes a new instance and adds its own Signer and, for
        /// whole-document signing, the packaging and target Id.
        /// </summary>
        private FirmaXadesNet.Signature.Parameters.SignatureParameters SignatureParametersObtainer()
        {
            var parameters = new FirmaXadesNet.Signature.Parameters.SignatureParameters();
            parameters.SignatureMethod = SignatureMethod.RSAwithSHA256;
            parameters.SigningDate = DateTime.Now;

            return parameters;
        }

        /// <summary>
        /// Parses arbitrary HTML with SgmlReader into an XmlDocument and returns its markup as
        /// well-formed XML, so SetDocInfoParameter can assign it to InnerXml.
        /// </summary>
        private string NormalizeHTML2(string html)
        {
            TextReader tr = new StringReader(html);
            
            var sgmlReader = new Sgml.SgmlReader();
            //Стандартные атрибуты будут добавляться всегда если задано DocType = "HTML"
            sgmlReader.DocType = "HTML";
            
            //Сохраняются все пробелы, в том числе в начале и в конце строки и вокруг переносов строки
            sgmlReader.WhitespaceHandling = WhitespaceHandling.All;
            sgmlReader.InputStream = tr;

            XmlDocument result = new XmlDocument();

            result.PreserveWhitespace = true;

            // Without a resolver the document does not fetch external resources such as DTDs while
            // loading.
            result.XmlResolver = null;
            result.Load(sgmlReader);

            return result.InnerXml;
        }

        /// <summary>
        /// Rebuilds simple markup by splitting on '&lt;'. For "&lt;p class='a'&gt;Hi" the pieces
        /// are "" and "p class='a'&gt;Hi"; the second keeps the text after '&gt;' and becomes
        /// "&lt;p&gt;Hi&lt;/p&gt;". Text before the first '&lt;' and pieces without '&gt;' are
        /// dropped, and closing tags keep only their trailing text.
        /// </summary>
        private string Html2Text(string html)
        {
            var retVal = html;
            string[] arrHtml = html.Split(new char[] { '<' }); //разбиваем строку по знаку "<"

            if (arrHtml.Length > 0)
            {
                StringBuilder result = new StringBuilder();

                for (int i = 0; i < arrHtml.Length; i++)
                {
                    int j = arrHtml[i].IndexOf(">");

                    if (j > 0)
                    {
                        // IndexOf always returns a position below the length when it finds '>', so
                        // j always moves just past it.
                        if (j < arrHtml[i].Length)
                        {
                            j++;
                        }

                        // p, span and div with attributes are replaced by the bare tag pair around
                        // the following text, br becomes <br/>, and any other tag is dropped while
                        // its following text is kept. The p, span and div tests need a space after
                        // the tag name, so a plain "<p>" falls into the last branch.
                        if (arrHtml[i].ToLower().StartsWith("p "))
                        {
                            result.Append("<p>");
                            result.Append(arrHtml[i].Substring(j, arrHtml[i].Length - j));
                            result.Append("</p>");
                        }
                        else if (arrHtml[i].ToLower().StartsWith("span "))
                        {
                            result.Append("<span>");
                            result.Append(arrHtml[i].Substring(j, arrHtml[i].Length - j));
                            result.Append("</span>");
                        }
                        else if (arrHtml[i].ToLower().StartsWith("div "))
                        {
                            result.Append("<div>");
                            result.Append(arrHtml[i].Substring(j, arrHtml[i].Length - j));
                            result.Append("</div>");
                        }
                        else if (arrHtml[i].ToLower().StartsWith("br"))
                        {
                            result.Append("<br/>");
                            result.Append(arrHtml[i].Substring(j, arrHtml[i].Length - j));
                        }
                        else
                        {
                            result.Append(arrHtml[i].Substring(j, arrHtml[i].Length - j));
                        }
                    }
                }

                retVal = result.ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Null or empty input is returned as it is; otherwise NormalizeHTML2 is tried and, if the
        /// SGML parse throws, Html2Text's simpler rewrite is used instead.
        /// </summary>
        private string TextValidating(string source)
        {
            string retVal = "";
            if (!string.IsNullOrEmpty(source))
            {
                try
                {
                    source = NormalizeHTML2(source);
                    retVal = source;
                }
                catch
                {
                    source = Html2Text(source);
                    retVal = source;
                }
            }
            else
            {
                retVal = source;
            }
            return retVal;
        }
        #endregion /* сервисные методы */
        #endregion /* methods */
    }
}
