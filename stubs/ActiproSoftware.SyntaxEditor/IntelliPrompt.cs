// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
namespace ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt
{
    /// <summary>
    /// One candidate of a completion list.
    /// </summary>
    public interface ICompletionItem
    {
        string Text { get; }
    }

    public class CompletionItem : ICompletionItem
    {
        public CompletionItem(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
