// Stand-in for FMWpfControls, the maker's own WPF popup controls, which are not served anywhere.
// Written from the calls that XmlOutlineTree makes.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FMWpfControls
{
    public enum FMTreeNodeType
    {
        NonExpandableNoCheckBox,
        ExpandableWithCheckBox
    }

    public enum FMTreeNodeIconType
    {
        None
    }

    /// <summary>
    /// One entry of a popup menu. This stand-in shows neither the value nor the icon.
    /// </summary>
    public class FMTreeNode
    {
        public FMTreeNode(string name, string value, FMTreeNodeType type, FMTreeNodeIconType icon)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public FMTreeNodeType Type { get; private set; }
    }

    /// <summary>
    /// Gives a popup menu its entries.
    /// </summary>
    public interface IFMPopupMenuHandler
    {
        void GetExpandedList(string parent, ref List<FMTreeNode> list);
    }

    public static class PopupFactory
    {
        /// <summary>
        /// Returns a new FMPopupMenu for kind 1, the one kind this stand-in has, and null for any
        /// other. The other arguments are not used here: the caller places the menu itself.
        /// </summary>
        public static UserControl Get(int kind, double x, double y, bool option)
        {
            return kind == 1 ? new FMPopupMenu() : null;
        }
    }

    /// <summary>
    /// A popup, named "OuterPopup" in this control's name scope, that lists a heading for each
    /// NonExpandableNoCheckBox entry and a check box for each ExpandableWithCheckBox entry.
    /// </summary>
    public class FMPopupMenu : UserControl
    {
        private readonly StackPanel entries = new StackPanel();
        private readonly List<CheckBox> checkBoxes = new List<CheckBox>();

        public FMPopupMenu()
        {
            Popup popup = new Popup
            {
                Child = new Border
                {
                    Background = SystemColors.MenuBrush,
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4),
                    Child = entries
                }
            };
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("OuterPopup", popup);
            Content = popup;
        }

        /// <summary>
        /// Fills the menu with the handler's top-level entries.
        /// </summary>
        public void SetFMPopupMenuHandler(IFMPopupMenuHandler handler)
        {
            List<FMTreeNode> list = new List<FMTreeNode>();
            handler.GetExpandedList("", ref list);
            entries.Children.Clear();
            checkBoxes.Clear();
            foreach (FMTreeNode node in list)
            {
                // A TextBlock keeps an '_' in the name from being taken as an access key.
                TextBlock label = new TextBlock { Text = node.Name };
                if (node.Type == FMTreeNodeType.ExpandableWithCheckBox)
                {
                    CheckBox checkBox = new CheckBox { Content = label, Tag = node.Name };
                    checkBoxes.Add(checkBox);
                    entries.Children.Add(checkBox);
                }
                else
                {
                    label.FontWeight = FontWeights.Bold;
                    entries.Children.Add(label);
                }
            }
        }

        /// <summary>
        /// Returns the names of the checked boxes, in their order.
        /// </summary>
        public List<string> GetActionItems()
        {
            return checkBoxes.Where(checkBox => checkBox.IsChecked == true).Select(checkBox => (string)checkBox.Tag).ToList();
        }
    }
}
