/*
 * Abstract base for builders whose CreateTreeOutline returns a TreeOutlineNode; TreeOutlineFactory
 * returns an XmlOutlineTreeBuilder only for CodeView editors, and null otherwise.
 */
namespace Adobe.WelteTia.XmlTreeOutline
{
    public abstract class TreeOutlineBuilder
    {
        /// <summary>
        /// Public and never set in this class, so a subclass or caller must assign it.
        /// </summary>
        public TreeOutlineController treeOutlineController;

        public abstract TreeOutlineNode CreateTreeOutline(); 
    }
}
