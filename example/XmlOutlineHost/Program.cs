using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Adobe.WelteTia;

namespace XmlOutlineHost
{
    /// <summary>
    /// Does the host program's part: loads an XML file into an editor and shows the outline tree
    /// beside it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                MessageBox.Show("Usage: XmlOutlineHost FILE.xml", "XmlOutlineHost");
                return 1;
            }
            string text;
            try
            {
                text = File.ReadAllText(args[0]);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't read " + args[0] + ": " + ex.Message, "XmlOutlineHost");
                return 1;
            }

            Application application = new Application();
            XmlEditor editor = new XmlEditor();
            editor.Document.SetText(text);
            // Named in full: the library's assembly also holds a namespace XmlOutlineTree.
            var outline = new Adobe.WelteTia.XmlTreeOutline.XmlOutlineTree();

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(outline, 1);
            grid.Children.Add(editor);
            grid.Children.Add(outline);
            Window window = new Window { Title = args[0], Width = 900, Height = 600, Content = grid };

            window.Loaded += (sender, e) => outline.SyncToEditor(editor);
            // A real editor reports its parse after the change has finished, so the sync runs
            // later, outside any change that switched syncing off.
            editor.Document.TextChanged += (sender, e) =>
            {
                outline.MarkDirty(editor);
                window.Dispatcher.BeginInvoke(new Action(() => outline.SyncToEditor(editor)));
            };
            editor.SelectionChanged += (sender, e) =>
            {
                outline.UpdateTreeViewNodeSelection(editor);
                window.Title = string.Join(" > ", outline.GetBreadCrumbs(editor).Select(crumb => crumb.Item3).Reverse());
            };
            window.Closed += (sender, e) => outline.EditorEventHandler(editor, new EditorEventArgs(EditorEvents.Closed));

            return application.Run(window);
        }
    }
}
