using System;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>Reports a failure that the panel swallows, to the debugger output.</summary>
    internal static class ErrorReporter
    {
        public static void Report(Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e);
        }
    }
}
