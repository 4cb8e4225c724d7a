// Stand-in for the host program's editor types, which are the host's own and can't be had here.
// Only what XmlOutlineTree and the example host call.
using System;
using ActiproSoftware.Text.Languages.Xml;
using ActiproSoftware.Windows.Controls.SyntaxEditor;

namespace Adobe.WelteTia
{
    /// <summary>
    /// An editor of the host program.
    /// </summary>
    public interface IEditor
    {
        string GetEditorType();
    }

    public enum EditorEvents
    {
        Closed
    }

    public class EditorEventArgs : EventArgs
    {
        public EditorEventArgs(EditorEvents editorEvent)
        {
            EditorEvent = editorEvent;
        }

        public EditorEvents EditorEvent { get; private set; }
    }

    /// <summary>
    /// The host's XML code view: its document uses the XML language, so it is parsed.
    /// </summary>
    public class XmlEditor : SyntaxEditor, IEditor
    {
        public XmlEditor()
        {
            Document.Language = new XmlSyntaxLanguage();
        }

        public string GetEditorType()
        {
            return "CodeView";
        }
    }
}
