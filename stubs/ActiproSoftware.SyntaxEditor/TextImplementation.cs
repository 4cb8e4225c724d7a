// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System;
using System.Collections.Generic;

namespace ActiproSoftware.Text.Implementation
{
    /// <summary>
    /// The text that an editor shows, with its undo history and, when it has a language, the
    /// parse data of its current text.
    /// </summary>
    public class TextDocument
    {
        private ISyntaxLanguage language;

        public TextDocument()
        {
            UndoHistory = new UndoHistory(this);
            SetCurrentText("");
        }

        /// <summary>
        /// Raised after every change of the text: an applied change, an undo, a redo or SetText.
        /// The text has been parsed again by then.
        /// </summary>
        public event EventHandler TextChanged;

        public ITextSnapshot CurrentSnapshot { get; private set; }

        /// <summary>
        /// What the language made of the current text; null while the document has no language.
        /// </summary>
        public object ParseData { get; private set; }

        /// <summary>
        /// Setting a language parses the current text with it.
        /// </summary>
        public ISyntaxLanguage Language
        {
            get
            {
                return language;
            }
            set
            {
                language = value;
                ParseCurrentText();
            }
        }

        public UndoHistory UndoHistory { get; private set; }

        /// <summary>
        /// Loads a whole new text: its line breaks become "\n" and the undo history is emptied.
        /// </summary>
        public void SetText(string text)
        {
            UndoHistory.Clear();
            SetCurrentText(NormalizeLineBreaks(text));
        }

        public ITextChange CreateTextChange(TextChangeTypes type)
        {
            return new TextChange(this);
        }

        public void InsertText(TextChangeTypes type, int offset, string text)
        {
            ReplaceText(type, offset, 0, text);
        }

        public void DeleteText(TextChangeTypes type, int offset, int length)
        {
            ReplaceText(type, offset, length, "");
        }

        public void ReplaceText(TextChangeTypes type, int offset, int length, string text)
        {
            ITextChange change = CreateTextChange(type);
            change.ReplaceText(offset, length, text);
            change.Apply();
        }

        internal static string NormalizeLineBreaks(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Makes text the current text as one undo step. A change that leaves the text as it was
        /// is no step and raises no event.
        /// </summary>
        internal void ApplyText(string text)
        {
            string before = CurrentSnapshot.GetText(LineTerminator.Newline);
            if (text != before)
            {
                UndoHistory.Record(before, text);
                SetCurrentText(text);
            }
        }

        internal void SetCurrentText(string text)
        {
            CurrentSnapshot = new TextSnapshot(this, text);
            ParseCurrentText();
            if (TextChanged != null)
            {
                TextChanged(this, EventArgs.Empty);
            }
        }

        private void ParseCurrentText()
        {
            ParseData = language != null ? language.Parse(CurrentSnapshot) : null;
        }
    }

    public class TextSnapshot : ITextSnapshot
    {
        private readonly string text;
        private readonly List<int> lineStartOffsets = new List<int> { 0 };

        internal TextSnapshot(TextDocument document, string text)
        {
            Document = document;
            this.text = text;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lineStartOffsets.Add(i + 1);
                }
            }
            Lines = Array.AsReadOnly(text.Split('\n'));
        }

        public TextDocument Document { get; private set; }

        public IList<string> Lines { get; private set; }

        public TextSnapshotRange SnapshotRange
        {
            get { return new TextSnapshotRange(this, 0, text.Length); }
        }

        public string GetSubstring(int offset, int length)
        {
            return text.Substring(offset, length);
        }

        public string GetText(LineTerminator lineTerminator)
        {
            return lineTerminator == LineTerminator.CarriageReturnNewline ? text.Replace("\n", "\r\n") : text;
        }

        public int PositionToOffset(TextPosition position)
        {
            return lineStartOffsets[position.Line] + position.Character;
        }

        public TextPosition OffsetToPosition(int offset)
        {
            int line = lineStartOffsets.BinarySearch(offset);
            if (line < 0)
            {
                line = ~line - 1;
            }
            return new TextPosition(line, offset - lineStartOffsets[line]);
        }
    }

    public class TextChange : ITextChange
    {
        private readonly TextDocument document;
        private readonly List<Tuple<int, int, string>> operations = new List<Tuple<int, int, string>>();

        internal TextChange(TextDocument document)
        {
            this.document = document;
        }

        public void ReplaceText(int offset, int length, string text)
        {
            operations.Add(Tuple.Create(offset, length, TextDocument.NormalizeLineBreaks(text)));
        }

        public void InsertText(int offset, string text)
        {
            ReplaceText(offset, 0, text);
        }

        /// <summary>
        /// An operation outside the text throws ArgumentOutOfRangeException, and then nothing is
        /// applied.
        /// </summary>
        public void Apply()
        {
            string text = document.CurrentSnapshot.GetText(LineTerminator.Newline);
            foreach (Tuple<int, int, string> operation in operations)
            {
                text = text.Remove(operation.Item1, operation.Item2).Insert(operation.Item1, operation.Item3);
            }
            document.ApplyText(text);
        }
    }

    /// <summary>
    /// Each step keeps the text before and after it.
    /// </summary>
    public class UndoHistory
    {
        private readonly TextDocument document;
        private readonly Stack<Tuple<string, string>> undoSteps = new Stack<Tuple<string, string>>();
        private readonly Stack<Tuple<string, string>> redoSteps = new Stack<Tuple<string, string>>();

        internal UndoHistory(TextDocument document)
        {
            this.document = document;
        }

        public bool CanUndo
        {
            get { return undoSteps.Count > 0; }
        }

        public bool CanRedo
        {
            get { return redoSteps.Count > 0; }
        }

        /// <summary>
        /// Brings back the text before the last step.
        /// </summary>
        public void Undo()
        {
            Tuple<string, string> step = undoSteps.Pop();
            redoSteps.Push(step);
            document.SetCurrentText(step.Item1);
        }

        /// <summary>
        /// Brings back the text after the last step undone.
        /// </summary>
        public void Redo()
        {
            Tuple<string, string> step = redoSteps.Pop();
            undoSteps.Push(step);
            document.SetCurrentText(step.Item2);
        }

        /// <summary>
        /// A new step clears what could be redone.
        /// </summary>
        internal void Record(string before, string after)
        {
            undoSteps.Push(Tuple.Create(before, after));
            redoSteps.Clear();
        }

        internal void Clear()
        {
            undoSteps.Clear();
            redoSteps.Clear();
        }
    }
}
