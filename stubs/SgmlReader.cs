// Stand-in for Sgml.SgmlReader (the SGML/HTML reader library, not served by any registry here).
// Only the members the library calls: reads HTML text from InputStream and gives it as well-formed XML,
// void and unclosed tags closed, one html root added when the input has none. The HTML parsing is handed
// on to HtmlAgilityPack.
using System.IO;
using System.Xml;
using HtmlAgilityPack;

namespace Sgml
{
    public class SgmlReader : XmlReader
    {
        private XmlReader inner;

        /// <summary>
        /// DocType is stored but never read: input is always parsed as HTML. SgmlReader uses this
        /// value to pick the DTD that drives parsing.
        /// </summary>
        public string DocType { get; set; }
        public WhitespaceHandling WhitespaceHandling { get; set; } = WhitespaceHandling.All;
        public TextReader InputStream { get; set; }

        /// <summary>
        /// The whole InputStream is read and converted on the first member access. Later changes to
        /// InputStream or WhitespaceHandling have no effect, unlike SgmlReader, which reads its
        /// input as it goes.
        /// </summary>
        private XmlReader Inner => inner ?? (inner = Create(new StringReader(ToXml(InputStream.ReadToEnd())),
            new XmlReaderSettings { IgnoreWhitespace = WhitespaceHandling == WhitespaceHandling.None, DtdProcessing = DtdProcessing.Ignore }));

        private static string ToXml(string html)
        {
            HtmlDocument hd = new HtmlDocument();
            hd.OptionFixNestedTags = true;
            hd.LoadHtml(html);

            HtmlNodeCollection top = hd.DocumentNode.ChildNodes;
            HtmlNode root = null;
            int elements = 0;
            foreach (HtmlNode n in top)
            {
                if (n.NodeType == HtmlNodeType.Element) { elements++; root = n; }
            }
            if (elements != 1 || root.Name != "html") root = null;

            StringWriter sw = new StringWriter();
            using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Document }))
            {
                if (root != null)
                {
                    Write(w, root);
                }
                else
                {
                    w.WriteStartElement("html");
                    foreach (HtmlNode n in top) Write(w, n);
                    w.WriteEndElement();
                }
            }
            return sw.ToString();
        }

        private static void Write(XmlWriter w, HtmlNode node)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Element:
                    w.WriteStartElement(XmlConvert.EncodeLocalName(node.Name));
                    foreach (HtmlAttribute a in node.Attributes)
                    {
                        string name = XmlConvert.EncodeLocalName(a.Name);
                        if (name != "xmlns") w.WriteAttributeString(name, HtmlEntity.DeEntitize(a.Value));
                    }
                    foreach (HtmlNode child in node.ChildNodes) Write(w, child);
                    w.WriteEndElement();
                    break;
                case HtmlNodeType.Text:
                    w.WriteString(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                    break;
                case HtmlNodeType.Comment:
                    string c = ((HtmlCommentNode)node).Comment;
                    if (c.StartsWith("<!--") && c.EndsWith("-->")) w.WriteComment(c.Substring(4, c.Length - 7).Replace("--", "- -"));
                    break;
            }
        }

        public override int AttributeCount => Inner.AttributeCount;
        public override string BaseURI => Inner.BaseURI;
        public override int Depth => Inner.Depth;
        public override bool EOF => Inner.EOF;
        public override bool IsEmptyElement => Inner.IsEmptyElement;
        public override string LocalName => Inner.LocalName;
        public override string NamespaceURI => Inner.NamespaceURI;
        public override XmlNameTable NameTable => Inner.NameTable;
        public override XmlNodeType NodeType => Inner.NodeType;
        public override string Prefix => Inner.Prefix;
        public override ReadState ReadState => Inner.ReadState;
        public override string Value => Inner.Value;
        public override string GetAttribute(int i) => Inner.GetAttribute(i);
        public override string GetAttribute(string name) => Inner.GetAttribute(name);
        public override string GetAttribute(string name, string namespaceURI) => Inner.GetAttribute(name, namespaceURI);
        public override string LookupNamespace(string prefix) => Inner.LookupNamespace(prefix);
        public override bool MoveToAttribute(string name) => Inner.MoveToAttribute(name);
        public override bool MoveToAttribute(string name, string ns) => Inner.MoveToAttribute(name, ns);
        public override bool MoveToElement() => Inner.MoveToElement();
        public override bool MoveToFirstAttribute() => Inner.MoveToFirstAttribute();
        public override bool MoveToNextAttribute() => Inner.MoveToNextAttribute();
        public override bool Read() => Inner.Read();
        public override bool ReadAttributeValue() => Inner.ReadAttributeValue();
        public override void ResolveEntity() => Inner.ResolveEntity();
    }
}
