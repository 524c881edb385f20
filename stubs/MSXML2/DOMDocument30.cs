// Stand-in for MSXML2 (Windows' MSXML 3 COM library, as its interop assembly names it).
// COM cannot run here, so DOMDocument30 and its node types do the real work through
// System.Xml, with only the members that src/ calls.
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
    }

    public interface IXMLDOMElement : IXMLDOMNode
    {
        string text { get; set; }
    }

    public interface IXMLDOMText : IXMLDOMNode
    {
    }

    public interface IXMLDOMProcessingInstruction : IXMLDOMNode
    {
    }

    public interface IXMLDOMNodeList
    {
        IXMLDOMNode this[int index] { get; }
    }

    public interface IXMLDOMParseError
    {
        string reason { get; }
    }

    internal class DOMParseError : IXMLDOMParseError
    {
        public string reason { get; internal set; } = string.Empty;
    }

    internal class DOMNode : IXMLDOMNode
    {
        internal XmlNode Node;

        internal DOMNode(XmlNode node) {
            Node = node;
        }

        internal static IXMLDOMNode Wrap(XmlNode node) {
            if (node == null) {
                return null;
            }
            switch (node.NodeType) {
                case XmlNodeType.Element:
                    return new DOMElement(node);
                case XmlNodeType.Text:
                    return new DOMText(node);
                case XmlNodeType.ProcessingInstruction:
                case XmlNodeType.XmlDeclaration:
                    return new DOMProcessingInstruction(node);
                default:
                    return new DOMNode(node);
            }
        }

        public IXMLDOMNode appendChild(IXMLDOMNode newChild) {
            DOMNode child = (DOMNode)newChild;
            XmlDocument owner = Node as XmlDocument ?? Node.OwnerDocument;

            // MSXML moves a node of another document in; System.Xml needs it imported first.
            if (child.Node.OwnerDocument != owner) {
                XmlNode imported = owner.ImportNode(child.Node, true);
                if (child.Node.ParentNode != null) {
                    child.Node.ParentNode.RemoveChild(child.Node);
                }
                child.Node = imported;
            }
            Node.AppendChild(child.Node);
            return child;
        }
    }

    internal class DOMElement : DOMNode, IXMLDOMElement
    {
        internal DOMElement(XmlNode node) : base(node) {
        }

        public string text {
            get { return Node.InnerText; }
            set { Node.InnerText = value; }
        }
    }

    internal class DOMText : DOMNode, IXMLDOMText
    {
        internal DOMText(XmlNode node) : base(node) {
        }
    }

    internal class DOMProcessingInstruction : DOMNode, IXMLDOMProcessingInstruction
    {
        internal DOMProcessingInstruction(XmlNode node) : base(node) {
        }
    }

    internal class DOMNodeList : IXMLDOMNodeList
    {
        private readonly XmlNodeList list;

        internal DOMNodeList(XmlNodeList list) {
            this.list = list;
        }

        public IXMLDOMNode this[int index] {
            get { return DOMNode.Wrap(list[index]); }
        }
    }

    public class DOMDocument30 : IXMLDOMNode
    {
        private readonly DOMNode documentNode = new DOMNode(new XmlDocument());

        private XmlDocument Document {
            get { return (XmlDocument)documentNode.Node; }
        }

        public IXMLDOMNode appendChild(IXMLDOMNode newChild) {
            return documentNode.appendChild(newChild);
        }

        public string xml {
            get { return Document.OuterXml; }
        }

        public IXMLDOMElement createElement(string tagName) {
            return new DOMElement(Document.CreateElement(tagName));
        }

        public IXMLDOMText createTextNode(string data) {
            return new DOMText(Document.CreateTextNode(data));
        }

        public IXMLDOMProcessingInstruction createProcessingInstruction(string target, string data) {
            if (target != "xml") {
                return new DOMProcessingInstruction(Document.CreateProcessingInstruction(target, data));
            }
            // The "xml" target is the document's declaration.
            Func<string, string> pseudoAttribute = name => {
                Match match = Regex.Match(data, name + "\\s*=\\s*[\"']([^\"']*)[\"']");
                return match.Success ? match.Groups[1].Value : null;
            };
            return new DOMProcessingInstruction(Document.CreateXmlDeclaration(
                pseudoAttribute("version") ?? "1.0", pseudoAttribute("encoding"), pseudoAttribute("standalone")));
        }

        public IXMLDOMNodeList getElementsByTagName(string tagName) {
            return new DOMNodeList(Document.GetElementsByTagName(tagName));
        }

        private readonly DOMParseError lastParseError = new DOMParseError();

        public IXMLDOMParseError parseError {
            get { return lastParseError; }
        }

        public bool loadXML(string bstrXML) {
            try {
                Document.LoadXml(bstrXML);
                lastParseError.reason = string.Empty;
                return true;
            }
            catch (XmlException ex) {
                lastParseError.reason = ex.Message;
                Document.RemoveAll();
                return false;
            }
        }
    }
}
