using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace Adobe.WelteTia.XmlTreeOutline
{
    public abstract class TreeOutlineFactory
    {
        public static TreeOutlineBuilder CreateTreeOutlineBuilder(TreeOutlineController controller)
        {
            // Only "CodeView" editors get a builder; every other type returns null, and callers
            // must check for it.
            if (controller.Editor.GetEditorType() == "CodeView")
                return new XmlOutlineTreeBuilder(controller, null);
            else
                return null;
        }

        public static TreeOutlineController CreateTreeOutlineController(IEditor editor, XmlOutlineTree outlineTree)
        {
            // Same rule as the builder: a non-"CodeView" editor yields no controller.
            if (editor.GetEditorType() == "CodeView")
                return new XmlOutlineTreeController(editor as XmlEditor, outlineTree);
            else
                return null;
        }

        public static TreeOutlineNode CreateTreeOutlineNodeDuplicateWithoutChildren(TreeOutlineController controller, TreeOutlineNode node, TreeOutlineNode parent)
        {
            // Any editor type other than "CodeView" yields null.
            if (controller.Editor.GetEditorType() == "CodeView")
            {
                XmlOutlineTreeNode inputNode = node as XmlOutlineTreeNode;
                // The duplicate keeps every offset of the source, so it points at the same text
                // range until the tree is rebuilt. Attributes is assigned by reference, so both
                // nodes share one list. Expansion and selection are not copied and start false.
                XmlOutlineTreeNode result = new XmlOutlineTreeNode(controller)
                {
                    // copy attributes
                    Attributes = inputNode.Attributes,
                    // copy Visibles
                    DisplayText = inputNode.DisplayText,
                    HasAttributes = inputNode.HasAttributes,
                    ItemHasParseErrors = inputNode.ItemHasParseErrors,
                    AreAttributesExpanded = inputNode.AreAttributesExpanded,
                    Tooltip = inputNode.Tooltip,
                    Background = inputNode.Background,
                    // copy Indexers
                    Type = inputNode.Type,
                    Value = inputNode.Value,
                    DisplayTextStartOffset = inputNode.DisplayTextStartOffset,
                    StartOffset = inputNode.StartOffset,
                    EndOffset = inputNode.EndOffset,
                    OpenTagEndOffset = inputNode.OpenTagEndOffset,
                    CloseTagStartOffset = inputNode.CloseTagStartOffset,
                    // specify parent
                    Parent = parent,
                    // insert node without any children
                    HasChildren = false,
                    };
                result.Children.Clear();
                return result;
            }
            else
                return null;
        }
   }

    /// <summary>
    /// Abstract definition of the outline tree node.  The node class must
    /// be derived to make specific outline trees.
    /// </summary>
    public abstract class TreeOutlineNode
    {
        public IList<Attribute> _attributes;
        private string _displayText;
        private ObservableCollection<TreeOutlineNode> _children = new ObservableCollection<TreeOutlineNode>();
        protected string _value;
        /// <summary>
        /// Holds tooltip text
        /// </summary>
        public string _tooltip;
        /// <summary>
        /// Holds the background color, if we want it to come from the app
        /// </summary>
        public Brush _background;
        /// <summary>
        /// true if this node has any attributes.
        /// </summary>
        public bool _hasAttributes;
        /// <summary>
        /// The parent node of this node.  If null, this node is the Root node.
        /// </summary>
        public TreeOutlineNode _parent;
        private bool _hasChildren;
        /// <summary>
        /// Number of parents away from the Compilation unit ( used by treectonrol display)
        /// </summary>
        private int _depth;
        /// <summary>
        /// true i, this item has parse errors
        /// </summary>
        public bool _itemHasParseErrors;
        /// <summary>
        /// true if this node's attributes are expanded, false otherwise.
        /// </summary>
        public bool _areAttributesExpanded;
        /// <summary>
        /// true if treeviewitem is expanded
        /// </summary>
        public bool _isExpanded;
        /// <summary>
        /// true if treeviewitem is selected
        /// </summary>
        public bool _isSelected;
        /// <summary>
        /// Reference to the tree controller 
        /// </summary>
        public TreeOutlineController treeOutlineController;

        public TreeOutlineNode()
        {
            _attributes = new List<Attribute>();
            _parent = null;
            _displayText = "";
            _value = "";
            _hasAttributes = false;
            _itemHasParseErrors = false;
            _areAttributesExpanded = false;
            _isExpanded = false;
            _isSelected = false;
        }
        public IList<Attribute> Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }
        public virtual string DisplayText
        {
            get { return _displayText; }
            set { _displayText = value; }
        }

        public System.Xml.XmlNodeType Type { get; set; }

        /// <summary>
        /// Converts the node value into a display name that shows XML type
        /// </summary>
        public virtual string Value
        {
            get
            {
                // Text, comment and processing-instruction nodes always show a fixed label. Their
                // stored value is kept but is not returned here.
                if (Type == System.Xml.XmlNodeType.Text)
                {
                    return "Text";
                }
                else if (Type == System.Xml.XmlNodeType.Comment)
                {
                    return "Comment";
                }
                else if (Type == System.Xml.XmlNodeType.ProcessingInstruction)
                {
                    return "Processing Instruction";
                }
                return _value;
            }
            set { _value = value; }
        }
        /// <summary>
        /// the tooltip for this tree node
        /// </summary>
        public string Tooltip
        {
            get 
            {
                // An empty tooltip falls back to the stored raw value, not the label from Value. A
                // null tooltip stays null.
                if(_tooltip != null && _tooltip.Equals(""))
                    return _value;
                return _tooltip; 
            }
            set { _tooltip = value; }
        }
        /// <summary>
        /// The background color for this tree node
        /// </summary>
        public Brush Background
        {
            get { return _background; }
            set
            {
                _background = value;
                OnPropertyChanged("Background");
            }
        }
        public bool HasAttributes { get; set; }
        public TreeOutlineNode Parent { get { return _parent; } set { _parent = value; } }

        public bool HasChildren
        {
            get
            {
                // Recomputed from Children on every read; a value given to the setter lasts only
                // until the next read.
                if (Children != null && Children.Count != 0)
                    _hasChildren = true;
                else
                    _hasChildren = false;
                return _hasChildren;
            }
            set
            {
                if (value != _hasChildren)
                {
                    _hasChildren = value;
                }
            }
        }

        public int Depth
        {
            get
            {
                // Counts steps through Parent: the root is 0 and its direct children are 1.
                int depth = 0;
                for (TreeOutlineNode parent = this; parent.Parent != null; parent = parent.Parent)
                    depth++;
                _depth = depth;
                return _depth;
            }
        }
        /// <summary>
        /// Method to determine if this node has parse  errors
        /// </summary>
        public bool ItemHasParseErrors
        {
            get
            {
                return _itemHasParseErrors;
            }
            set
            {
                if (value != _itemHasParseErrors)
                {
                    _itemHasParseErrors = value;
                    OnPropertyChanged("ItemHasParseErrors");
                }
            }
        }

        public bool AreAttributesExpanded
        {
            get { return _areAttributesExpanded; }
            set
            {
                if (value != _areAttributesExpanded)
                {
                    _areAttributesExpanded = value;
                    OnPropertyChanged("AreAttributesExpanded");
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root "CompilationUnit"
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public ObservableCollection<TreeOutlineNode> Children
        {
            get { return _children; }
            set { _children = value; }
        }

        /// <summary>
        /// An event to trigger change notification on properties
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when a property on this object is modified so that listeners can update
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public abstract class Attribute
    {
        protected TreeOutlineNode treeNode;
        protected string _name = "";
        protected string _value = "";

        public virtual string Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }
        public virtual string Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }

        public override string ToString()
        {
            // Example: name "id" and value "5" give "id = 5".
            return _name + " = " + _value;
        }
    }

    public class TreeOutlineViewModel
    {
        private ReadOnlyCollection<TreeOutlineNode> _allElementsExceptCU;

        private readonly TreeOutlineNode _rootNode;
        public TreeOutlineNode _cachedNode;

        public TreeOutlineNode RootNode
        {
            get { return _rootNode; }
        }

        public TreeOutlineNode CachedNode
        {
            get { return _cachedNode; }
            set { _cachedNode = value; }
        }

        public TreeOutlineViewModel(TreeOutlineNode rootNode)
        {
            _rootNode = rootNode;
            // ReadOnlyCollection wraps the root's Children rather than copying them, so later
            // changes to that collection show up here. The root itself is never displayed.
            _allElementsExceptCU = new ReadOnlyCollection<TreeOutlineNode>(_rootNode.Children);
            if (_rootNode.HasChildren)
            {
                // The first top-level node starts expanded. A null rootNode makes this constructor
                // throw.
                _rootNode.Children[0].IsExpanded = true;
            }
        }

        public ReadOnlyCollection<TreeOutlineNode> DisplayRoot
        {
            get { return _allElementsExceptCU; }
            set { _allElementsExceptCU = value; } 
        }
    }
}
