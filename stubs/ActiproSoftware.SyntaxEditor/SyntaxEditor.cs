// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System;
using System.Windows.Controls;
using ActiproSoftware.Text.Implementation;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    public enum SelectionModes
    {
        ContinuousStream
    }

    /// <summary>
    /// The code-view editor control: a document, a caret and a selection. This stand-in draws
    /// nothing.
    /// </summary>
    public class SyntaxEditor : Control
    {
        public SyntaxEditor()
        {
            Document = new TextDocument();
            Caret = new EditorCaret(this);
            ActiveView = new EditorView(this);
            Document.TextChanged += OnDocumentTextChanged;
        }

        /// <summary>
        /// Raised whenever the caret or the selection moves.
        /// </summary>
        public event EventHandler SelectionChanged;

        public TextDocument Document { get; private set; }

        public EditorCaret Caret { get; private set; }

        public IEditorView ActiveView { get; private set; }

        internal int SelectionAnchorOffset { get; private set; }

        internal int CaretOffset { get; private set; }

        /// <summary>
        /// Selects from anchorOffset to caretOffset, both kept within the text, and leaves the
        /// caret at caretOffset.
        /// </summary>
        internal void Select(int anchorOffset, int caretOffset)
        {
            int length = Document.CurrentSnapshot.SnapshotRange.Length;
            anchorOffset = Math.Max(0, Math.Min(anchorOffset, length));
            caretOffset = Math.Max(0, Math.Min(caretOffset, length));
            if (anchorOffset != SelectionAnchorOffset || caretOffset != CaretOffset)
            {
                SelectionAnchorOffset = anchorOffset;
                CaretOffset = caretOffset;
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, EventArgs.Empty);
                }
            }
        }

        private void OnDocumentTextChanged(object sender, EventArgs e)
        {
            Select(SelectionAnchorOffset, CaretOffset);
        }
    }

    public class EditorCaret
    {
        private readonly SyntaxEditor editor;

        internal EditorCaret(SyntaxEditor editor)
        {
            this.editor = editor;
        }

        /// <summary>
        /// Setting it moves the caret and leaves nothing selected.
        /// </summary>
        public int Offset
        {
            get { return editor.CaretOffset; }
            set { editor.Select(value, value); }
        }
    }

    public interface IEditorView
    {
        SyntaxEditor SyntaxEditor { get; }

        EditorSelection Selection { get; }

        EditorScroller Scroller { get; }
    }

    internal class EditorView : IEditorView
    {
        internal EditorView(SyntaxEditor editor)
        {
            SyntaxEditor = editor;
            Selection = new EditorSelection(editor);
            Scroller = new EditorScroller();
        }

        public SyntaxEditor SyntaxEditor { get; private set; }

        public EditorSelection Selection { get; private set; }

        public EditorScroller Scroller { get; private set; }
    }

    public class EditorSelection
    {
        private readonly SyntaxEditor editor;

        internal EditorSelection(SyntaxEditor editor)
        {
            this.editor = editor;
        }

        /// <summary>
        /// Where the selection starts; the caret is at its other end.
        /// </summary>
        public int AnchorOffset
        {
            get { return editor.SelectionAnchorOffset; }
        }

        /// <summary>
        /// Selects length characters from offset, backwards when length is negative, and leaves
        /// the caret at offset + length.
        /// </summary>
        public void SelectRange(int offset, int length, SelectionModes mode)
        {
            editor.Select(offset, offset + length);
        }
    }

    public class EditorScroller
    {
        /// <summary>
        /// Scrolling is drawing, which this stand-in does not do: it does nothing.
        /// </summary>
        public void ScrollLineToVisibleMiddle()
        {
        }
    }
}
