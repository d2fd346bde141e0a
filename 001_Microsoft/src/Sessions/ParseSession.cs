/*
 * Records the progress of one parse run over a ParsedDocument: processed and total counts plus
 * running, cancelled and complete flags. Every member is a plain get/set pair with no checks. The
 * fields stay consistent only as far as callers set them, so the processed count may exceed the
 * total and the flags may be set in any combination.
 */
using Parsing;

namespace Sessions
{
    internal sealed class ParseSession
    {
        /// <summary>
        /// Holds a reference to the document, so changes made to it elsewhere are visible through
        /// the session.
        /// </summary>
        private ParsedDocument document;
        private int processedCount;
        /// <summary>
        /// Defaults to 0 until set, so any ratio computed from these counts must handle a zero
        /// total.
        /// </summary>
        private int totalCount;
        private bool isRunning;
        private bool isCancelled;
        private bool isComplete;
        public ParsedDocument GetDocument()
        {
            return document;
        }

        public void SetDocument(ParsedDocument value)
        {
            document = value;
        }

        public int GetProcessedCount()
        {
            return processedCount;
        }

        public void SetProcessedCount(int value)
        {
            processedCount = value;
        }

        public int GetTotalCount()
        {
            return totalCount;
        }

        public void SetTotalCount(int value)
        {
            totalCount = value;
        }

        public bool GetIsRunning()
        {
            return isRunning;
        }

        public void SetIsRunning(bool value)
        {
            isRunning = value;
        }

        public bool GetIsCancelled()
        {
            return isCancelled;
        }

        public void SetIsCancelled(bool value)
        {
            isCancelled = value;
        }

        public bool GetIsComplete()
        {
            return isComplete;
        }

        public void SetIsComplete(bool value)
        {
            isComplete = value;
        }
    }
}
