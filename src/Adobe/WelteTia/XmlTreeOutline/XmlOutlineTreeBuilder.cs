/*
 * Builds an outline tree of XmlOutlineTreeNode objects from the XML parse tree of the controller's
 * editor. A build starts at the CompilationUnit node and dispatches on each parse node's Value
 * string. Elements get tag and attribute offsets read back from the editor text. Comments and
 * processing instructions get a one-line label from their inner text, and other nodes are copied
 * with their children walked. Each new node is attached under the shared walker field, which
 * element handling points at the current element while its children are processed and restores
 * afterwards. Nodes that come before the first element are dropped, and text between child nodes
 * becomes separate Text nodes.
 */
using ActiproSoftware.Text.Languages.Xml.Implementation;
using ActiproSoftware.Text.Parsing;
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Adobe.WelteTia.XmlTreeOutline
{
    public class XmlOutlineTreeBuilder : TreeOutlineBuilder
    {
        /// <summary>
        /// Top of the most recent tree; set by the constructor and replaced on each call to
        /// CreateXmlOutlineTreeFromAst.
        /// </summary>
        public XmlOutlineTreeNode Root;
        /// <summary>
        /// Node that addNode attaches new nodes to; processElementNode points it at the element
        /// being filled and restores the previous value once that element's children are done, so
        /// nesting in the tree follows nesting of elements.
        /// </summary>
        private XmlOutlineTreeNode walker { get; set; }
        private bool startAddingNodes; // Only start building the tree from the first element onwards

        /// <summary>
        /// The root passed here is only kept in Root until a build replaces it; a build does not
        /// read it.
        /// </summary>
        public XmlOutlineTreeBuilder(TreeOutlineController controller, XmlOutlineTreeNode root = null)
        {
            this.treeOutlineController = controller;
            this.Root = root;
        }
        /// <summary>
        /// Returns null when the document has no XML parse data. The controller's editor must be an
        /// XmlEditor, because the result of the cast is used without a check.
        /// </summary>
        public override TreeOutlineNode CreateTreeOutline()
        {
            XmlEditor xEditor = treeOutlineController.Editor as XmlEditor;
            var xParseData = xEditor.Document.ParseData as IXmlParseData;
            if (xParseData == null)
                return null;

            var astNode = xParseData.Ast;
            XmlOutlineTreeNode treeNode = CreateXmlOutlineTreeFromAst(astNode, xEditor);
            return treeNode;
        }
        /// <summary>
        /// Root, walker and the skip flag are reset on every call, so each build starts from a fresh
        /// root whose offsets span the whole AST.
        /// </summary>
        public XmlOutlineTreeNode CreateXmlOutlineTreeFromAst(IAstNode astNode, XmlEditor xEditor)
        {
            // A missing AST yields null and leaves Root, walker and the flag from the previous
            // build as they were.
            if (astNode == null)
                return null;

            // Create a root node
            // AST top node is CompilationUnit
            XmlOutlineTreeNode root = new XmlOutlineTreeNode(treeOutlineController);
            root.Value = "CompilationUnit";
            // Offsets are read with .Value, so the AST node must carry both a start and an end
            // offset.
            root.StartOffset = astNode.StartOffset.Value;
            root.EndOffset = astNode.EndOffset.Value;

            this.Root = root;
            walker = root;
            startAddingNodes = false;

            // process children of CompilationUnit to build Tree
            processNode(astNode);
            return root;
        }

        private void addNodesRecursive(XmlOutlineTreeNode parent, XmlOutlineTreeNode newNode)
        {
        }

        /// <summary>
        /// Routes by the parse node's Value string; a value not listed here falls to
        /// processOtherNode, which copies the node and recurses into its children.
        /// </summary>
        private void processNode(IAstNode node)
        {
            switch (node.Value)
            {
                case "CompilationUnit":
                    {
                        processCompilationUnitNode(node);
                    }
                    break;
                case "Element":
                    {
                        processElementNode(node);
                    }
                    break;
                case "ProcessingInstruction":
                    {
                        processProcessingInstruction(node);
                    }
                    break;
                case "Comment":
                    {
                        processCommentNode(node);
                    }
                    break;
                default:
                    processOtherNode(node);
                    break;
            }
        }

        /// <summary>
        /// Maps a parse node to a tree node type for processOtherNode; only the value "Comment"
        /// gives a type other than None.
        /// </summary>
        private XmlNodeType getNodeType(IAstNode node)
        {
            XmlNodeType nodeType = XmlNodeType.None;
            if (node.Value == "Comment")
            {
                nodeType = XmlNodeType.Comment;
            }

            return nodeType;
        }

        private void processCompilationUnitNode(IAstNode compilationUnitNode)
        {
            if (compilationUnitNode.HasChildren)
            {
                foreach (var childNode in compilationUnitNode.Children)
                {
                    processNode(childNode);
                }
            }
        }

        private void processProcessingInstruction(IAstNode piNode)
        {
            XmlOutlineTreeNode newNode = new XmlOutlineTreeNode(treeOutlineController);
            newNode.StartOffset = piNode.StartOffset.Value;
            newNode.EndOffset = piNode.EndOffset.Value;
            newNode.Type = XmlNodeType.ProcessingInstruction;
            // The label skips two characters at each end, the <? and ?> delimiters; for <?xml
            // version="1.0"?> at offset 0 (end 21) the text read spans offsets 2 to 19.
            newNode.DisplayText = getDisplayTextForNode(newNode.StartOffset + 2, newNode.EndOffset - 2);
            // Must match the start used for the label, because a later edit of DisplayText
            // replaces editor text beginning at this offset.
            newNode.DisplayTextStartOffset = newNode.StartOffset + 2;
            addNode(newNode);
        }

        private void processCommentNode(IAstNode commentNode)
        {
            XmlOutlineTreeNode newNode = new XmlOutlineTreeNode(treeOutlineController);
            newNode.Type = XmlNodeType.Comment;
            newNode.StartOffset = commentNode.StartOffset.Value;
            newNode.EndOffset = commentNode.EndOffset.Value;
            // Skips the four characters of <!-- and the three of -->; for <!-- a --> at offset 10
            // (end 20) the text read spans 14 to 17 and is trimmed to "a".
            newNode.DisplayText = getDisplayTextForNode(newNode.StartOffset + 4, newNode.EndOffset - 3);
            newNode.DisplayTextStartOffset = newNode.StartOffset + 4;
            addNode(newNode);
        }

        /// <summary>
        /// Copies a node that has no dedicated handler, keeping its Value and offsets, then walks
        /// its children; walker is not changed, so those children are attached beside this node
        /// rather than under it.
        /// </summary>
        private void processOtherNode(IAstNode otherNode)
        {
            XmlOutlineTreeNode newNode = new XmlOutlineTreeNode(treeOutlineController);
            newNode.Value = otherNode.Value;
            newNode.StartOffset = otherNode.StartOffset.Value;
            newNode.EndOffset = otherNode.EndOffset.Value;
            newNode.Type = getNodeType(otherNode);
            addNode(newNode);

            if (otherNode.HasChildren)
            {
                foreach (var childNode in otherNode.Children)
                {
                    processNode(childNode);
                }
            }
        }

        /// <summary>
        /// Reads the current snapshot text in [startOffset, endOffset); the snapshot call takes a
        /// length, computed as endOffset - startOffset.
        /// </summary>
        private string getTextFromEditor(int startOffset, int endOffset)
        {
            return (treeOutlineController.Editor as XmlEditor).Document.CurrentSnapshot.GetSubstring(startOffset, (endOffset - startOffset));
        }

        /// <summary>
        /// Returns the offset just past the first '&gt;' after a leading '&lt;', or endOffset when
        /// the character at startOffset is not '&lt;' or no '&gt;' occurs before endOffset. For
        /// &lt;a x="1"&gt;t&lt;/a&gt; at offset 0, the '&gt;' is at 8, so the result is 9.
        /// </summary>
        private int findOpenTagEndOffset(int startOffset, int endOffset)
        {
            if ((treeOutlineController as XmlOutlineTreeController).GetTextFromEditor(startOffset, 1).Equals("<"))
            {
                for(int i = startOffset+1; i < endOffset; i++)
                {
                    if((treeOutlineController as XmlOutlineTreeController).GetTextFromEditor(i,1).Equals(">"))
                    {
                        return (i+1);
                    }
                }
            }

            return endOffset;
        }

        /// <summary>
        /// Scans backward from just before a final '&gt;' for the nearest '&lt;', which starts the
        /// closing tag. The scan stops above startOffset, so &lt;a&gt;t&lt;/a&gt; spanning 0 to 8
        /// returns 4. A self-closing &lt;a/&gt; spanning 0 to 4 finds no '&lt;' and returns
        /// startOffset.
        /// </summary>
        private int findCloseTagStartOffset(int startOffset, int endOffset)
        {
            if ((treeOutlineController as XmlOutlineTreeController).GetTextFromEditor(endOffset - 1, 1).Equals(">"))
            {
                for (int i = (endOffset-2); i > startOffset; i--)
                {
                    if ((treeOutlineController as XmlOutlineTreeController).GetTextFromEditor(i, 1).Equals("<"))
                    {
                        return i;
                    }
                }
            }

            return startOffset;
        }
        /// <summary>
        /// Reads an Element's parse children by position: StartTag first, an optional Attributes
        /// node second, Nodes second to last and EndTag last. An element with no parse children
        /// adds nothing to the tree.
        /// </summary>
        private void processElementNode(IAstNode elementAstNode)
        {
            // An Element is processed under 1 of 3 cases:
            // 1. The Element has Open and Close Tag, but no child element or text nodes in-between - Need to catch text nodes from offsets
            // 2. The Element has Open and Close Tag, with Nodes inside - Add children elements and text nodes
            // 3. The Open and Close Tags are never closed (there's an incomplete decleration inside the immediate ancestor)
            //      - In this case the Element itself is added, but its children are not processed.
            if (elementAstNode.HasChildren)
            {
                bool noCloseTag = false;
                if (elementAstNode.Value == "Element")
                {
                    IAstNode lastChild = elementAstNode.Children[elementAstNode.Children.Count - 1];
                    // A missing last child, or one that is not an EndTag, marks an element whose
                    // closing tag is absent (case 3 above).
                    if (lastChild == null || lastChild.Value != "EndTag")
                    {
                        noCloseTag = true;
                    }

                    if (noCloseTag || ((lastChild != null) && (lastChild.Value == "EndTag" || lastChild.Value == null)))
                    {
                        // base case - for Element Node

                        // First Child Element is START TAG.

                        // create tree node
                        IAstNode startTagNode = elementAstNode.Children[0]; // should be the StartTag
                        // Value takes the StartTag child's Value, while the offsets span the whole
                        // element, tags included.
                        XmlOutlineTreeNode treeNode = new XmlOutlineTreeNode(treeOutlineController)
                        {
                            Value = startTagNode.Value,
                            StartOffset = (int)elementAstNode.StartOffset,
                            EndOffset = (int)elementAstNode.EndOffset
                        };

                        // These two offsets split the element into open tag, content and close
                        // tag; they come from scanning the editor text, not from parse nodes.
                        treeNode.OpenTagEndOffset = findOpenTagEndOffset(treeNode.StartOffset, treeNode.EndOffset);
                        treeNode.CloseTagStartOffset = findCloseTagStartOffset(treeNode.StartOffset, treeNode.EndOffset);

                        // Process Attributes of the Element
                        if (elementAstNode.Children.Count > 1)
                        {
                            IAstNode attrsNode = elementAstNode.Children[1];

                            if (attrsNode != null && attrsNode.Value == "Attributes" && attrsNode.HasChildren)
                            {
                                foreach (var attrNode in attrsNode.Children)
                                {
                                    int attrValStartOffset = (int)attrNode.StartOffset;
                                    int attrValEndOffset = (int)attrNode.EndOffset;
                                    // extract the value from child's Text
                                    Match match = Regex.Match(getTextFromEditor(attrValStartOffset, attrValEndOffset), "\"([^\"]*)\"");
                                    // Group 1 is the text between the first pair of double quotes
                                    // in the attribute's source. When there is none, the group is
                                    // unmatched, its Value is an empty string, and the attribute
                                    // is stored with an empty value.
                                    string matchedGrpVal = match.Groups[1].Value;
                                    treeNode.AddAttribute(attrNode.Value, matchedGrpVal, (int)attrNode.StartOffset, (int)attrNode.EndOffset);
                                }
                                treeNode.HasAttributes = true;
                            }
                        }

                        treeNode.Type = XmlNodeType.Element;
                        XmlEditor xEditor = treeOutlineController.Editor as XmlEditor;
                        // The element is expanded when the caret lies inside it, with both ends
                        // counted; since every enclosing element also contains the caret, the
                        // whole path down to the caret opens after a rebuild.
                        if (xEditor.Caret.Offset >= treeNode.StartOffset && xEditor.Caret.Offset <= treeNode.EndOffset )
                        {
                            treeNode.IsExpanded = true;
                        }
                        // Added before its children so it lands under the outer walker; the loop
                        // below then uses it as walker for its own children.
                        addNode(treeNode);

                        if (noCloseTag) // If the fragment is not complete, don't process the rest. Case 3
                            return;

                        IAstNode nodesNode = elementAstNode.Children[elementAstNode.Children.Count - 2]; // The NodeList is 2nd last child of the Element node if Declaration has End Tag

                        if (nodesNode != null && nodesNode.Value == "Nodes"){
                            if (nodesNode.HasChildren)
                            {
                                //tempWalker tracks the parent of the processed Node
                                XmlOutlineTreeNode tempWalker = walker;
                                walker = treeNode;

                                for (int i = 0; i < nodesNode.Children.Count; i++)
                                {
                                    var child = nodesNode.Children[i];
                                    // The gap before each child starts at the previous sibling's
                                    // end, or one past the Nodes start for the first child.
                                    // Non-whitespace text in that gap becomes a Text node before
                                    // the child itself is processed, which keeps document order.
                                    int? neighborOffset = i > 0 ? nodesNode.Children[i - 1].EndOffset : (int)nodesNode.StartOffset + 1;
                                    int? deltaOffset = child.StartOffset - neighborOffset;
                                    // The offsets are nullable, so a missing StartOffset makes the
                                    // delta null, the comparison false, and no text node is made.
                                    if (deltaOffset > 0)
                                    {
                                        addTextNode(neighborOffset.Value, (int)child.StartOffset);
                                        // Leading text before the first child also becomes the
                                        // element's own label and label offset.
                                        if (i == 0)
                                        {
                                            treeNode.DisplayText = getDisplayTextForNode(neighborOffset.Value, (int)child.StartOffset);
                                            treeNode.DisplayTextStartOffset = neighborOffset.Value;
                                        }
                                    }

                                    processNode(child);
                                }

                                // Text after the last child, up to the EndTag, becomes a trailing
                                // Text node; it is still placed under this element because walker
                                // is restored only afterwards.
                                int? textOffsetDelta = lastChild.StartOffset - nodesNode.EndOffset;
                                if (textOffsetDelta > 0)
                                {
                                    addTextNode((int)nodesNode.EndOffset, (int)lastChild.StartOffset);
                                }

                                // Restoring walker lets the following siblings of this element
                                // attach to its parent again.
                                walker = tempWalker;
                            }
                            else if(nodesNode.EndOffset - (nodesNode.StartOffset + 1) == 0) // Self Closed Tag (like <tag />)
                            {
                                // With no child nodes, the text between the empty Nodes list and
                                // the EndTag becomes the element's label instead of a separate
                                // Text node.
                                if(lastChild.StartOffset - nodesNode.EndOffset > 0)
                                {
                                    treeNode.DisplayText = getDisplayTextForNode((int)nodesNode.EndOffset, (int)lastChild.StartOffset);
                                    treeNode.DisplayTextStartOffset = (int)nodesNode.EndOffset;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns raw text into a one-line label. It trims the text and returns null when only
        /// whitespace remains. It then cuts at the first CR or LF and adds a trailing ... to a cut
        /// line that does not already end with one. For "  hello\r\nworld ", the CR at 5 comes
        /// before the LF at 6, giving "hello...".
        /// </summary>
        private string makeText(string text)
        {
            text = text.Trim();
            if (String.IsNullOrWhiteSpace(text))
                return null;

            int LF = text.IndexOf('\n');
            int CR = text.IndexOf('\r');
            bool isMultiLine = false;
            if (LF != -1 || CR != -1)
            {
                if (LF != -1 && CR != -1)
                {
                    text = text.Remove(Math.Min(LF, CR));
                    isMultiLine = true;
                }
                else if (LF != -1)
                {
                    text = text.Remove(LF);
                    isMultiLine = true;
                }
                else
                {
                    text = text.Remove(CR);
                    isMultiLine = true;
                }
            }

            if (String.IsNullOrWhiteSpace(text))
                return null;

            text = text.Trim();
            if (isMultiLine && !text.EndsWith("..."))
                text += "...";
            return text;
        }
        /// <summary>
        /// Label for an editor range; null when the range holds only whitespace.
        /// </summary>
        private string getDisplayTextForNode(int startOffset, int endOffset)
        {
            return makeText(getTextFromEditor(startOffset, endOffset));
        }
        /// <summary>
        /// Gaps that hold only whitespace give a null label and add no node, so indentation between
        /// elements does not appear in the tree.
        /// </summary>
        private void addTextNode(int startOffset, int endOffset)
        {
            string displayText = getDisplayTextForNode(startOffset, endOffset);
            if (string.IsNullOrEmpty(displayText))
            {
                return;
            }

            XmlOutlineTreeNode treeNode = new XmlOutlineTreeNode(treeOutlineController)
            {
                StartOffset = startOffset,
                EndOffset = endOffset,
                Type = XmlNodeType.Text,
                DisplayText = displayText,
                DisplayTextStartOffset = startOffset
            };
            addNode(treeNode);
        }

        // add a new node to tree,
        private void addNode(XmlOutlineTreeNode newNode)
        {
            // Until the first Element arrives, other nodes, such as a processing instruction or
            // comment ahead of the root element, are dropped. After that, nodes of any type are
            // kept.
            if (!startAddingNodes)
            {
                if(newNode.Type == XmlNodeType.Element) // First element is root element
                {
                    startAddingNodes = true;
                }
                else
                {
                    return;
                }
            }
            // Both the parent link and the child list are set here, so the node's navigation
            // helpers can move up as well as down.
            newNode.Parent = walker; // set the walker as new Node's Parent
            walker.Children.Add(newNode); //add newNode as walker's children
        }
    }
}
