/*
 * Defines the outline node and attribute types that mirror regions of the editor's XML text by
 * offset. A node keeps its whole span, the end of its open tag and the start of its close tag. Its
 * label setter writes edits back into the editor when the controller's shouldSyncToEditor flag is
 * false, and attributes do the same for their quoted value. Navigation helpers find the deepest
 * node covering an offset, the nearest ancestor strictly enclosing one, and neighbouring siblings.
 * SearchWithinByOffset relies on children being stored in offset order.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Xml;

namespace Adobe.WelteTia.XmlTreeOutline
{
    public class XmlOutlineTreeNode : TreeOutlineNode, INotifyPropertyChanged
    {
        private bool _isAttrSectionExpanded;
        /// <summary>
        /// Raises a notification only when the value changes, so repeated sets of the same value
        /// refresh nothing.
        /// </summary>
        public bool IsAttrSectionExpanded
        {
            get
            {
                return _isAttrSectionExpanded;
            }
            set
            {
                if (_isAttrSectionExpanded != value)
                {
                    _isAttrSectionExpanded = value;
                    OnPropertyChanged("IsAttrSectionExpanded");
                }
            }
        }

        private int _displayTextStartOffset;
        /// <summary>
        /// Editor offset where the label text starts; DisplayText edits replace text from here, so
        /// it has to be kept in step with the label.
        /// </summary>
        public int DisplayTextStartOffset
        {
            get
            {
                return _displayTextStartOffset;
            }

            set
            {
                _displayTextStartOffset = value;
            }
        }

        private string _displayText = "";
        /// <summary>
        /// The builder assigns labels through this setter too, so a build writes into the editor
        /// whenever shouldSyncToEditor is false at that moment.
        /// </summary>
        public override string DisplayText
        {
            get
            {
                return _displayText;
            }
            set
            {
                // The replaced editor range is the old label's length from DisplayTextStartOffset,
                // so the write has to happen before _displayText is overwritten. For an old label
                // "abc" at 10 and a new label "hello", editor text 10 to 13 becomes "hello".
                if (_displayText != value)
                {

                    // if changing only in tree, sync the value to editor buffer
                    if (treeOutlineController != null && !treeOutlineController.shouldSyncToEditor)
                    {
                        (treeOutlineController as XmlOutlineTreeController).ReplaceTextInEditor(DisplayTextStartOffset, DisplayTextStartOffset + _displayText.Length, value);
                        treeOutlineController.SetEditorDirty(true);
                    }

                    _displayText = value;
                }
            }
        }

        /// <summary>
        /// Type as text, such as Element, Comment or None.
        /// </summary>
        public string TypeString
        {
            get
            {
                return Type.ToString();
            }
        }

        /// <summary>
        /// Starts collapsed, without attributes, with type None, an empty tooltip and a transparent
        /// background; offsets stay 0 until the builder sets them.
        /// </summary>
        public XmlOutlineTreeNode(TreeOutlineController controller)
        {
            _isExpanded = false;
            _hasAttributes = false;
            Type = XmlNodeType.None;
            _tooltip = "";
            _background = System.Windows.Media.Brushes.Transparent;
            treeOutlineController = controller;
        }

        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public int OpenTagEndOffset { get; set; }
        public int CloseTagStartOffset { get; set; }

        /// <summary>
        /// Short debug form: a leaf shows its Value in quotes, cut to 30 characters, and a parent
        /// shows up to 50 characters plus a child count. A line break cuts earlier. A parent with
        /// Value a\nb and two children gives a...[2 children].
        /// </summary>
        public override string ToString()
        {
            StringBuilder output = new StringBuilder();

            int childCount = Children != null ? this.Children.Count : 0;

            if (this.Value != null)
            {
                if (childCount == 0)
                    output.Append(@"""");

                int maxChars = (childCount > 0 ? 50 : 30);

                int idxOfCR = this.Value.IndexOfAny(new char[] { '\r', '\n' });
                if (idxOfCR == -1 && this.Value.Length > maxChars)
                    idxOfCR = maxChars;

                if (idxOfCR != -1)
                {
                    output.Append(this.Value.Substring(0, idxOfCR));
                    output.Append("...");
                }
                else
                    output.Append(this.Value);

                if (childCount == 0)
                    output.Append(@"""");
            }

            if (childCount > 0)
            {
                output.Append("[");
                output.Append(childCount);
                output.Append(childCount == 1 ? " child" : " children");
                output.Append("]");
            }

            return output.ToString();
        }

        /// <summary>
        /// Descends from this node, at each level taking the first child whose span [StartOffset,
        /// EndOffset) holds offset. It stops when the first child ending after offset starts after
        /// it, or when no child ends after it, and returns the deepest node reached. With children
        /// [0,10) and [10,20), offset 10 descends into the second child.
        /// </summary>
        public XmlOutlineTreeNode SearchWithinByOffset(int offset)
        {
            XmlOutlineTreeNode walker = this;
            bool found = false;
            do
            {
                found = true;
                if (walker.HasChildren)
                {
                    foreach (XmlOutlineTreeNode child in walker.Children)
                    {
                        if (child.EndOffset > offset)
                        {
                            if (child.StartOffset > offset)
                            {
                                break;
                            }
                            else if (child.StartOffset <= offset)
                            {
                                found = false;
                                walker = child;
                                break;
                            }
                        }
                    }
                }
            } while (!found);

            return walker;
        }

        /// <summary>
        /// Starts at the parent, not at this node, and climbs until a node's span strictly contains
        /// offset, with both ends excluded; returns null when no ancestor does. A parent spanning 5
        /// to 50 is passed over for offset 5.
        /// </summary>
        public XmlOutlineTreeNode GetFirstAncestorByOffset(int offset)
        {
            XmlOutlineTreeNode walker = (XmlOutlineTreeNode) this.Parent;

            while (walker != null)
            {
                if (offset > walker.StartOffset && offset < walker.EndOffset)
                {
                    break;
                }
                walker = (XmlOutlineTreeNode)walker.Parent;
            }
            return walker;
        }
        public XmlOutlineTreeNode GetPreviousSibling() // get sibling node immediately preceding current
        {
            // Parent must be set; the first child, or a node absent from its parent's list (index
            // -1), gives null.
            int idx = this.Parent.Children.IndexOf(this);
            if (idx > 0 && idx < this.Parent.Children.Count)
                return (XmlOutlineTreeNode)this.Parent.Children[idx - 1];
            else
                return null;
        }
        public XmlOutlineTreeNode GetNextSibling() // get sibling node immediately following current
        {
            // The last child, or a node absent from the list, gives null.
            int idx = this.Parent.Children.IndexOf(this);
            if (idx >= 0 && idx < this.Parent.Children.Count - 1)
                return (XmlOutlineTreeNode)this.Parent.Children[idx + 1];
            else
                return null;
        }

        /// <summary>
        /// The attribute keeps a reference to this node, which later value edits use to reach the
        /// controller and the editor.
        /// </summary>
        public void AddAttribute(string attrName, string attrVal, int startOffset, int endOffset)
        {
            _attributes.Add(new XmlOutlineAttribute(attrName, attrVal, this, startOffset, endOffset));
        }
    }

    // Stores the Attribute Name and Value for a given Tree Node
    public class XmlOutlineAttribute : Attribute
    {
        /// <summary>
        /// EndOffset is reset whenever a value edit is written to the editor.
        /// </summary>
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public override string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public override string Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {

                    // if changing only in tree, sync the value to editor buffer
                    if (treeNode != null && treeNode.treeOutlineController != null && !treeNode.treeOutlineController.shouldSyncToEditor)
                    {
                        // If no double quote follows the name within the span, the returned offset
                        // equals EndOffset; the editor is then left unchanged while the stored
                        // value still updates.
                        int nameValStartOffset = FindAttributeValStartOffset();
                        if (nameValStartOffset < this.EndOffset)
                        {
                            (treeNode.treeOutlineController as XmlOutlineTreeController).ReplaceTextInEditor(nameValStartOffset, nameValStartOffset + _value.Length, value);
                            // EndOffset becomes the value start plus the new length: for a value
                            // starting at 104, replacing "ab" with "xyz" rewrites editor text 104
                            // to 106 and sets EndOffset to 107.
                            EndOffset = nameValStartOffset + value.Length;
                            treeNode.treeOutlineController.SetEditorDirty(true);
                        }

                    }

                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Name and Value are assigned before treeNode, so the Value setter has no node to sync
        /// through here and the initial value is not written to the editor.
        /// </summary>
        public XmlOutlineAttribute(string attrName, string attrVal, TreeOutlineNode treeNode, int startOffset, int endOffset) // startOffset & endOffset for the whole Attr Node a.k.a NameValue
        {
            this.Name = attrName;
            this.Value = attrVal;
            this.treeNode = treeNode;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public override string ToString() { return _name + " = " + _value; }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Scans from just past the name for the first double quote and returns the offset after
        /// it, or EndOffset when none is found. For id="ab" at 100 with EndOffset 107, the scan
        /// checks 102, then 103, and returns 104.
        /// </summary>
        private int FindAttributeValStartOffset()
        {
            int i = this.StartOffset;
            i += _name.Length;

            for(; i < this.EndOffset ; i++)
            {
                if ((treeNode.treeOutlineController.Editor as XmlEditor).Document.CurrentSnapshot.GetSubstring(i,1).Equals(@""""))
                {
                    return i + 1;
                }
            }

            return i;
        }
    }
}
