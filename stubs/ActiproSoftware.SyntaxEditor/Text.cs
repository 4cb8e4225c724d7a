// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System.Collections.Generic;
using ActiproSoftware.Text.Implementation;

namespace ActiproSoftware.Text
{
    /// <summary>
    /// Kinds of text change. The document keeps no record of the kind.
    /// </summary>
    public enum TextChangeTypes
    {
        Typing,
        Delete,
        Replace
    }

    /// <summary>
    /// The line break that ITextSnapshot.GetText puts at the end of each line.
    /// </summary>
    public enum LineTerminator
    {
        /// <summary>
        /// "\n", as the document stores it.
        /// </summary>
        Newline,
        /// <summary>
        /// "\r\n".
        /// </summary>
        CarriageReturnNewline
    }

    /// <summary>
    /// A zero-based line and character in a snapshot.
    /// </summary>
    public struct TextPosition
    {
        public TextPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; }

        public int Character { get; }
    }

    /// <summary>
    /// The positions of the first character of a range and of the one just past it.
    /// </summary>
    public struct TextPositionRange
    {
        public TextPositionRange(TextPosition startPosition, TextPosition endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public TextPosition StartPosition { get; }

        public TextPosition EndPosition { get; }
    }

    /// <summary>
    /// The offsets [StartOffset, EndOffset) of one snapshot.
    /// </summary>
    public struct TextSnapshotRange
    {
        public TextSnapshotRange(ITextSnapshot snapshot, int startOffset, int endOffset)
        {
            Snapshot = snapshot;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public ITextSnapshot Snapshot { get; }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public int Length
        {
            get { return EndOffset - StartOffset; }
        }
    }

    /// <summary>
    /// The text of a document as it was at one moment. It never changes; a change of the document
    /// makes a new snapshot. A line break is stored as '\n', one character.
    /// </summary>
    public interface ITextSnapshot
    {
        /// <summary>
        /// The document this snapshot was taken of.
        /// </summary>
        TextDocument Document { get; }

        /// <summary>
        /// The lines' texts, without their line breaks.
        /// </summary>
        IList<string> Lines { get; }

        /// <summary>
        /// The whole text.
        /// </summary>
        TextSnapshotRange SnapshotRange { get; }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a range outside the text.
        /// </summary>
        string GetSubstring(int offset, int length);

        string GetText(LineTerminator lineTerminator);

        int PositionToOffset(TextPosition position);

        TextPosition OffsetToPosition(int offset);
    }

    /// <summary>
    /// Operations queued on a document and applied together.
    /// </summary>
    public interface ITextChange
    {
        void ReplaceText(int offset, int length, string text);

        void InsertText(int offset, string text);

        /// <summary>
        /// Applies the operations in the order queued, each to the text as the one before left
        /// it, as one change and one undo step.
        /// </summary>
        void Apply();
    }

    /// <summary>
    /// What a document's language does with its text.
    /// </summary>
    public interface ISyntaxLanguage
    {
        /// <summary>
        /// Returns the parse data of the snapshot's text.
        /// </summary>
        object Parse(ITextSnapshot snapshot);

        ITextFormatter GetTextFormatter();
    }

    public interface ITextFormatter
    {
        /// <summary>
        /// Re-indents the text of the range in its document, as one change and one undo step.
        /// </summary>
        void Format(TextSnapshotRange range);
    }
}
