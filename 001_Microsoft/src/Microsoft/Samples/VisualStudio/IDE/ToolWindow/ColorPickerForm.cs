using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Picks a colour, given and returned as BGR (red in the low byte), through the system colour
    /// dialog once the form is shown.
    /// </summary>
    public class ColorPickerForm : Form
    {
        private readonly int initialColorBGR;

        public ColorPickerForm(int colorBGR)
        {
            initialColorBGR = colorBGR;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(1, 1);
        }

        public bool ColorSelected { get; private set; }

        public int SelectedColorBGR { get; private set; }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            using (ColorDialog dialog = new ColorDialog { FullOpen = true, Color = ColorTranslator.FromWin32(initialColorBGR) })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SelectedColorBGR = ColorTranslator.ToWin32(dialog.Color);
                    ColorSelected = true;
                }
            }
            Close();
        }
    }
}
