/*
 * Wraps an XmlWriter made by XmlWriter.Create and passes each overridden call straight to it; the
 * private constructor makes Create the only way to build one. The wrapper owns the inner writer
 * and disposes it. Base XmlWriter helpers such as WriteElementString end their elements through
 * WriteEndElement, so they also get the full end tag. Element, attribute and document state are
 * all kept by the inner writer, which this class reports through WriteState.
 */
using System.Xml;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Forwards every call to another XmlWriter, built from the given settings, except that every
    /// end element is written in full.
    /// </summary>
    public class FullEndElementXmlWriter : XmlWriter
    {
        /// <summary>
        /// The only state; set once by the constructor and disposed by Dispose(true).
        /// </summary>
        private XmlWriter mWriter;

        private FullEndElementXmlWriter(XmlWriter writer)
        {
            mWriter = writer;
        }

        /// <summary>
        /// Path and settings are passed unchanged, and exceptions from XmlWriter.Create reach the
        /// caller.
        /// </summary>
        public static FullEndElementXmlWriter Create(string path, XmlWriterSettings settings)
        {
            return new FullEndElementXmlWriter(XmlWriter.Create(path, settings));
        }

        /// <summary>
        /// Forwarded as a full end element, so an empty element always gets a full end tag
        /// rather than the short form.
        /// </summary>
        public override void WriteEndElement()
        {
            mWriter.WriteFullEndElement();
        }

        /// <summary>
        /// Both end-element overrides make the same call, so a caller cannot ask for the short
        /// form.
        /// </summary>
        public override void WriteFullEndElement()
        {
            mWriter.WriteFullEndElement();
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            // Namespace and prefix handling is left to the inner writer; LookupPrefix below reads
            // the same state.
            mWriter.WriteStartElement(prefix, localName, ns);
        }

        public override string LookupPrefix(string ns)
        {
            return mWriter.LookupPrefix(ns);
        }

        public override void WriteStartDocument()
        {
            mWriter.WriteStartDocument();
        }

        public override void WriteStartDocument(bool standalone)
        {
            mWriter.WriteStartDocument(standalone);
        }

        public override void WriteEndDocument()
        {
            mWriter.WriteEndDocument();
        }

        public override void WriteDocType(string name, string pubid, string sysid, string subset)
        {
            mWriter.WriteDocType(name, pubid, sysid, subset);
        }

        public override void WriteStartAttribute(string prefix, string localName, string ns)
        {
            mWriter.WriteStartAttribute(prefix, localName, ns);
        }

        public override void WriteEndAttribute()
        {
            mWriter.WriteEndAttribute();
        }

        public override void WriteString(string text)
        {
            mWriter.WriteString(text);
        }

        public override void WriteCData(string text)
        {
            mWriter.WriteCData(text);
        }

        public override void WriteComment(string text)
        {
            mWriter.WriteComment(text);
        }

        public override void WriteProcessingInstruction(string name, string text)
        {
            mWriter.WriteProcessingInstruction(name, text);
        }

        public override void WriteEntityRef(string name)
        {
            mWriter.WriteEntityRef(name);
        }

        public override void WriteCharEntity(char ch)
        {
            mWriter.WriteCharEntity(ch);
        }

        public override void WriteWhitespace(string ws)
        {
            mWriter.WriteWhitespace(ws);
        }

        public override void WriteSurrogateCharEntity(char lowChar, char highChar)
        {
            mWriter.WriteSurrogateCharEntity(lowChar, highChar);
        }

        public override void WriteChars(char[] buffer, int index, int count)
        {
            mWriter.WriteChars(buffer, index, count);
        }

        public override void WriteRaw(char[] buffer, int index, int count)
        {
            mWriter.WriteRaw(buffer, index, count);
        }

        public override void WriteRaw(string data)
        {
            mWriter.WriteRaw(data);
        }

        /// <summary>
        /// Bytes are passed as they are; the inner writer does the Base64 encoding.
        /// </summary>
        public override void WriteBase64(byte[] buffer, int index, int count)
        {
            mWriter.WriteBase64(buffer, index, count);
        }

        public override void Flush()
        {
            mWriter.Flush();
        }

        /// <summary>
        /// Reports the inner writer's state, since this wrapper keeps none of its own.
        /// </summary>
        public override WriteState WriteState
        {
            get
            {
                return mWriter.WriteState;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The inner writer is disposed only on an explicit Dispose; the finalizer path leaves
            // it alone.
            if (disposing)
            {
                mWriter.Dispose();
            }
        }
    }
}
