using System.Windows.Forms.Integration;
using System.Windows.Input;

namespace WpfInterop
{
    /// <summary>
    /// Hosts the designer's WinForms panel; Tab never moves the keyboard focus into the embedded window.
    /// </summary>
    public class NonTabbableHost : WindowsFormsHost
    {
        protected override bool TabIntoCore(TraversalRequest request)
        {
            return false;
        }
    }
}
