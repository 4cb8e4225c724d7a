/*
 * Shows an XML editor's document as an outline tree in a WPF control, and adds a search filter,
 * context-menu editing commands and drag-and-drop of elements. Controllers are kept per editor in
 * a static list that every instance of the control shares. SyncToEditor finds or creates the
 * controller for the active editor. When that controller is flagged dirty, it rebuilds the model
 * through the factory's builder and, if the search box holds text, also builds a filtered copy. It
 * then binds one of the two models as the tree's DataContext. Caret offsets are mapped to nodes
 * through FindNodeByOffset, which drives selection sync, breadcrumbs and parse-error flags. While
 * a node's text box has keyboard focus, shouldSyncToEditor is off, so rebuilds wait until focus
 * leaves and then catch up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Adobe.WelteTia.XmlTreeOutline
{
    /// <summary>
    /// Interaction logic for XmlOutlineTree.xaml
    /// </summary>
    public partial class XmlOutlineTree : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so every instance of this control shares it. Lookups by editor or by view model
        /// scan it linearly and take the first match.
        /// </summary>
        public static List<TreeOutlineController> treeOutlineControllerList = new List<TreeOutlineController>();
        /// <summary>
        /// Controller of the editor this instance currently shows. It is null until the first
        /// SyncToEditor, and most handlers do nothing while it is null.
        /// </summary>
        private TreeOutlineController treeOutlineController;
        /// <summary>
        /// Set by OnTreeNodeSelected. The context-menu commands and the Enter key act on its
        /// DataContext node.
        /// </summary>
        private TreeViewItem currentlySelectedTreeViewItem;
        /// <summary>
        /// Position of the last left-button press, in tree coordinates. TreeView_MouseMove measures
        /// the drag distance from this point.
        /// </summary>
        private Point _lastMouseDown;
        /// <summary>
        /// Set true just before a drag starts and reset only when DoDragDrop throws.
        /// TreeView_PreviewQueryContinueDrag cancels the drag while it is false.
        /// </summary>
        private bool _continueDragDrop = false;
        /// <summary>
        /// Last search text the timer handler acted on. When a tick finds the same text, it skips
        /// filtering again.
        /// </summary>
        private string saveSearchText = "";

        public static TreeOutlineController FindController(IEditor editor)
        {
            // Compares by reference and returns null when no controller belongs to the editor.
            return XmlOutlineTree.treeOutlineControllerList.Find(entry => entry.Editor == editor);
        }

        public static TreeOutlineController FindController(TreeOutlineViewModel viewModel)
        {
            return XmlOutlineTree.treeOutlineControllerList.Find(entry => entry.TreeViewModel == viewModel);
        }

        public static void AddTreeOutlineControllerToList(TreeOutlineController controller)
        {
            XmlOutlineTree.treeOutlineControllerList.Add(controller);
        }

        public static void RemoveTreeOutlineControllerFromList(TreeOutlineController controller)
        {
            // A controller that is not in the list, including null, leaves the list unchanged.
            XmlOutlineTree.treeOutlineControllerList.Remove(controller);
        }

        public XmlOutlineTree()
        {
            InitializeComponent();
            // Passing true for handledEventsToo means selections already handled by the tree items
            // still reach OnTreeNodeSelected.
            this.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler(OnTreeNodeSelected), true);
            this.treeView.Items.Clear();
            this.currentlySelectedTreeViewItem = null;
            this.treeOutlineController = null;
        }

        public void EditorEventHandler(object sender, EditorEventArgs e)
        {
            // Only the Closed event is acted on; every other editor event is ignored.
            if (e.EditorEvent == EditorEvents.Closed)
            {
                RemoveEditor(sender as IEditor);
            }
        }

        public void RemoveEditor(IEditor editor)
        {
            // Only the shared list is changed. The instance field keeps its reference until a
            // later SyncToEditor replaces it.
            XmlOutlineTree.RemoveTreeOutlineControllerFromList(XmlOutlineTree.FindController(editor));
            return;
        }

        public List<Tuple<int, int, string>> GetBreadCrumbs(IEditor editor)
        {
            List<Tuple<int, int, string>> breadcrumbs = new List<Tuple<int,int,string>>();
            // The editor is expected to be an XmlEditor, since the caret is read straight from the
            // cast result.
            SyntaxEditor syntaxEditor = editor as XmlEditor;
            int caretOffset = syntaxEditor.Caret.Offset;
            // A caret at offset 0 returns an empty list without searching.
            if (caretOffset > 0)
            {
                if (this.treeOutlineController != null)
                {
                    XmlOutlineTreeNode node;
                    XmlOutlineTreeController controller = this.treeOutlineController as XmlOutlineTreeController;
                    node = controller.FindNodeByOffset(caretOffset);
                    // Walks from the innermost node at the caret toward the root and stops before
                    // the node with no Parent, so the top node is never included. The list is
                    // ordered innermost first. For example, if the caret is inside b in top > a >
                    // b, the result is [b, a].
                    while (node != null && node.Parent != null)
                    {
                        breadcrumbs.Add(new Tuple<int,int,string>(node.StartOffset, node.EndOffset, node.Value));
                        // A parent that is not an XmlOutlineTreeNode becomes null and ends the
                        // walk.
                        node = node.Parent as XmlOutlineTreeNode;
                    }
                }
            }
            return breadcrumbs;
        }

        /// <summary>
        /// Update based on editor content
        /// </summary>
        /// <param name="editor"></param>
        public void SyncToEditor(IEditor editor)
        {
            TreeOutlineController treeOutlineController = null;
            bool shouldFilterBasedOnText = false;
            // Fast path: reuse the field when it already serves this editor. Otherwise take
            // whatever the shared list holds for the editor, which may be null, and store that.
            if (this.treeOutlineController != null && this.treeOutlineController.CheckIsControllerForEditor(editor))
            {
                treeOutlineController = this.treeOutlineController;
            }
            else
            {
                treeOutlineController = XmlOutlineTree.FindController(editor);
                this.treeOutlineController = treeOutlineController;
            }
            // The model is rebuilt only when the editor has no controller yet or its controller is
            // flagged dirty. In every other case the existing models are simply rebound below.
            if (treeOutlineController == null || treeOutlineController.IsEditorDirty() == true)
            {
                if (treeOutlineController == null)
                {
                    // Registering the new controller in the shared list lets MarkDirty,
                    // FindController and later syncs find it.
                    treeOutlineController = TreeOutlineFactory.CreateTreeOutlineController(editor, this);
                    XmlOutlineTree.AddTreeOutlineControllerToList(treeOutlineController);
                    this.treeOutlineController = treeOutlineController;
                }
                // While a node's text box is being edited, this call neither rebuilds nor rebinds.
                // The dirty flag stays set, so the lost-focus handlers can run the sync again
                // later.
                if (treeOutlineController.shouldSyncToEditor == false)
                {
                    return;
                }
                TreeOutlineBuilder builder = TreeOutlineFactory.CreateTreeOutlineBuilder(treeOutlineController);
                TreeOutlineNode rootOutlineNode = null;
                try
                {
                    // If the builder throws, the dirty flag is not cleared, so the next sync tries
                    // the build again.
                    rootOutlineNode = builder.CreateTreeOutline();
                }
                catch (Exception)
                {
                    // After a switch of editor the tree must not keep showing the previous
                    // editor's model: it shows this controller's old model, or nothing.
                    if (this.treeView.DataContext != treeOutlineController.TreeViewModel && this.treeView.DataContext != treeOutlineController.TreeViewSearchModel)
                        this.treeView.DataContext = treeOutlineController.TreeViewModel;
                    return;
                }
                // The full model is always built from the fresh root, even when a filtered copy is
                // shown.
                TreeOutlineViewModel treeViewModel = new XmlOutlineTreeViewModel(rootOutlineNode);
                // A root with no children gets the same model for both roles, and no filtering is
                // done.
                if (rootOutlineNode.Children.Count > 0)
                {
                    try
                    {
                        string filterText = this.SearchTextBox.Text;
                        if (filterText != "")
                        {
                            // The search text is lowercased once, and node text is lowercased in
                            // ShouldAddNodeToSearchModel, so matching ignores case.
                            TreeOutlineNode destRootNode = FilterTreeViewBasedOnText(rootOutlineNode, filterText.ToLower());
                            if (destRootNode != null)
                            {
                                treeOutlineController.TreeViewSearchModel = new XmlOutlineTreeViewModel(destRootNode);
                                shouldFilterBasedOnText = true;
                            }
                            else
                            {
                                // The filter returned no copy, so the search model falls back to
                                // the full model.
                                treeOutlineController.TreeViewSearchModel = treeViewModel;
                            }
                        }
                        else
                        {
                            treeOutlineController.TreeViewSearchModel = treeViewModel;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // If filtering throws, the exception is swallowed and the search model keeps
                    // its previous value; the full model is still stored here.
                    treeOutlineController.TreeViewModel = treeViewModel;
                 }
                else
                {
                    treeOutlineController.TreeViewSearchModel = treeViewModel;
                    treeOutlineController.TreeViewModel = treeViewModel;
                }
                // The dirty flag is cleared only after both models have been assigned.
                treeOutlineController.SetEditorDirty(false);
            }
            this.treeOutlineController = treeOutlineController;
            // Editor-view selection changes are switched off just before the DataContext swap and
            // on again right after it; the pair must stay around the assignment.
            treeOutlineController.EnableEditorViewSelectionChange(false);
            SetTreeVirutalization(shouldFilterBasedOnText);
            // The filtered copy is shown only when a non-empty search produced one in this same
            // call. When no rebuild ran, shouldFilterBasedOnText stays false and the full model is
            // bound even if the search box holds text.
            this.treeView.DataContext = shouldFilterBasedOnText ? treeOutlineController.TreeViewSearchModel : treeOutlineController.TreeViewModel;
            treeOutlineController.EnableEditorViewSelectionChange(true);
            // Selection is synced to the caret only after the new DataContext is in place.
            UpdateTreeViewNodeSelection(editor);
            if (treeOutlineController.TreeViewModel != null)
            {
                // Error flags are applied on every sync, not only after a rebuild.
                ShowValidationErrorsOnTree(editor);
            }
        }

        /// <summary>
        /// Sets the flag on the bound model and on both of the controller's models, so whichever
        /// one is bound later agrees with it. Each of these models is expected to be an
        /// XmlOutlineTreeViewModel.
        /// </summary>
        public void SetTreeVirutalization(bool IsVirtualizing)
        {
            if (this.treeView.DataContext != null)
            {
                (this.treeView.DataContext as XmlOutlineTreeViewModel).IsVirtualizing = IsVirtualizing;
            }
            if (this.treeOutlineController != null)
            {
                if (this.treeOutlineController.TreeViewModel != null)
                {
                    (this.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsVirtualizing = IsVirtualizing;
                }
                if (this.treeOutlineController.TreeViewSearchModel != null)
                {
                    (this.treeOutlineController.TreeViewSearchModel as XmlOutlineTreeViewModel).IsVirtualizing = IsVirtualizing;
                }
            }
        }

        /// <summary>
        /// Mark the editor dirty so it can be updated on next sync to UI.
        /// </summary>
        /// <param name="editor">editor instance</param>
        public void MarkDirty(IEditor editor)
        {
            // Uses the same lookup as SyncToEditor but does not store the result in the field. An
            // editor with no controller is ignored.
            TreeOutlineController treeOutlineController = null;
            if (this.treeOutlineController != null && this.treeOutlineController.CheckIsControllerForEditor(editor))
            {
                treeOutlineController = this.treeOutlineController;
            }
            else
            {
                treeOutlineController = XmlOutlineTree.FindController(editor);
            }
            if (treeOutlineController != null)
            {
                treeOutlineController.SetEditorDirty(true);
            }
        }

        /// <summary>
        /// Clear dirty indicator on the editor 
        /// </summary>
        /// <param name="editor">editor instance</param>
        public void ClearDirty(IEditor editor)
        {
            // Mirrors MarkDirty. Clearing the flag means the next SyncToEditor rebinds without
            // rebuilding.
            TreeOutlineController treeOutlineController = null;
            if (this.treeOutlineController != null && this.treeOutlineController.CheckIsControllerForEditor(editor))
            {
                treeOutlineController = this.treeOutlineController;
            }
            else
            {
                treeOutlineController = XmlOutlineTree.FindController(editor);
            }
            if (treeOutlineController != null)
            {
                treeOutlineController.SetEditorDirty(false);
            }
            return;
        }

        public void Clear()
        {
            // Virtualization is switched off before the DataContext is cleared. The controller
            // field is kept, so CurrentEditorIs still reports the last editor.
            SetTreeVirutalization(false);
            this.treeView.DataContext = null;
        }

        /// <summary>
        /// Check if this editor is showing now
        /// </summary>
        /// <param name="editor">instance to check for</param>
        /// <returns></returns>
        public bool CurrentEditorIs(IEditor editor)
        {
            // Before the first sync there is no controller, so no editor counts as current.
            if (this.treeOutlineController == null)
            {
                return false;
            }
            else
            {
                return this.treeOutlineController.Editor == editor;
            }
        }

        /// <summary>
        /// Update the treeview selection based on the content position in the editor.
        /// </summary>
        /// <param name="editor">editor instance</param>
        /// <returns>String with path to currently selected node.</returns>
        public string UpdateTreeViewNodeSelection(IEditor editor)
        {
            // The editor must be an XmlEditor. A caret at offset 0, or no controller, returns null
            // and leaves the selection unchanged.
            XmlEditor sEditor = editor as XmlEditor;
            string nodePath = null;
            int caretOffset = sEditor.Caret.Offset;
            if (caretOffset > 0)
            {
                if (this.treeOutlineController != null)
                {
                    XmlOutlineTreeNode nearestNode;
                    XmlOutlineTreeController controller = this.treeOutlineController as XmlOutlineTreeController;
                    nearestNode = controller.FindNodeByOffset(caretOffset);
                    // The path is taken before the null check, so it is returned even when no node
                    // lies at the caret.
                    nodePath = controller.GetPathFromNode(nearestNode);
                    if (nearestNode != null)
                    {
                        // The controller decides whether the tree selection may follow the caret
                        // right now.
                        if (this.treeOutlineController.ChangeTreeViewSelection())
                        {
                            this.treeOutlineController.EnableEditorViewSelectionChange(false);
                            if (nearestNode.IsSelected == false)
                            {
                                nearestNode.IsSelected = true;
                            }
                            if (nearestNode.Parent != null)
                            {
                                TreeOutlineNode parent = nearestNode.Parent;
                                // Expands ancestors upward and stops at the first one that is
                                // already expanded. For example, with a collapsed parent and an
                                // expanded grandparent, only the parent is expanded.
                                while ((parent != null) && (parent.IsExpanded == false))
                                {
                                    parent.IsExpanded = true;
                                    parent = parent.Parent;
                                }
                            }
                        }
                    }
                    else
                    {
                        // When no node lies at the caret, the previously selected node is
                        // deselected and the remembered item is forgotten.
                        if (currentlySelectedTreeViewItem != null)
                        {
                            if (this.treeOutlineController.ChangeTreeViewSelection())
                            {
                                XmlOutlineTreeNode node = this.currentlySelectedTreeViewItem.DataContext as XmlOutlineTreeNode;
                                if (node != null)
                                {
                                    node.IsSelected = false;
                                }
                                this.currentlySelectedTreeViewItem = null;
                            }
                        }
                    }
                    // Runs whenever a controller exists and the caret is past offset 0, whichever
                    // branch ran above.
                    this.treeOutlineController.EnableTreeViewSelectionChange(true);
                }
            }
            return nodePath;
        }

        /// <summary>
        /// Read parse errors from the editor and flag the items with errors 
        /// </summary>
        /// <param name="editor"></param>
        private void ShowValidationErrorsOnTree(IEditor editor)
        {
            XmlEditor sEditor = editor as XmlEditor;
            // Only parse data that exposes errors is used. Otherwise the tree is left unflagged.
            IParseErrorProvider provider = sEditor.Document.ParseData as IParseErrorProvider;
            if (provider != null && this.treeOutlineController != null)
            {
                // Positions are converted against the snapshot the errors were parsed from,
                // falling back to the current text.
                ITextSnapshot snapshot = provider.Snapshot ?? sEditor.Document.CurrentSnapshot;
                if (provider.Errors!=null)
                {
                    foreach (IParseError error in provider.Errors)
                    {
                        int lineIndex = error.PositionRange.StartPosition.Line;
                        // Errors with a negative line are skipped.
                        if (lineIndex >= 0)
                        {
                            // Errors that end beyond the snapshot's last line are skipped, which
                            // keeps PositionToOffset within the text.
                            if (error.PositionRange.EndPosition.Line < snapshot.Lines.Count)
                            {
                                int offset = snapshot.PositionToOffset(error.PositionRange.StartPosition);
                                XmlOutlineTreeNode nearestNode;
                                XmlOutlineTreeController controller = this.treeOutlineController as XmlOutlineTreeController;
                                nearestNode = controller.FindNodeByOffset(offset);
                                if (nearestNode != null)
                                {
                                    // When several errors map to the same node, the last error's
                                    // description becomes the tooltip. This method only sets
                                    // flags; it never clears them.
                                    nearestNode.ItemHasParseErrors = true;
                                    nearestNode.Tooltip = error.Description;
                                }
                            }
                        }
                    }
                }
            }
            return;
        }

        private void OnTreeNodeSelected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the TreeViewItem that became selected, including items selected by
            // setting IsSelected on the model.
            TreeViewItem tvi = e.OriginalSource as TreeViewItem;
            if (tvi != null && treeOutlineController != null)
            {
                currentlySelectedTreeViewItem = tvi;
                
                // Grants a single bring-into-view. treeView_RequestBringIntoView lets this request
                // through and then withdraws the permission.
                this.treeOutlineController.EnableBringToViewRequest(true);
                currentlySelectedTreeViewItem.BringIntoView();

                TreeOutlineNode tView = tvi.DataContext as TreeOutlineNode;
                try
                {
                    // Exceptions from the controller are swallowed, so a failing selection does
                    // not propagate.
                    treeOutlineController.ProcessTreeNodeSelectionOnItem(tView);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void treeView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            return;
        }

        private void treeView_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Requests are blocked unless a selection has just granted one. That keeps other
            // bring-into-view requests from scrolling the tree.
            if (!this.treeOutlineController.BringToViewRequestAllowed())
            {
                e.Handled = true;
                return;
            }
            // The permission is used up, so the next request is blocked until another selection
            // grants it.
            this.treeOutlineController.EnableBringToViewRequest(false);
        }


        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender is the item under the pointer. It gets focus before its context menu is
            // filled in.
            TreeViewItem tvItem = sender as TreeViewItem;
            if (tvItem != null)
            {
                try
                {
                    tvItem.Focus();
                    XmlOutlineTreeNode tvNode = tvItem.DataContext as XmlOutlineTreeNode;
                    if (tvNode != null)
                    {
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsUndoCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsUndoCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsRedoCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsRedoCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsCutCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsCutCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsCopyCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsCopyCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsInsertBeforeCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsInsertBeforeCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsInsertAfterCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsInsertAfterCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsPasteCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsPasteCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsPasteBeforeCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsPasteBeforeCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsPasteAfterCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsPasteAfterCommandEnabled();
                        (tvNode.treeOutlineController.TreeViewModel as XmlOutlineTreeViewModel).IsDeleteCommandEnabled = (this.treeOutlineController as XmlOutlineTreeController).IsDeleteCommandEnabled();
                    }
                }
                catch (Exception ex)
                {
                    e.Handled = false;
                }
            }
            // This runs after the catch as well, so the event always ends handled.
            e.Handled = true;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnTreeNodeDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem tvItem = sender as TreeViewItem;
            // Only an item that is already selected reacts, and only when a controller exists.
            if ((tvItem == null) || !tvItem.IsSelected || (this.treeOutlineController == null))
            {
                return;
            }
            TreeOutlineNode tvNode = tvItem.DataContext as TreeOutlineNode;
            try
            {
                // Controller exceptions are swallowed.
                this.treeOutlineController.ProcessDoubleClickOnItem(tvNode);
            }
            catch (Exception ex)
            {
            }
            // The event is marked handled only when the controller was called; the early return
            // leaves it unhandled.
            e.Handled = true;

        }

        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key;

            if (currentlySelectedTreeViewItem != null)
            {
                // Enter on the remembered item does the same as a double-click.
                if ( key == Key.Enter || key == Key.Return)
                {
                    if (this.treeOutlineController != null)
                    {
                        try
                        {
                            this.treeOutlineController.ProcessDoubleClickOnItem(currentlySelectedTreeViewItem.DataContext as TreeOutlineNode);
                        }
                        catch (Exception ex)
                        {
                        }
                        e.Handled = true;
                    }
                }
            }
        }

        public TreeViewItem GetCurrentlySelectedTreeviewItem()
        {
            return currentlySelectedTreeViewItem;
        }
        /// <summary>
        /// Handlers attribute value in textbox control
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.treeOutlineController != null)
            {
                // Editing a node's display text pauses rebuilds, so the model under the text box
                // is not replaced while it is being typed in.
                this.treeOutlineController.shouldSyncToEditor = false;
            }
        }
        /// <summary>
        /// Handle attribute value changed event in textbox control
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.treeOutlineController != null)
            {
                // Syncing is resumed, and edits made in the editor in the meantime are caught up
                // at once.
                this.treeOutlineController.shouldSyncToEditor = true;
                if (this.treeOutlineController.IsEditorDirty())
                {
                    SyncToEditor(treeOutlineController.Editor);
                }
            }
        }


        private void AttributeValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.treeOutlineController != null)
            {
                this.treeOutlineController.shouldSyncToEditor = false;
            }
        }

        private void AttributeValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.treeOutlineController != null)
            {
                // The binding updates only on LostFocus, which comes after this handler; the typed
                // text is pushed now, while syncing is still off, so the Value setter writes it
                // into the editor.
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                // Syncing is switched back on only after the pushed value has been written.
                this.treeOutlineController.shouldSyncToEditor = true;
                if (this.treeOutlineController.IsEditorDirty())
                {
                    SyncToEditor(treeOutlineController.Editor);
                }
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            // Left and Right scroll the caret's character rectangle into view. Failures are
            // ignored.
            if (key == Key.Left || key == Key.Right)
            {
                try
                {
                    TextBox tb = sender as TextBox;
                    Rect rect = tb.GetRectFromCharacterIndex(tb.CaretIndex);
                    tb.BringIntoView(rect);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.treeOutlineController != null)
            {
                // While the editor is dirty, the bound nodes do not yet reflect the editor's
                // changes, so clicks into node text boxes are swallowed.
                if (this.treeOutlineController.IsEditorDirty())
                {
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// Drag and drop support
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button records a start point for dragging.
            if (e.ChangedButton == MouseButton.Left)
                this._lastMouseDown = e.GetPosition(this.treeView);
        }

        private void TreeView_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this.treeView);

                // A drag starts only after the pointer moves strictly more than the system minimum
                // drag distance on either axis.
                if ((Math.Abs(currentPosition.X - this._lastMouseDown.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                    (Math.Abs(currentPosition.Y - this._lastMouseDown.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    // No drag begins while text editing has paused syncing.
                    if ((this.treeOutlineController != null) && (this.treeOutlineController.shouldSyncToEditor == true))
                    {
                        TreeOutlineNode node = null;
                        try
                        {
                            // The item under the pointer is found by walking up the visual tree
                            // from Mouse.DirectlyOver. Its Header holds the model node.
                            TreeViewItem treeViewItem = GetNearestContainer(Mouse.DirectlyOver as UIElement);
                            if (treeViewItem != null)
                            {
                                node = treeViewItem.Header as TreeOutlineNode;
                            }
                        }
                        catch (Exception ex)
                        {
                            node = null;
                        }

                        if (node != null)
                        {
                            if (node.Parent != null)
                            {
                                // Only an element whose parent is also an element can be dragged,
                                // so the node directly under a non-element parent stays fixed.
                                if (node.Type == XmlNodeType.Element && node.Parent.Type == XmlNodeType.Element)
                                {
                                    try
                                    {
                                        this._continueDragDrop = true;
                                        // The format key "DataFormat" must match the key read in
                                        // TreeView_Drop and TreeView_DragEnter.
                                        DataObject data = new DataObject("DataFormat", node);
                                        // DoDragDrop returns only when the drag ends in a drop or
                                        // a cancel.
                                        DragDrop.DoDragDrop(this.treeView, data, DragDropEffects.Copy | DragDropEffects.Move);
                                    }
                                    catch (Exception ex)
                                    {
                                        this._continueDragDrop = false;
                                    }
                                }
                            }
                        }
                    }
                }
                // A pressed left button always marks the move as handled, even when no drag
                // started.
                e.Handled = true;
            }
        }

        private TreeViewItem GetNearestContainer(UIElement element)
        {
            // Each step takes the visual parent. The walk ends at the first TreeViewItem, or with
            // null when a parent is not a UIElement.
            TreeViewItem container = element as TreeViewItem;
            while ((container == null) && (element != null))
            {
                element = System.Windows.Media.VisualTreeHelper.GetParent(element) as UIElement;
                container = element as TreeViewItem;
            }

            return container;
        }

        private void TreeView_Drop(object sender, DragEventArgs e)
        {
            // Effects stays None on every path; the move or copy itself is done by the controller.
            e.Effects = DragDropEffects.None;

            TreeViewItem item = GetNearestContainer(e.OriginalSource as UIElement);
            if (item != null)
            {
                TreeOutlineNode sourceNode = e.Data.GetData("DataFormat") as TreeOutlineNode;
                TreeOutlineNode targetNode = item.Header as TreeOutlineNode;

                // A drop onto the node itself, or onto its current parent, is ignored.
                if ((sourceNode != null) && (targetNode != null) && !targetNode.Children.Contains(sourceNode))
                {
                    if (sourceNode != targetNode)
                    {
                        try
                        {
                            TreeOutlineController.DragDropAction ACTION = TreeOutlineController.DragDropAction.Move;
                            // The default action is Move, and holding Ctrl makes it Copy.
                            if( (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                            {
                                ACTION = TreeOutlineController.DragDropAction.Copy;
                            }
                            // Siblings under the same parent are reordered unless Shift forces
                            // Move. The Ctrl choice does not apply here. For example, with an item
                            // 20 high, a drop at Y 8 gives ReorderUp and a drop at Y 10 gives
                            // ReorderDown, since 10 is not below 10.
                            if (targetNode.Parent == sourceNode.Parent)
                            {
                                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                                    ACTION = TreeOutlineController.DragDropAction.Move;
                                else if (e.GetPosition(item).Y < item.RenderSize.Height / 2)
                                    ACTION = TreeOutlineController.DragDropAction.ReorderUp;
                                else
                                    ACTION = TreeOutlineController.DragDropAction.ReorderDown;
                            }

                            if (this.treeOutlineController != null)
                            {
                                // Exceptions from the controller are swallowed.
                                this.treeOutlineController.ProcessTreeNodeDrop(sourceNode, targetNode, ACTION);

                            }
                        }
                        catch (Exception ex)
                        {
                            // Ignore the exception
                        }

                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Static, so instances share it. It holds the nodes highlighted during a drag, and
        /// TreeView_DragLeave resets them. The same node may be added more than once, which is
        /// harmless because the reset sets the same brush on each.
        /// </summary>
        private static List<TreeOutlineNode> TreeViewColoredNodesOnDrag = new List<TreeOutlineNode>();

        /// <summary>
        /// Get Previous Node in the same tree hierarchy.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private TreeOutlineNode GetNearestSiblingAbove(TreeOutlineNode node)
        {
            // A node with no parent throws inside the try and gives null.
            try
            {
                TreeOutlineNode retVal = null;
                TreeOutlineNode parentNode = node.Parent;
                int currentChildIndex = parentNode.Children.IndexOf(node);
                // A first child (index 0), or an index of -1, gives null.
                if (currentChildIndex > 0)
                {
                    retVal = parentNode.Children[currentChildIndex - 1];
                }
                return retVal;
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// Get Next Node in the same tree hierarchy.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private TreeOutlineNode GetNearestSiblingBelow(TreeOutlineNode node)
        {
            try
            {
                TreeOutlineNode retVal = null;
                TreeOutlineNode parentNode = node.Parent;
                int currentChildIndex = parentNode.Children.IndexOf(node);
                // The last child has no sibling below, so the result is null.
                if (currentChildIndex < parentNode.Children.Count - 1)
                {
                    retVal = parentNode.Children[currentChildIndex + 1];
                }
                return retVal;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private void TreeView_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                TreeViewItem item = GetNearestContainer(e.OriginalSource as UIElement);
                if (item != null)
                {
                    TreeOutlineNode sourceNode = e.Data.GetData("DataFormat") as TreeOutlineNode;
                    TreeOutlineNode targetNode = item.Header as TreeOutlineNode;

                    // Uses the same acceptance tests as TreeView_Drop, so a highlight appears only
                    // where a drop would be acted on.
                    if ((targetNode != null) && (sourceNode != null) && !targetNode.Children.Contains(sourceNode) && sourceNode != targetNode)
                    {
                        TreeOutlineNode siblingNode = null;
                        // The highlight mirrors Drop's reorder choice. For siblings without Shift,
                        // the neighbour on the half under the pointer is highlighted as well as
                        // the target.
                        if ((targetNode.Parent == sourceNode.Parent) && !(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
                        {
                            if (e.GetPosition(item).Y < item.RenderSize.Height / 2)
                            {
                                siblingNode = GetNearestSiblingAbove(targetNode);
                            }
                            else
                            {
                                siblingNode = GetNearestSiblingBelow(targetNode);
                            }
                        }
                        targetNode.Background = System.Windows.Media.Brushes.LightYellow;

                        XmlOutlineTree.TreeViewColoredNodesOnDrag.Add(targetNode);
                        if (siblingNode != null)
                        {
                            siblingNode.Background = System.Windows.Media.Brushes.LightYellow;
                            XmlOutlineTree.TreeViewColoredNodesOnDrag.Add(siblingNode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore
            }
            e.Handled = true;
        }

        private void TreeView_DragLeave(object sender, DragEventArgs e)
        {
            try
            {
                // Every highlighted node is reset to Transparent and the list is emptied.
                if (XmlOutlineTree.TreeViewColoredNodesOnDrag.Count > 0)
                {
                    foreach (TreeOutlineNode node in XmlOutlineTree.TreeViewColoredNodesOnDrag)
                    {
                        node.Background = System.Windows.Media.Brushes.Transparent;
                    }
                    XmlOutlineTree.TreeViewColoredNodesOnDrag.Clear();
                }
            }
            catch (Exception ex)
            {
                // Ignore
            }
            e.Handled = true;
        }



        private void TreeView_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Escape, or a drag that was not started by TreeView_MouseMove, cancels the drag.
            if (System.Windows.Input.Keyboard.IsKeyDown(Key.Escape) || _continueDragDrop == false)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        private void TreeView_ContextMenu_DefaultHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menu = sender as MenuItem;
                // The menu item's Name is the command key, so it must match a case in
                // TreeView_ContextMenu_ExecuteMenuCommand. Any failure, such as a non-MenuItem
                // sender, is swallowed.
                string strMenu = menu.Name.ToString();
                TreeView_ContextMenu_ExecuteMenuCommand(strMenu);
            }
            catch(Exception)
            {
            }
        }

        private void TreeView_ContextMenu_ExecuteMenuCommand(string menuName)
        {
            // Every command except Undo and Redo acts on the remembered item's node and does
            // nothing when no item is remembered.
            TreeOutlineNode targetNode = this.currentlySelectedTreeViewItem != null ? this.currentlySelectedTreeViewItem.DataContext as TreeOutlineNode : null;
            // A name that matches no case does nothing.
            switch (menuName)
            {
                case "UndoMenu":
                    (this.treeOutlineController as XmlOutlineTreeController).UndoCommandHandler();
                    return;
                case "RedoMenu":
                    (this.treeOutlineController as XmlOutlineTreeController).RedoCommandHandler();
                    return;
                case "CutMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).CutCommandHandler(targetNode);
                    }
                    return;

                case "CopyMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).CopyCommandHandler(targetNode);
                    }
                    return;

                case "InsertBeforeMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).InsertBeforeCommandHandler(targetNode);
                    }
                    return;

                case "InsertAfterMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).InsertAfterCommandHandler(targetNode);
                    }
                    return;

                case "PasteMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).PasteCommandHandler(targetNode);
                    }
                    return;
                case "PasteBeforeMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).PasteBeforeCommandHandler(targetNode);
                    }
                    return;
                case "PasteAfterMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).PasteAfterCommandHandler(targetNode);
                    }
                    return;
                case "DeleteMenu":
                    if (targetNode != null)
                    {
                        (this.treeOutlineController as XmlOutlineTreeController).DeleteCommandHandler(targetNode);
                    }
                    return;
            }
        }

        private void UndoCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Routed-command bindings reuse the same switch through the menu names.
            TreeView_ContextMenu_ExecuteMenuCommand("UndoMenu");
       }

        private void RedoCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TreeView_ContextMenu_ExecuteMenuCommand("RedoMenu");
        }

        private void CutCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TreeView_ContextMenu_ExecuteMenuCommand("CutMenu");
        }
        private void CopyCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TreeView_ContextMenu_ExecuteMenuCommand("CopyMenu");
        }
        
        private void PasteCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TreeView_ContextMenu_ExecuteMenuCommand("PasteMenu");
        }

        private void DeleteCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TreeView_ContextMenu_ExecuteMenuCommand("DeleteMenu");
        }

        private void SearchTextBox_Dispatcher(object sender, EventArgs e)
        {
              // The timer is stopped at once, so each timer fires only once.
              DispatcherTimer timer = sender as DispatcherTimer;
              if (timer != null)
              {
                  timer.Stop();
              }
              if (this.treeOutlineController != null)
              {
                  try
                  {
                      bool shouldFilterBasedOnText = false;
                      string filterText = this.SearchTextBox.Text;
                      // Skips the work when the text has not changed since the last tick that
                      // acted.
                      if (filterText == saveSearchText)
                      {
                          return;
                      }
                      saveSearchText = filterText;
                      if (this.treeOutlineController != null)
                      {
                          if (filterText != "")
                          {
                              TreeOutlineNode srcRoot = this.treeOutlineController.TreeViewModel.RootNode;
                              // Filters the full model's root, not the current search model, so
                              // each new search starts from the whole tree.
                              TreeOutlineNode destRoot = FilterTreeViewBasedOnText(srcRoot, filterText.ToLower());
                              // When the filter returns null, the previous search model stays in
                              // place and is bound below.
                              if (destRoot != null)
                              {
                                  this.treeOutlineController.TreeViewSearchModel = new XmlOutlineTreeViewModel(destRoot);
                                  shouldFilterBasedOnText = true;
                              }
                          }
                          else
                          {
                              // Empty text makes the search model the full model again.
                              this.treeOutlineController.TreeViewSearchModel = treeOutlineController.TreeViewModel;
                          }
                          SetTreeVirutalization(shouldFilterBasedOnText);
                          // The search model is bound in both cases; when the text is empty it is
                          // the full model. Virtualization is on only for a filtered copy.
                          // Failures, such as a missing TreeViewModel, are swallowed.
                          this.treeView.DataContext = this.treeOutlineController.TreeViewSearchModel;
                      }
                  }
                  catch (Exception ex)
                  {
                  }
              }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
             // Each text change starts its own one-second timer, and a tick reads the box's text
             // as it is at that moment. For example, typing "ab" quickly starts two timers: the
             // first tick filters on "ab", and the second finds the same text and returns.
             DispatcherTimer dispatch = new DispatcherTimer();
            dispatch.Tick += new EventHandler(SearchTextBox_Dispatcher);
            dispatch.Interval = new System.TimeSpan(0,0,1);
            dispatch.Start();
            return;
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            if( (key == Key.Escape) && (this.treeOutlineController != null))
            {
                try
                {
                    var box = sender as TextBox;
                    // Clearing raises TextChanged, so about a second later the timer handler binds
                    // the full model again.
                    box.Clear();
                }
                catch (Exception ex)
                {
                }
            }
        }

        private TreeOutlineNode FilterTreeViewBasedOnText(TreeOutlineNode rootNode, string text)
        {
            if( (rootNode != null) && rootNode.HasChildren )
            {
                // The copied root starts without children. Every matching descendant, at any
                // depth, is added directly under it, so the result is one level deep. For example,
                // in root > a > b where only b matches, the result is root > b.
                TreeOutlineNode destRoot = TreeOutlineFactory.CreateTreeOutlineNodeDuplicateWithoutChildren(this.treeOutlineController, rootNode, null);
                foreach(TreeOutlineNode childNode in rootNode.Children)
                {
                    FilterTreeViewBasedOnTextHelper(destRoot, childNode, text);
                }

                // With no match, the copied root is still returned and the tree shows it with no
                // children.
                if ( destRoot.Children.Count > 0 )
                {
                    destRoot.HasChildren = true;
                }

                return destRoot;
            }
            return null;
        }

        private Tuple<bool /*should be copied*/, bool /*match in attribute*/> ShouldAddNodeToSearchModel(TreeOutlineNode node, string text)
        {
            bool bShouldBeCopied = false;
            bool bMatch = false;
            // Matching needs a non-null Value. A node matches when its Value or its DisplayText
            // contains the lowercased search text.
            if (node.Value.ToLower().Contains(text) || (node.DisplayText != null && node.DisplayText.ToLower().Contains(text)))
            {
                bShouldBeCopied = true;
            }
            else
            {
                // Attributes are checked only when the node's own text does not match. Item2 is
                // true only for a match found in an attribute's string form.
                if (node.HasAttributes == true)
                {
                    foreach (Attribute attr in node.Attributes)
                    {
                        string xTempString = attr.ToString();
                        if (xTempString.ToLower().Contains(text))
                        {
                            bShouldBeCopied = true;
                            bMatch = true;
                        }
                    }
                }
            }

            return new Tuple<bool, bool>(bShouldBeCopied, bMatch);
        }

        private void FilterTreeViewBasedOnTextHelper(TreeOutlineNode destRoot, TreeOutlineNode node, string text)
        {
            var Ret = ShouldAddNodeToSearchModel(node, text);
            if (Ret.Item1 == true)
            {
                if (Ret.Item2 == true)
                {
                    // AreAttributesExpanded is set on the original node before the duplicate is
                    // made, so the change also stays in the full model.
                    node.AreAttributesExpanded = true;

                }
                destRoot.Children.Add(TreeOutlineFactory.CreateTreeOutlineNodeDuplicateWithoutChildren(this.treeOutlineController, node, destRoot));
            }
            // Recursion goes into the children whether or not this node matched, so matches below
            // a node that does not match are still found.
            if( node.HasChildren )
            {
                foreach(TreeOutlineNode childNode in node.Children)
                {
                    FilterTreeViewBasedOnTextHelper(destRoot, childNode, text);
                }

            }
        }

        private void ClearSearchButtonClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Finds the search box by name within the button's parent Grid. Clearing it raises
                // TextChanged, which later restores the full model.
                Grid parentGrid = (sender as Button).Parent as Grid;
                TextBox searchBox = parentGrid.FindName("SearchTextBox") as TextBox;
                searchBox.Clear();
            }
            catch (Exception ex)
            {
            }

        }

        private void ExpandCollapseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = sender as Button;
                // The button sits inside a tree item. The walk up the visual tree finds that item,
                // and the item's node has its attribute panel toggled.
                TreeViewItem tvItem = GetNearestContainer(btn);
                if (tvItem != null)
                {
                    var tvNode = tvItem.DataContext as TreeOutlineNode;
                    if (tvNode != null)
                    {
                        tvNode.AreAttributesExpanded = !tvNode.AreAttributesExpanded;
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }
    }
}
