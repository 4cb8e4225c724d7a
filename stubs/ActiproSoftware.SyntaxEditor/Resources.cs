// Stand-in for the ActiproSoftware SyntaxEditor library, which can't be had here: NuGet serves
// neither it nor its XML language. Written from the calls that XmlOutlineTree makes.
using System.Collections.Generic;

namespace ActiproSoftware.Products.SyntaxEditor
{
    /// <summary>
    /// The names of the editor library's own strings that the outline's menu uses.
    /// </summary>
    public enum SRName
    {
        UndoOutliningMenu,
        RedoOutliningMenu,
        CutOutlinedContentMenu,
        CopyOutlinedContentMenu,
        InsertBeforeMenu,
        InsertAfterMenu,
        PasteOutlinedContentMenu,
        PasteBeforeMenu,
        PasteAfterMenu,
        DeleteOutlinedContentMenu,
        InsertElementLabel
    }

    /// <summary>
    /// The editor library's English strings.
    /// </summary>
    public static class SR
    {
        private static readonly Dictionary<SRName, string> strings = new Dictionary<SRName, string>
        {
            { SRName.UndoOutliningMenu, "Undo" },
            { SRName.RedoOutliningMenu, "Redo" },
            { SRName.CutOutlinedContentMenu, "Cut" },
            { SRName.CopyOutlinedContentMenu, "Copy" },
            { SRName.InsertBeforeMenu, "Insert Before" },
            { SRName.InsertAfterMenu, "Insert After" },
            { SRName.PasteOutlinedContentMenu, "Paste" },
            { SRName.PasteBeforeMenu, "Paste Before" },
            { SRName.PasteAfterMenu, "Paste After" },
            { SRName.DeleteOutlinedContentMenu, "Delete" },
            { SRName.InsertElementLabel, "Insert Element" }
        };

        public static string GetString(SRName name)
        {
            return strings[name];
        }
    }
}
