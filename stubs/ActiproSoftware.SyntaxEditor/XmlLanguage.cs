// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ActiproSoftware.Text.Languages.Xml.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace ActiproSoftware.Text.Languages.Xml
{
    /// <summary>
    /// The XML language: parses a document's text into an XmlParseData and formats it.
    /// </summary>
    public class XmlSyntaxLanguage : ISyntaxLanguage
    {
        public object Parse(ITextSnapshot snapshot)
        {
            return new XmlParser(snapshot).Parse();
        }

        public ITextFormatter GetTextFormatter()
        {
            return new XmlTextFormatter();
        }
    }
}

namespace ActiproSoftware.Text.Languages.Xml.Implementation
{
    public interface IXmlParseData
    {
        /// <summary>
        /// The root node, "CompilationUnit".
        /// </summary>
        IAstNode Ast { get; }
    }

    public class XmlParseData : IXmlParseData, IParseErrorProvider
    {
        public XmlParseData(ITextSnapshot snapshot, IAstNode ast, IList<IParseError> errors)
        {
            Snapshot = snapshot;
            Ast = ast;
            Errors = errors;
        }

        public IAstNode Ast { get; private set; }

        public ITextSnapshot Snapshot { get; private set; }

        public IList<IParseError> Errors { get; private set; }
    }

    /// <summary>
    /// Builds the AST of an XML text, going on past errors. The root "CompilationUnit" spans the
    /// text and holds the top-level "ProcessingInstruction", "Comment" and "Element" nodes in
    /// document order; text, DOCTYPE and CDATA sections give no node. An "Element" holds a node
    /// named as the element over its name, then "Attributes" (one node per attribute, named as
    /// the attribute, from its name to past its value) when it has any, then "Nodes" (from the
    /// start tag's '&gt;' to the end of its last child, holding the child elements, comments and
    /// processing instructions) unless it ends with "/&gt;", then "EndTag" over "&lt;/name&gt;" when its
    /// end tag closes it. An element left open ends where the end tag that closes its parent
    /// begins, or at the end of the text, and is reported at its start tag.
    /// </summary>
    internal class XmlParser
    {
        private readonly ITextSnapshot snapshot;
        private readonly string text;
        private readonly List<IParseError> errors = new List<IParseError>();
        private readonly Stack<AstNode> openElements = new Stack<AstNode>();
        private readonly AstNode root;
        private int pos;

        public XmlParser(ITextSnapshot snapshot)
        {
            this.snapshot = snapshot;
            text = snapshot.GetText(LineTerminator.Newline);
            root = new AstNode("CompilationUnit", 0, text.Length);
        }

        public XmlParseData Parse()
        {
            while ((pos = text.IndexOf('<', pos)) != -1)
            {
                int start = pos;
                if (At("<!--"))
                {
                    if (SkipPast(4, "-->", "comment"))
                    {
                        AddNode(new AstNode("Comment", start, pos));
                    }
                }
                else if (At("<![CDATA["))
                {
                    SkipPast(9, "]]>", "CDATA section");
                }
                else if (At("<!"))
                {
                    SkipDeclaration();
                }
                else if (At("<?"))
                {
                    if (SkipPast(2, "?>", "processing instruction"))
                    {
                        AddNode(new AstNode("ProcessingInstruction", start, pos));
                    }
                }
                else if (At("</"))
                {
                    ParseEndTag();
                }
                else
                {
                    ParseStartTag();
                }
            }
            while (openElements.Count > 0)
            {
                CloseUnclosedElement(text.Length);
            }
            return new XmlParseData(snapshot, root, errors);
        }

        private bool At(string markup)
        {
            return string.CompareOrdinal(text, pos, markup, 0, markup.Length) == 0;
        }

        /// <summary>
        /// Moves past the terminator of the markup at pos and returns true, or reports the markup
        /// as unterminated, moves to the end of the text and returns false.
        /// </summary>
        private bool SkipPast(int openerLength, string terminator, string what)
        {
            int found = text.IndexOf(terminator, pos + openerLength, StringComparison.Ordinal);
            if (found == -1)
            {
                AddError(pos, text.Length, "Unterminated " + what + ".");
                pos = text.Length;
                return false;
            }
            pos = found + terminator.Length;
            return true;
        }

        /// <summary>
        /// Skips a DOCTYPE or other declaration, with an internal subset in [ ].
        /// </summary>
        private void SkipDeclaration()
        {
            int start = pos;
            int depth = 0;
            for (pos += 2; pos < text.Length; pos++)
            {
                if (text[pos] == '[')
                {
                    depth++;
                }
                else if (text[pos] == ']')
                {
                    depth--;
                }
                else if (text[pos] == '>' && depth <= 0)
                {
                    pos++;
                    return;
                }
            }
            AddError(start, text.Length, "Unterminated declaration.");
        }

        private void SkipName()
        {
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && "<>/=\"'".IndexOf(text[pos]) == -1)
            {
                pos++;
            }
        }

        private void SkipWhiteSpace()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
        }

        private void ParseStartTag()
        {
            int start = pos;
            pos++;
            SkipName();
            if (pos == start + 1)
            {
                AddError(start, pos, "'<' starts no tag.");
                return;
            }
            AstNode element = new AstNode("Element", start, start);
            element.Children.Add(new AstNode(text.Substring(start + 1, pos - start - 1), start + 1, pos));
            AstNode attributes = new AstNode("Attributes", start, start);
            while (true)
            {
                SkipWhiteSpace();
                if (pos >= text.Length || text[pos] == '<')
                {
                    AddError(start, pos, "Unterminated tag.");
                    return;
                }
                if (text[pos] == '>' || At("/>"))
                {
                    break;
                }
                int attributeStart = pos;
                SkipName();
                if (pos == attributeStart)
                {
                    // a stray '=', '/' or quote
                    pos++;
                    continue;
                }
                string attributeName = text.Substring(attributeStart, pos - attributeStart);
                int attributeEnd = pos;
                SkipWhiteSpace();
                if (pos < text.Length && text[pos] == '=')
                {
                    pos++;
                    SkipWhiteSpace();
                    if (pos < text.Length && (text[pos] == '"' || text[pos] == '\''))
                    {
                        int closingQuote = text.IndexOf(text[pos], pos + 1);
                        if (closingQuote == -1)
                        {
                            AddError(start, text.Length, "Unterminated tag.");
                            pos = text.Length;
                            return;
                        }
                        pos = closingQuote + 1;
                    }
                    else
                    {
                        SkipName();
                    }
                    attributeEnd = pos;
                }
                attributes.Children.Add(new AstNode(attributeName, attributeStart, attributeEnd));
            }
            if (attributes.HasChildren)
            {
                attributes.StartOffset = attributes.Children[0].StartOffset;
                attributes.EndOffset = attributes.Children[attributes.Children.Count - 1].EndOffset;
                element.Children.Add(attributes);
            }
            AddNode(element);
            if (text[pos] == '/')
            {
                pos += 2;
                element.EndOffset = pos;
                return;
            }
            element.Children.Add(new AstNode("Nodes", pos, pos + 1));
            pos++;
            openElements.Push(element);
        }

        private void ParseEndTag()
        {
            int start = pos;
            pos += 2;
            SkipName();
            string name = text.Substring(start + 2, pos - start - 2);
            SkipWhiteSpace();
            if (pos >= text.Length || text[pos] != '>')
            {
                AddError(start, pos, "Unterminated end tag.");
                return;
            }
            pos++;
            if (!openElements.Any(element => ElementName(element) == name))
            {
                AddError(start, pos, "End tag '" + name + "' closes no element.");
                return;
            }
            while (ElementName(openElements.Peek()) != name)
            {
                CloseUnclosedElement(start);
            }
            AstNode closed = openElements.Pop();
            EndNodes(closed);
            closed.Children.Add(new AstNode("EndTag", start, pos));
            closed.EndOffset = pos;
        }

        private void CloseUnclosedElement(int endOffset)
        {
            AstNode element = openElements.Pop();
            IAstNode nodes = EndNodes(element);
            element.EndOffset = endOffset;
            AddError(element.StartOffset.Value, nodes.StartOffset.Value + 1, "Element '" + ElementName(element) + "' is not closed.");
        }

        private static string ElementName(AstNode element)
        {
            return element.Children[0].Value;
        }

        /// <summary>
        /// Ends the "Nodes" of an element that is being closed at the end of its last child, or
        /// just past its '&gt;' when it has none.
        /// </summary>
        private static IAstNode EndNodes(AstNode element)
        {
            AstNode nodes = (AstNode)element.Children[element.Children.Count - 1];
            nodes.EndOffset = nodes.HasChildren ? nodes.Children[nodes.Children.Count - 1].EndOffset : nodes.StartOffset + 1;
            return nodes;
        }

        /// <summary>
        /// Adds a node to the "Nodes" of the innermost open element, or to the root.
        /// </summary>
        private void AddNode(AstNode node)
        {
            if (openElements.Count > 0)
            {
                AstNode parent = openElements.Peek();
                parent.Children[parent.Children.Count - 1].Children.Add(node);
            }
            else
            {
                root.Children.Add(node);
            }
        }

        private void AddError(int startOffset, int endOffset, string description)
        {
            errors.Add(new ParseError(new TextPositionRange(snapshot.OffsetToPosition(startOffset), snapshot.OffsetToPosition(endOffset)), description));
        }
    }

    /// <summary>
    /// Hands the work to System.Xml: reads the text and writes it again indented, keeping the XML
    /// declaration, DOCTYPE, comments and processing instructions.
    /// </summary>
    public class XmlTextFormatter : ITextFormatter
    {
        /// <summary>
        /// Text that is not well-formed throws XmlException, and the document stays as it was.
        /// </summary>
        public void Format(TextSnapshotRange range)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null
            };
            XmlWriterSettings writerSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\n",
                // Auto writes an XML declaration only where the text has one.
                ConformanceLevel = ConformanceLevel.Auto
            };
            StringBuilder formatted = new StringBuilder();
            using (XmlReader reader = XmlReader.Create(new StringReader(range.Snapshot.GetSubstring(range.StartOffset, range.Length)), readerSettings))
            using (XmlWriter writer = XmlWriter.Create(formatted, writerSettings))
            {
                writer.WriteNode(reader, false);
            }
            range.Snapshot.Document.ReplaceText(TextChangeTypes.Replace, range.StartOffset, range.Length, formatted.ToString());
        }
    }

    /// <summary>
    /// With no schema here, the candidates are the names of the elements that occur in the view's
    /// document, besides the comment entry "!--".
    /// </summary>
    public class XmlCompletionProvider
    {
        /// <summary>
        /// Returns the candidates keyed by name: "!--" first, then the element names in document
        /// order, each once.
        /// </summary>
        public Dictionary<string, ICompletionItem> GetCompletionList(IEditorView view)
        {
            Dictionary<string, ICompletionItem> items = new Dictionary<string, ICompletionItem>();
            items.Add("!--", new CompletionItem("!--"));
            IXmlParseData parseData = view.SyntaxEditor.Document.ParseData as IXmlParseData;
            if (parseData != null)
            {
                AddElementNames(parseData.Ast.Children, items);
            }
            return items;
        }

        private static void AddElementNames(IList<IAstNode> nodes, Dictionary<string, ICompletionItem> items)
        {
            foreach (IAstNode node in nodes.Where(child => child.Value == "Element"))
            {
                string name = node.Children[0].Value;
                if (!items.ContainsKey(name))
                {
                    items.Add(name, new CompletionItem(name));
                }
                foreach (IAstNode child in node.Children.Where(child => child.Value == "Nodes"))
                {
                    AddElementNames(child.Children, items);
                }
            }
        }
    }
}
