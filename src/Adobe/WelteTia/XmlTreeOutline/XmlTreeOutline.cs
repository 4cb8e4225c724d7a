using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Languages.Xml;
using ActiproSoftware.Text.Languages.Xml.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using System.Windows.Interop;
using FMWpfControls;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace Adobe.WelteTia.XmlTreeOutline
{
    /// <summary>
    /// Abstract Controller of the app
    /// </summary>
    public abstract class TreeOutlineController
    {
        /// <summary>
        /// Reference to the model of the app.
        /// </summary>
        public IEditor Editor { get; set; }

        public TreeOutlineViewModel TreeViewModel { get; set; }

        public TreeOutlineViewModel TreeViewSearchModel { get; set; }

        /// <summary>
        /// flag to denote whether to sync with the editor
        /// </summary>
        public bool shouldSyncToEditor;

        /// <summary>
        /// denotes whether the editor needs to be reinstantiated from the editor
        /// due to changes in the editor
        /// this flag is read by the calling app
        /// </summary>
        public bool dirtyFlag;

        protected bool changeTreeViewSelection = true;

        protected bool changeEditorViewSelection = true;

        private bool bringToViewRequest = false;    // flag set when focus should change to the tree

        /// <summary>
        /// Constructor
        /// </summary>
        public TreeOutlineController()
        {
            shouldSyncToEditor = true;
            // Starts dirty, so the calling app reads the editor at least once.
            dirtyFlag = true;
        }

        public bool IsEditorDirty() {
            return dirtyFlag;
        }

        public void SetEditorDirty(bool val)
        {
            dirtyFlag = val;
        }

        public void EnableEditorViewSelectionChange(bool what)
        {
            changeEditorViewSelection = what;
        }

        public bool ChangeEditorViewSelection()
        {
            return changeEditorViewSelection;
        }

        public void EnableTreeViewSelectionChange(bool what)
        {
            changeTreeViewSelection = what;
        }

        public bool ChangeTreeViewSelection()
        {
            return changeTreeViewSelection;
        }

        public void EnableBringToViewRequest(bool what)
        {
            bringToViewRequest = what;
        }

        public bool BringToViewRequestAllowed()
        {
            return bringToViewRequest;
        }

        /// <summary>
        /// Check to see if this controller is capable of syncing between this editor and the tree
        /// </summary>
        /// <param name="editor"></param>
        /// <returns></returns>
        public abstract bool CheckIsControllerForEditor(IEditor editor);

        /// <summary>
        /// Synchs selection of the tree node with the editor
        /// </summary>
        /// <param name="treeNode"></param>
        public abstract void ProcessTreeNodeSelectionOnItem(TreeOutlineNode treeNode);

        /// <summary>
        /// Synchs selection of the tree node with the editor
        /// </summary>
        /// <param name="treeNode"></param>
        public abstract void ProcessDoubleClickOnItem(TreeOutlineNode treeNode);

        /// <summary>
        /// Synchs a drag-drop of the selected tree node in the tree with the editor
        /// </summary>
        /// <param name="treeNode"></param>
        public abstract void ProcessTreeNodeDrop(TreeOutlineNode selectedNode, TreeOutlineNode targetNode, DragDropAction action);

        /// <summary>
        /// Returns true if there is a node selected.
        /// </summary>
        /// <returns></returns>
        public abstract bool IsAnyNodeSelected();

        /// <summary>
        /// drag drop action enumeration
        /// </summary>
        public enum DragDropAction
        {
            Move,
            Copy,
            ReorderUp,
            ReorderDown
        }
    }

    /// <summary>
    /// Controller class for the outline tree app
    /// </summary>
    public class XmlOutlineTreeController : TreeOutlineController
    {
        /// <summary>
        /// Reference to the tree object
        /// </summary>
        public XmlOutlineTree OutlineTree { get; set; }

        /// <summary>
        /// Explicit Constructor
        /// </summary>
        /// <param name="outlineTree"></param>
        public XmlOutlineTreeController(XmlEditor editor, XmlOutlineTree outlineTree)
        {
            Editor = editor;
            OutlineTree = outlineTree;
            TreeViewModel = null;
            TreeViewSearchModel = null;

            shouldSyncToEditor = true;
            dirtyFlag = true;
            // Unlike the base class defaults, both selection-change flags start off here.
            changeTreeViewSelection = false;
            changeEditorViewSelection = false;
        }


        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="controller"></param>
        public XmlOutlineTreeController(XmlOutlineTreeController controller)
        {
            // bringToViewRequest is private to the base class and is not copied, so a copy starts
            // with it false.
            Editor = controller.Editor;
            OutlineTree = controller.OutlineTree;
            TreeViewModel = controller.TreeViewModel;
            TreeViewSearchModel = controller.TreeViewSearchModel;

            shouldSyncToEditor = controller.shouldSyncToEditor;
            dirtyFlag = controller.dirtyFlag;
            changeTreeViewSelection = controller.changeTreeViewSelection;
            changeEditorViewSelection = controller.changeEditorViewSelection;
        }

        /// <summary>
        /// Returns a node from the tree based on a document offset
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public XmlOutlineTreeNode FindNodeByOffset(int offset)
        {
            // Returns null when the tree is empty, or when only the root covers the offset. So an
            // offset can never select the root itself.
            XmlOutlineTreeNode current = null;

            if (TreeViewModel.RootNode != null)
                current = (XmlOutlineTreeNode)TreeViewModel.RootNode; //grab the root

            if (current == null)
                return null; //nothing in the tree, return null

            //search for deepest ancestor that contains the target node in its range
            if (offset < current.StartOffset || offset > current.EndOffset)
            {
                current = current.GetFirstAncestorByOffset(offset);
            }

            if (current == null) //didn't find it, return current
                return current;

            //search the children of current for a node that contains the target node in its range.
            current = current.SearchWithinByOffset(offset);
            if (current == TreeViewModel.RootNode) //if the root node is the only node that contains the target, return null
                current = null;

            return current;
        }

        public override bool CheckIsControllerForEditor(IEditor editor)
        {
            if (this != null && Editor == editor)
            {
                return true;
            }
            return false;
        }

        public override void ProcessTreeNodeSelectionOnItem(TreeOutlineNode treeNode)
        {
            XmlOutlineTreeNode node = (XmlOutlineTreeNode)treeNode;

            // The negative length in SelectRange selects backward from EndOffset. This covers the
            // whole node and leaves the caret at StartOffset.
            if (node != null)  // null IS valid
            {
                if (ChangeEditorViewSelection())
                {
                    // Tree-driven selection is turned off before the editor selection moves.
                    // Editor-driven selection is turned back on when this method exits, even if
                    // the node is null.
                    EnableTreeViewSelectionChange(false);
                    // jump to where this item is in the text editor panel (do NOT give focus to the text editor panel)
                    (Editor as XmlEditor).ActiveView.Selection.SelectRange(node.EndOffset, node.StartOffset - node.EndOffset, SelectionModes.ContinuousStream);
                    (Editor as XmlEditor).ActiveView.Scroller.ScrollLineToVisibleMiddle();                 }
            }
            EnableEditorViewSelectionChange(true);
        }

        public override void ProcessDoubleClickOnItem(TreeOutlineNode treeNode)
        {
            XmlOutlineTreeNode node = (XmlOutlineTreeNode)treeNode;

            // A collapsed node that has children leaves the caret where it is.
            if (node == null || (node.HasChildren == true && node.IsExpanded == false))
                return; 

            EnableTreeViewSelectionChange(false);
            // Move edit cursor to item in the text editor panel and move focus there
            int insertOffset = node.StartOffset;

            if (string.IsNullOrEmpty(node.DisplayText))
            {
                string nodeText = (Editor as XmlEditor).Document.CurrentSnapshot.GetText(LineTerminator.Newline).Substring(insertOffset);
                if (!string.IsNullOrEmpty(nodeText))
                {
                    if (node.Type == XmlNodeType.Element)
                    {
                        // The caret goes just past the open tag's '>' only when that '>' comes
                        // before any "/>". Example: "<a x="1"><b/></a>" has '>' at 8 and "/>" at
                        // 11, so the caret lands at StartOffset + 9. In "<a/>" the "/>" at 2 comes
                        // first, so the caret stays at StartOffset.
                        int closingStartOffset = nodeText.IndexOf('>');
                        int closingEndOffset = nodeText.IndexOf("/>");
                        if (closingStartOffset != -1 && (closingEndOffset == -1 || closingEndOffset > closingStartOffset))
                            insertOffset += closingStartOffset + 1;
                    }
                    else if (node.Type == XmlNodeType.Comment) {
                        // Skips the 4 characters of the comment's opening marker.
                        insertOffset += 4;
                    }
                    else if (node.Type == XmlNodeType.ProcessingInstruction)
                    {
                        // Skips the 2 characters of the processing instruction's opening marker.
                        insertOffset += 2;
                    }
                }
            }
            else
            {
                // Nodes with display text put the caret at that text rather than inside the tag.
                insertOffset = node.DisplayTextStartOffset;
            }

            (Editor as XmlEditor).Caret.Offset = insertOffset;
            Keyboard.Focus((Editor as XmlEditor));
        }

        /// <summary>
        /// Method to get the xpath from treeviewitem node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public string GetPathFromNode(TreeOutlineNode node)
        {
            // Builds the path from the node up to the "CompilationUnit" node, which is left out.
            // Example: b under a under CompilationUnit gives "/a/b", and the CompilationUnit node
            // itself gives "". Text, comment and processing-instruction nodes contribute their
            // fixed labels from Value.
            if (node == null)
                return null;
            string result = "";
            while (node != null && node.Value != "CompilationUnit")
            {
                result = "/" + node.Value + result ; // push front
                node = node.Parent;
            }
            return result;
        }

        /// <summary>
        /// Replaces the text with the offset, deleteLength, and insertText and applies the text change.
        /// </summary>
        /// <param name="textChange"></param>
        /// <param name="offset"></param>
        /// <param name="deleteLength"></param>
        /// <param name="insertText"></param>
        public void ReplaceTextInTextChange(ITextChange textChange, int offset, int deleteLength, string insertText)
        {
            // A negative offset or length, or null text, is silently skipped. The rest of the text
            // change still goes ahead.
            if (offset >= 0 && deleteLength >= 0 && insertText != null)
            {
                textChange.ReplaceText(offset, deleteLength, insertText);
            }
        }

        public void DeleteTextAndWhiteSpacesForElementInEditor(XmlOutlineTreeNode node, int startOffset, int endOffset, ITextChange textChange)
        {
            // The node must have a parent: the parent's tag offsets mark the gap when there is no
            // sibling on that side.
            XmlOutlineTreeNode parent = (XmlOutlineTreeNode)node.Parent;
            XmlOutlineTreeNode prevSibling = node.GetPreviousSibling();
            XmlOutlineTreeNode nextSibling = node.GetNextSibling();
            // Delete whitespace and text after the element
            if (nextSibling != null)
            {
                // The three deletions run from the highest offset to the lowest: the gap after,
                // then the element, then the gap before. Each one is still computed from the
                // original offsets.
                ReplaceTextInTextChange(textChange, node.EndOffset, nextSibling.StartOffset - node.EndOffset,"");
            }
            else
            {
                ReplaceTextInTextChange(textChange, node.EndOffset, parent.CloseTagStartOffset - node.EndOffset, "");
            }
            // Delete the element text
            ReplaceTextInTextChange(textChange, startOffset, endOffset - startOffset, "");
            // Delete whitespace and text before element
            if (prevSibling != null)
            {
                // Example: in "<p><a/> <b/></p>", deleting b removes the empty gap before "</p>",
                // then "<b/>", then the single space after "<a/>".
                ReplaceTextInTextChange(textChange, prevSibling.EndOffset, node.StartOffset - prevSibling.EndOffset, "");
            }
            else
            {
                ReplaceTextInTextChange(textChange, parent.OpenTagEndOffset, node.StartOffset - parent.OpenTagEndOffset, "");
            }
        }

        public void InsertTextAtDropTargetOffset(XmlOutlineTreeNode targetItem, ITextChange textChange, DragDropAction action, string text)
        {
            // Copy, and any other unlisted action, inserts just after the target's open tag,
            // making the text the target's first child.
            int insertOffset = targetItem.OpenTagEndOffset;
            switch (action) {
                case DragDropAction.Move:
                    insertOffset = targetItem.OpenTagEndOffset;
                    break;
                case DragDropAction.ReorderUp:
                    insertOffset = targetItem.StartOffset;
                    break;
                case DragDropAction.ReorderDown:
                    insertOffset = targetItem.EndOffset;
                    break;
            }

            ReplaceTextInTextChange(textChange, insertOffset, 0, text);
        }

        /// <summary>
        /// Drops the node into target node
        /// Four types of actions are possible
        /// move - move selectedNode to insert at top of target list of children
        /// copy - duplicate selectedNode text to insert at top of target list of children
        /// reorder up - move selectedNode before the target node
        /// reorder down - move selectedNode after the target node
        /// update tree UI afterwards
        /// </summary>
        /// <param name="selectedNode"></param>
        /// <param name="targetNode"></param>
        /// <param name="action"></param>
        public override void ProcessTreeNodeDrop(TreeOutlineNode selectedNode, TreeOutlineNode targetNode, DragDropAction action)
        {
            XmlOutlineTreeNode sourceItem = (XmlOutlineTreeNode)selectedNode;
            XmlOutlineTreeNode targetItem = (XmlOutlineTreeNode)targetNode;

            // Dropping a node onto itself, or onto any node that starts at the same offset, does
            // nothing.
            if (sourceItem.StartOffset == targetItem.StartOffset)
                return;

            try
            {
                // Syncing stays off while the document is rewritten. The finally block turns it
                // back on even when the drop throws.
                shouldSyncToEditor = false;

                string text = GetTextFromEditor(sourceItem.StartOffset, sourceItem.EndOffset - sourceItem.StartOffset);

                // The source text is read before any edit, so the copy or move carries the element
                // exactly as it is now.
                ITextChange textChange = (Editor as XmlEditor).Document.CreateTextChange(TextChangeTypes.Replace);

                if (action == DragDropAction.Copy)
                {
                    ReplaceTextInTextChange(textChange, targetItem.OpenTagEndOffset, 0, text);
                    // now add a duplicate of the source node to the target node own children
                    // collection; the source node stays under its own parent
                    targetItem.Children.Add(TreeOutlineFactory.CreateTreeOutlineNodeDuplicateWithoutChildren(this, sourceItem, targetItem));
                }
                else
                {
                    // Both branches queue the edit at the higher offset first. Every offset here
                    // is read before any edit, so changing the later text first keeps the lower
                    // offsets pointing at the same characters.
                    if (sourceItem.StartOffset > targetItem.StartOffset)
                    {
                        DeleteTextAndWhiteSpacesForElementInEditor(sourceItem, sourceItem.StartOffset, sourceItem.EndOffset, textChange);
                        // Example: the source is at 40..60 and the target starts at 10. The source
                        // text is deleted first, then it is inserted near 10, and the offsets
                        // around 10 are still valid.
                        InsertTextAtDropTargetOffset(targetItem, textChange, action, text);
                    }
                    else if (sourceItem.StartOffset < targetItem.StartOffset)
                    {
                        InsertTextAtDropTargetOffset(targetItem, textChange, action, text);
                        DeleteTextAndWhiteSpacesForElementInEditor(sourceItem, sourceItem.StartOffset, sourceItem.EndOffset, textChange);
                    }
                    // Update the tree collections as needed
                    sourceItem.Parent.Children.Remove(sourceItem);
                    targetItem.Children.Add(sourceItem);
                }
                // All queued edits are applied as one change. Only after that is the document
                // reformatted.
                textChange.Apply();
                PrettyPrint();

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                shouldSyncToEditor = true;
            }
        }

        /// <summary>
        /// Wrapper to get text from the editor
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public string GetTextFromEditor(int startOffset, int length)
        {
            // Returns null when the range is outside the current snapshot.
            try
            {
                return (Editor as XmlEditor).Document.CurrentSnapshot.GetSubstring(startOffset, length);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Wrapper to insert text in the editor based on the startOffset
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="text"></param>
        public void InsertTextInEditor(int startOffset, string text)
        {
            try
            {
                (Editor as XmlEditor).Document.InsertText(TextChangeTypes.Typing, startOffset, text);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Wrapper to delete text in the editor based on the startOffset and endoffset
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="endOffset"></param>
        public void DeleteTextInEditor(int startOffset, int endOffset)
        {
            try
            {
                (Editor as XmlEditor).Document.DeleteText(TextChangeTypes.Delete, startOffset, endOffset - startOffset);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Wrapper to replace text in the editor based on the startOffset and endoffset, and insert text
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="endOffset"></param>
        public void ReplaceTextInEditor(int startOffset, int endOffset, string text)
        {
            try
            {
                (Editor as XmlEditor).Document.ReplaceText(TextChangeTypes.Replace, startOffset, endOffset - startOffset, text);
            }
            catch (Exception ex)
            {
            }
        }

        public void PrettyPrint()
        {
            try
            {
                int length = (Editor as XmlEditor).Document.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline).Length;
                // Only documents of up to 10000 characters are reformatted, with each line break
                // counted as two. Larger ones, and any formatter failure, leave the text as it is.
                if (length <= 10000)
                {
                    (Editor as XmlEditor).Document.Language.GetTextFormatter().Format((Editor as XmlEditor).Document.CurrentSnapshot.SnapshotRange);
                }
            }
            catch(Exception ex)
            {
            }
        }

        public void UndoCommandHandler()
        {
            try
            {
                if ((Editor as XmlEditor).Document.UndoHistory.CanUndo)
                {
                    (Editor as XmlEditor).Document.UndoHistory.Undo();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void RedoCommandHandler()
        {
            try
            {
                if ((Editor as XmlEditor).Document.UndoHistory.CanRedo)
                {
                    (Editor as XmlEditor).Document.UndoHistory.Redo();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void CutCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                // If GetTextFromEditor returns null, Clipboard.SetText throws before anything is
                // deleted. The catch then ends the cut silently.
                Clipboard.SetText(GetTextFromEditor(curr.StartOffset, curr.EndOffset - curr.StartOffset));

                ITextChange textChange = (Editor as XmlEditor).Document.CreateTextChange(TextChangeTypes.Replace);
                DeleteTextAndWhiteSpacesForElementInEditor(curr, curr.StartOffset, curr.EndOffset, textChange);
                textChange.Apply();
                PrettyPrint();
            }
            catch (Exception ex)
            {
            }
        }

        public void CopyCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                Clipboard.SetText(GetTextFromEditor(curr.StartOffset, curr.EndOffset - curr.StartOffset));
            }
            catch (Exception ex)
            {
            }
        }

        public void InsertBeforeCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;
                // The popup is placed at the screen position of the selected item's top-left
                // corner. Without a selected item the call throws and no popup opens.
                Point outlinePoint = this.OutlineTree.GetCurrentlySelectedTreeviewItem().PointToScreen(new Point(0, 0));

                (Editor as XmlEditor).Caret.Offset = curr.StartOffset;
                ShowInsertElementPopup(outlinePoint);
            }
            catch (Exception ex)
            {
            }
        }

        public void InsertAfterCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;
                // The caret offset set next is where OnPopupClosed later inserts the chosen
                // elements.
                Point outlinePoint = this.OutlineTree.GetCurrentlySelectedTreeviewItem().PointToScreen(new Point(0, 0));

                (Editor as XmlEditor).Caret.Offset = curr.EndOffset;
                ShowInsertElementPopup(outlinePoint);
            }
            catch (Exception ex)
            {
            }
        }

        public void PasteCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                string text = Clipboard.GetText();
                // Replaces the node's whole range with the clipboard text.
                ReplaceTextInEditor(curr.StartOffset, curr.EndOffset, text);
                PrettyPrint();
            }
            catch (Exception ex)
            {
            }
        }

        public void PasteBeforeCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                string text = Clipboard.GetText();
                InsertTextInEditor(curr.StartOffset, text);
                PrettyPrint();
            }
            catch (Exception ex)
            {
            }
        }

        public void PasteAfterCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                string text = Clipboard.GetText();
                InsertTextInEditor(curr.EndOffset, text);
                PrettyPrint();
            }
            catch (Exception ex)
            {
            }
        }

        public void DeleteCommandHandler(TreeOutlineNode node)
        {
            try
            {
                XmlOutlineTreeNode curr = node as XmlOutlineTreeNode;

                ITextChange textChange = (Editor as XmlEditor).Document.CreateTextChange(TextChangeTypes.Replace);
                DeleteTextAndWhiteSpacesForElementInEditor(curr, curr.StartOffset, curr.EndOffset, textChange);
                textChange.Apply();
                PrettyPrint();
            }
            catch (Exception ex)
            {
            }
        }

        public override bool IsAnyNodeSelected()
        {
            try
            {
                // Returns false both when nothing is selected and when the item's DataContext is
                // not a node.
                if (this.OutlineTree.GetCurrentlySelectedTreeviewItem().DataContext is XmlOutlineTreeNode) 
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        public bool IsUndoCommandEnabled()
        {
            return (Editor as XmlEditor).Document.UndoHistory.CanUndo;
        }

        public bool IsRedoCommandEnabled()
        {
            return (Editor as XmlEditor).Document.UndoHistory.CanRedo;
        }

        public bool IsCutCommandEnabled()
        {
            return true;
        }

        public bool IsCopyCommandEnabled()
        {
            return true;
        }

        public bool IsInsertBeforeCommandEnabled()
        {
            return true;
        }

        public bool IsInsertAfterCommandEnabled()
        {
            return true;
        }

        public bool IsPasteCommandEnabled()
        {
            string text = Clipboard.GetText();
            // Clipboard.GetText returns an empty string when there is no text, so both null and
            // empty disable paste.
            if (text == null || text == "")
                return false;
            return true;
        }

        public bool IsPasteBeforeCommandEnabled()
        {
            return IsPasteCommandEnabled();
        }

        public bool IsPasteAfterCommandEnabled()
        {
            return IsPasteCommandEnabled();
        }

        public bool IsDeleteCommandEnabled()
        {
            return true;
        }

        public void ShowInsertElementPopup(Point pt)
        {
            try
            {
                FMPopupMenu fMPopupMenu = PopupFactory.Get(1, 0d, 0d, false) as FMPopupMenu;
                HwndSource parentHwndSource = PresentationSource.FromVisual(OutlineTree) as HwndSource;
                HwndSourceParameters hwndSourceParams = new HwndSourceParameters();
                hwndSourceParams.SetPosition((int)pt.X, (int)pt.Y);
                hwndSourceParams.ParentWindow = parentHwndSource.Handle;
                HwndSource hwndSrc = new HwndSource(hwndSourceParams);
                hwndSrc.RootVisual = fMPopupMenu;

                IFMPopupMenuHandler myImpl = new FMPopupMenuHandlerImpl
                {
                    Editor = Editor,
                    fMPopupMenu = fMPopupMenu,
                    controller = this,
                };
                fMPopupMenu.SetFMPopupMenuHandler(myImpl);

                Popup popup = fMPopupMenu.FindName("OuterPopup") as Popup;
                popup.StaysOpen = false;
                popup.IsOpen = true;
                popup.Closed += (myImpl as FMPopupMenuHandlerImpl).OnPopupClosed;
                popup.Closed += (sender, e) => hwndSrc.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        public class FMPopupMenuHandlerImpl : IFMPopupMenuHandler
        {
            public XmlOutlineTreeController controller;
            public IEditor Editor;
            public FMPopupMenu fMPopupMenu;

            public void GetExpandedList(string parent, ref List<FMTreeNode> myAL)
            {
                try
                {
                    var myProvider = new XmlCompletionProvider();
                    // The completion items come from the active view's current caret position.
                    Dictionary<string, ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.ICompletionItem> items = myProvider.GetCompletionList((Editor as XmlEditor).ActiveView);
                    FMTreeNode node;
                    // An empty parent marks the top level; only then does the list get the heading
                    // label as its first entry.
                    if (parent == "")
                    {
                        node = new FMTreeNode((controller.TreeViewModel as XmlOutlineTreeViewModel).InsertElementLabelStr, "", FMTreeNodeType.NonExpandableNoCheckBox, FMTreeNodeIconType.None);
                        myAL.Add(node);
                    }
                    foreach (KeyValuePair<string, ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.ICompletionItem> pair in items)
                    {
                        string value = pair.Key;
                        if (value != "!--") // exclude comment tag since we will automatically insert comment markers
                        {
                            node = new FMTreeNode(value, "", FMTreeNodeType.ExpandableWithCheckBox, FMTreeNodeIconType.None);
                            myAL.Add(node);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            public void OnPopupClosed(object sender, EventArgs e)
            {
                try
                {
                    ITextChange tc = (Editor as XmlEditor).Document.CreateTextChange(TextChangeTypes.Typing);
                    foreach (string s in fMPopupMenu.GetActionItems())
                    {
                        // Each chosen name becomes an empty element pair, for example
                        // "<item></item>". All of them go into one text change, applied at once.
                        // If nothing was chosen, an empty change is applied and the document is
                        // still reformatted.
                        string sWithMarkers = "<" + s + "></" + s + ">";
                        tc.InsertText((Editor as XmlEditor).Caret.Offset, sWithMarkers);
                    }
                    tc.Apply();
                    controller.PrettyPrint();
                }
                catch (Exception ex)
                {
                }
            }
        }
    }

}
