// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System.Collections.Generic;

namespace ActiproSoftware.Text.Parsing
{
    /// <summary>
    /// A node of a parsed text. Value names its kind, or holds a name; its span is
    /// [StartOffset, EndOffset).
    /// </summary>
    public interface IAstNode
    {
        string Value { get; }

        int? StartOffset { get; }

        int? EndOffset { get; }

        bool HasChildren { get; }

        IList<IAstNode> Children { get; }
    }

    public interface IParseError
    {
        TextPositionRange PositionRange { get; }

        string Description { get; }
    }

    public interface IParseErrorProvider
    {
        /// <summary>
        /// The snapshot that was parsed.
        /// </summary>
        ITextSnapshot Snapshot { get; }

        IList<IParseError> Errors { get; }
    }
}

namespace ActiproSoftware.Text.Parsing.Implementation
{
    public class AstNode : IAstNode
    {
        public AstNode(string value, int startOffset, int endOffset)
        {
            Value = value;
            StartOffset = startOffset;
            EndOffset = endOffset;
            Children = new List<IAstNode>();
        }

        public string Value { get; set; }

        public int? StartOffset { get; set; }

        public int? EndOffset { get; set; }

        public bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        public IList<IAstNode> Children { get; private set; }
    }

    public class ParseError : IParseError
    {
        public ParseError(TextPositionRange positionRange, string description)
        {
            PositionRange = positionRange;
            Description = description;
        }

        public TextPositionRange PositionRange { get; private set; }

        public string Description { get; private set; }
    }
}
