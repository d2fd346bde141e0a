/*
 * Registers, through a MEF export, a classification type named "BracketHighlight", which both
 * tagger providers look up by that exact name.
 */
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace BracketHighlighting
{
    static class BracketHighlightClassification
    {
        [Export(typeof(Microsoft.VisualStudio.Text.Classification.ClassificationTypeDefinition))]
        [Name("BracketHighlight")]
        internal static Microsoft.VisualStudio.Text.Classification.ClassificationTypeDefinition BracketHighlightType;
    }
}
