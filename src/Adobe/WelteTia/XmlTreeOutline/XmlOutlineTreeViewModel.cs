/*
 * View model for the XML outline tree that exposes menu labels and enable flags for the outline's
 * edit commands. Labels are looked up from the SyntaxEditor string resources each time they are
 * read. Each flag is a bool property that raises this class's PropertyChanged event only when its
 * value changes. The constructor starts every command disabled by writing the backing fields
 * directly, so no notifications fire during construction; IsVirtualizing gets its false start from
 * its initializer.
 */
using System.ComponentModel;

namespace Adobe.WelteTia.XmlTreeOutline
{
    public class XmlOutlineTreeViewModel : TreeOutlineViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// The root node goes to the base view model. Commands can be enabled afterwards only
        /// through the properties, which are what raise change notifications.
        /// </summary>
        public XmlOutlineTreeViewModel(TreeOutlineNode rootNode) : base(rootNode)
        {
            this._IsUndoCommandEnabled = false;
            this._IsRedoCommandEnabled = false;
            this._IsCutCommandEnabled = false;
            this._IsCopyCommandEnabled = false;
            this._IsInsertBeforeCommandEnabled = false;
            this._IsInsertAfterCommandEnabled = false;
            this._IsPasteCommandEnabled = false;
            this._IsPasteBeforeCommandEnabled = false;
            this._IsPasteAfterCommandEnabled = false;
            this._IsDeleteCommandEnabled = false;
        }

        /// <summary>
        /// Each label getter does a fresh resource lookup on every read; nothing is cached, and
        /// none of these label properties raises change notifications.
        /// </summary>
        public string UndoMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.UndoOutliningMenu); } }
        public string RedoMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.RedoOutliningMenu); } }
        public string CutMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.CutOutlinedContentMenu); } }
        public string CopyMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.CopyOutlinedContentMenu); } }
        public string InsertBeforeMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.InsertBeforeMenu); } }
        public string InsertAfterMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.InsertAfterMenu); } }
        public string PasteMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.PasteOutlinedContentMenu); } }
        public string PasteBeforeMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.PasteBeforeMenu); } }
        public string PasteAfterMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.PasteAfterMenu); } }
        public string DeleteMenuStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.DeleteOutlinedContentMenu); } }
        /// <summary>
        /// Label text for inserting an element, read from the same resources as the menu labels.
        /// </summary>
        public string InsertElementLabelStr { get { return ActiproSoftware.Products.SyntaxEditor.SR.GetString(ActiproSoftware.Products.SyntaxEditor.SRName.InsertElementLabel); } }

        private bool _IsUndoCommandEnabled;
        /// <summary>
        /// Flag paired with UndoMenuStr. The name passed to OnPropertyChanged must match the
        /// property name exactly, or listeners keyed on that name miss the change; the same holds
        /// for every flag below.
        /// </summary>
        public bool IsUndoCommandEnabled
        {
            get
            {
                return _IsUndoCommandEnabled;

            }
            set
            {
                if (value != _IsUndoCommandEnabled)
                {
                    _IsUndoCommandEnabled = value;
                    OnPropertyChanged("IsUndoCommandEnabled");
                }
            }
        }

        private bool _IsRedoCommandEnabled;
        /// <summary>
        /// Flag paired with RedoMenuStr; false after construction until set through this property.
        /// </summary>
        public bool IsRedoCommandEnabled
        {
            get
            {
                return _IsRedoCommandEnabled;

            }
            set
            {
                if (value != _IsRedoCommandEnabled)
                {
                    _IsRedoCommandEnabled = value;
                    OnPropertyChanged("IsRedoCommandEnabled");
                }
            }
        }

        private bool _IsCutCommandEnabled;
        /// <summary>
        /// Flag paired with CutMenuStr; assigning its current value again raises nothing.
        /// </summary>
        public bool IsCutCommandEnabled
        {
            get
            {
                return _IsCutCommandEnabled;

            }
            set
            {
                if (value != _IsCutCommandEnabled)
                {
                    _IsCutCommandEnabled = value;
                    OnPropertyChanged("IsCutCommandEnabled");
                }
            }
        }

        private bool _IsCopyCommandEnabled;
        /// <summary>
        /// Flag paired with CopyMenuStr; false after construction.
        /// </summary>
        public bool IsCopyCommandEnabled
        {
            get
            {
                return _IsCopyCommandEnabled;

            }
            set
            {
                if (value != _IsCopyCommandEnabled)
                {
                    _IsCopyCommandEnabled = value;
                    OnPropertyChanged("IsCopyCommandEnabled");
                }
            }
        }

        private bool _IsInsertBeforeCommandEnabled;
        /// <summary>
        /// Flag paired with InsertBeforeMenuStr; false after construction.
        /// </summary>
        public bool IsInsertBeforeCommandEnabled
        {
            get
            {
                return _IsInsertBeforeCommandEnabled;

            }
            set
            {
                if (value != _IsInsertBeforeCommandEnabled)
                {
                    _IsInsertBeforeCommandEnabled = value;
                    OnPropertyChanged("IsInsertBeforeCommandEnabled");
                }
            }
        }

        private bool _IsInsertAfterCommandEnabled;
        /// <summary>
        /// Flag paired with InsertAfterMenuStr; false after construction.
        /// </summary>
        public bool IsInsertAfterCommandEnabled
        {
            get
            {
                return _IsInsertAfterCommandEnabled;

            }
            set
            {
                if (value != _IsInsertAfterCommandEnabled)
                {
                    _IsInsertAfterCommandEnabled = value;
                    OnPropertyChanged("IsInsertAfterCommandEnabled");
                }
            }
        }

        private bool _IsPasteCommandEnabled;
        /// <summary>
        /// Flag paired with PasteMenuStr; false after construction.
        /// </summary>
        public bool IsPasteCommandEnabled
        {
            get
            {
                return _IsPasteCommandEnabled;

            }
            set
            {
                if (value != _IsPasteCommandEnabled)
                {
                    _IsPasteCommandEnabled = value;
                    OnPropertyChanged("IsPasteCommandEnabled");
                }
            }
        }

        private bool _IsPasteBeforeCommandEnabled;
        /// <summary>
        /// Flag paired with PasteBeforeMenuStr; false after construction.
        /// </summary>
        public bool IsPasteBeforeCommandEnabled
        {
            get
            {
                return _IsPasteBeforeCommandEnabled;

            }
            set
            {
                if (value != _IsPasteBeforeCommandEnabled)
                {
                    _IsPasteBeforeCommandEnabled = value;
                    OnPropertyChanged("IsPasteBeforeCommandEnabled");
                }
            }
        }

        private bool _IsPasteAfterCommandEnabled;
        /// <summary>
        /// Flag paired with PasteAfterMenuStr; false after construction.
        /// </summary>
        public bool IsPasteAfterCommandEnabled
        {
            get
            {
                return _IsPasteAfterCommandEnabled;

            }
            set
            {
                if (value != _IsPasteAfterCommandEnabled)
                {
                    _IsPasteAfterCommandEnabled = value;
                    OnPropertyChanged("IsPasteAfterCommandEnabled");
                }
            }
        }

        private bool _IsDeleteCommandEnabled;
        /// <summary>
        /// Flag paired with DeleteMenuStr; false after construction.
        /// </summary>
        public bool IsDeleteCommandEnabled
        {
            get
            {
                return _IsDeleteCommandEnabled;

            }
            set
            {
                if (value != _IsDeleteCommandEnabled)
                {
                    _IsDeleteCommandEnabled = value;
                    OnPropertyChanged("IsDeleteCommandEnabled");
                }
            }
        }

        private bool _IsVirtualizing = false;
        /// <summary>
        /// Unlike the command flags, this one is not touched by the constructor and takes its false
        /// start from the field initializer; it notifies only on change.
        /// </summary>
        public bool IsVirtualizing
        {
            get
            {
                return _IsVirtualizing;

            }
            set
            {
                if (value != _IsVirtualizing)
                {
                    _IsVirtualizing = value;
                    OnPropertyChanged("IsVirtualizing");
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised by the flag setters in this class with the name of the property that changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached; otherwise passes this view model as the
        /// sender.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
