/*
 * Represents one node in a WPF file tree for data binding, holding a display name, icon, child
 * nodes and optional parse results. A node may be tied to a source document; the constructor
 * subscribes to that document's change events, and the node re-raises them as changes to its
 * StatusText. Most values are read and written through Get and Set method pairs that raise no
 * change notice; only Name (through SetDuplicateNumber), IsExpanded and StatusText notify
 * bindings. Handler registration uses a compare-and-swap loop, so subscribers can be added and
 * removed from several threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using Declarations;
using Parsing;

namespace Explorer.Tree
{
    internal sealed class TreeNodeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed at construction; it is the document whose events drive StatusText, unlike the
        /// separately settable document field.
        /// </summary>
        private readonly ParsedDocument sourceDocument;
        private string name;
        private string fullPath;
        private bool isDirectory;
        private bool isSelected;
        private bool isExpanded;
        private ImageSource iconSource;
        private ObservableCollection<TreeNodeViewModel> children;
        private List<Declaration> annotations;
        private ParsedDocument document;
        private string toolTip;
        private string identifier;
        /// <summary>
        /// Backing delegate for the PropertyChanged event, changed only by the add and remove
        /// accessors.
        /// </summary>
        private PropertyChangedEventHandler propertyChangedHandler;

        public TreeNodeViewModel(
            string name,
            string fullPath,
            bool isDirectory,
            ParsedDocument sourceDocument,
            ImageSource iconSource)
        {
            Name = name;
            FullPath = fullPath;
            this.isDirectory = isDirectory;
            this.sourceDocument = sourceDocument;
            IconSource = iconSource;
            Children = new ObservableCollection<TreeNodeViewModel>();
            // Directories start expanded and files start collapsed; assigning through the property
            // raises no event here because no one can have subscribed yet.
            IsExpanded = isDirectory;
            if (this.sourceDocument != null)
            {
                this.sourceDocument.PropertyChanged += OnSourceDocumentPropertyChanged;
            }
        }

        public string Name
        {
            get => name;
            private set => name = value;
        }

        /// <summary>
        /// Rewrites a trailing number in parentheses only when the text after the first character
        /// following "(" parses as an int. Example: "Doc(#2)" has length 7 and "(" at 3, so the
        /// code reads 1 character from index 5, "2", and with originalPosition 5 the name becomes
        /// "Doc(5)". Any other name is left unchanged.
        /// </summary>
        internal void SetDuplicateNumber(int originalPosition)
        {
            int openParen = Name != null ? Name.LastIndexOf("(", StringComparison.Ordinal) : -1;
            // The length test rejects names like "a()", where 3 - 1 - 3 is -1 and would give
            // Substring a negative length.
            if (openParen < 0 || !Name.EndsWith(")", StringComparison.Ordinal) || Name.Length - openParen - 3 < 0)
            {
                return;
            }

            int existingPosition;
            if (!int.TryParse(Name.Substring(openParen + 2, Name.Length - openParen - 3), out existingPosition))
            {
                return;
            }

            Name = Name.Substring(0, openParen) + "(" + originalPosition + ")";
            OnPropertyChanged("Name");
        }

        public string FullPath
        {
            get => fullPath;
            private set => fullPath = value;
        }

        public bool GetIsDirectory()
        {
            return isDirectory;
        }

        public bool GetIsSelected()
        {
            return isSelected;
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
        }

        /// <summary>
        /// Raises IsExpanded only when the value actually changes, so assigning the same value
        /// triggers no rebinding.
        /// </summary>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public ImageSource IconSource
        {
            get => iconSource;
            private set => iconSource = value;
        }

        public ObservableCollection<TreeNodeViewModel> Children
        {
            get => children;
            private set => children = value;
        }

        public List<Declaration> GetAnnotations()
        {
            return annotations;
        }

        public void SetAnnotations(List<Declaration> value)
        {
            annotations = value;
        }

        public ParsedDocument GetDocument()
        {
            return document;
        }

        public void SetDocument(ParsedDocument value)
        {
            document = value;
        }

        public string GetToolTip()
        {
            return toolTip;
        }

        public void SetToolTip(string value)
        {
            toolTip = value;
        }

        public string GetIdentifier()
        {
            return identifier;
        }

        public void SetIdentifier(string value)
        {
            identifier = value;
        }

        /// <summary>
        /// Builds a leaf for a parsed item instead of a file-system entry: it has no path, no
        /// source document, starts collapsed and always has an empty StatusText.
        /// </summary>
        public static TreeNodeViewModel Create(
            string name,
            ImageSource iconSource,
            List<Declaration> annotations,
            ParsedDocument document,
            string toolTip)
        {
            TreeNodeViewModel node = new TreeNodeViewModel(name, null, false, null, iconSource);
            node.SetAnnotations(annotations);
            node.SetDocument(document);
            node.SetToolTip(toolTip);
            return node;
        }

        public ParsedDocument GetSourceItem()
        {
            return sourceDocument;
        }

        /// <summary>
        /// Adds a separator in front of the source document's text, e.g. "Modified" becomes " -
        /// Modified"; it is empty when there is no source document or its text is blank.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (sourceDocument == null || string.IsNullOrWhiteSpace(sourceDocument.StatusText))
                {
                    return string.Empty;
                }

                return " - " + sourceDocument.StatusText;
            }
        }

        /// <summary>
        /// Each accessor reads the current delegate, builds a combined or reduced copy, and swaps
        /// it in only if the field still holds what it read; if another thread changed it in
        /// between, the loop retries with the newer value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler originalHandler = propertyChangedHandler;
                PropertyChangedEventHandler combinedHandler;
                do
                {
                    combinedHandler = originalHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(combinedHandler, value);
                    originalHandler = System.Threading.Interlocked.CompareExchange(ref propertyChangedHandler, newHandler, combinedHandler);
                }
                while ((object)originalHandler != (object)combinedHandler);
            }
            remove
            {
                PropertyChangedEventHandler originalHandler = propertyChangedHandler;
                PropertyChangedEventHandler combinedHandler;
                do
                {
                    combinedHandler = originalHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(combinedHandler, value);
                    originalHandler = System.Threading.Interlocked.CompareExchange(ref propertyChangedHandler, newHandler, combinedHandler);
                }
                while ((object)originalHandler != (object)combinedHandler);
            }
        }

        /// <summary>
        /// Changes to the three Git properties also re-raise StatusText so bindings read it again,
        /// although the getter reads only sourceDocument.StatusText.
        /// </summary>
        private void OnSourceDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StatusText" ||
                e.PropertyName == "GitChangeMarker" ||
                e.PropertyName == "GitMainChangeMarker" ||
                e.PropertyName == "GitLinesAdded")
            {
                OnPropertyChanged("StatusText");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call can't leave a null to invoke.
            PropertyChangedEventHandler handler = propertyChangedHandler;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
