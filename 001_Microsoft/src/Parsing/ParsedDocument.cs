/*
 * Tracks one source file through parsing: its paths, status text, outcome flags, engine label and
 * the declarations found. Setters for the observable properties raise PropertyChanged so a bound
 * view refreshes. Most of them skip the event when the value is unchanged. IsPending and
 * DisplayText are computed from the other properties rather than stored.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Declarations;

namespace Parsing
{
    internal sealed class ParsedDocument : INotifyPropertyChanged
    {
        public string GetFullPath()
        {
            return fullPath;
        }

        public void SetFullPath(string value)
        {
            fullPath = value;
        }

        public string RelativePath
        {
            get { return relativePath; }
            set { relativePath = value; }
        }

        public string StatusText
        {
            get { return statusText; }
            set
            {
                if (statusText == value)
                {
                    return;
                }

                statusText = value;
                RaisePropertyChanged(nameof(StatusText));
                // DisplayText is built from StatusText, so it is re-announced here. The
                // RelativePath setter raises nothing, so a status change is the only way
                // DisplayText is announced.
                RaisePropertyChanged(nameof(DisplayText));
            }
        }

        public bool IsParsed
        {
            get { return isParsed; }
            set
            {
                if (isParsed == value)
                {
                    return;
                }

                isParsed = value;
                RaisePropertyChanged(nameof(IsParsed));
            }
        }

        public bool HasFailed
        {
            get { return hasFailed; }
            set
            {
                if (hasFailed == value)
                {
                    return;
                }

                hasFailed = value;
                RaisePropertyChanged(nameof(HasFailed));
            }
        }

        public List<Declaration> Declarations
        {
            get { return declarations; }
            set
            {
                // Null becomes an empty list, so readers never see null. Unlike the other setters,
                // this one raises the event even when the same list is assigned again, so
                // listeners are still notified.
                declarations = value ?? new List<Declaration>();
                RaisePropertyChanged(nameof(Declarations));
            }
        }

        public string ParseEngine
        {
            get { return parseEngine; }
            set
            {
                if (parseEngine == value)
                {
                    return;
                }

                parseEngine = value;
                RaisePropertyChanged(nameof(ParseEngine));
            }
        }

        /// <summary>
        /// Set while the background scan parses this file.
        /// </summary>
        public bool IsParsing { get; set; }

        /// <summary>
        /// Queued: neither parsed, failed nor being parsed.
        /// </summary>
        public bool IsPending => !IsParsed && !HasFailed && !IsParsing;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayText
        {
            get
            {
                // Example: path "src/A.cs" with status "3 found" gives "src/A.cs | 3 found". A
                // null, empty or whitespace status gives just the path.
                if (string.IsNullOrWhiteSpace(StatusText))
                {
                    return RelativePath;
                }

                return RelativePath + " | " + StatusText;
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler to a local means a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ParsedDocument()
        {
            // Starts non-null, so Declarations is usable before any parse assigns it.
            declarations = new List<Declaration>();
        }

        private string statusText;
        private bool isParsed;
        private bool hasFailed;
        private string parseEngine;
        private List<Declaration> declarations;
        private string fullPath;
        private string relativePath;
    }
}
