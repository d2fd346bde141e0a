using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace PersistedWindows
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("0A6F8EDC-5DDB-4aaa-A6B3-2AC1E319693E")]
    internal class PersistedWindowToolWindow : ToolWindowPane
    {
        private PersistedWindowWPFControl control;

        public PersistedWindowToolWindow() : 
            base(null)
        {
            // The caption is not set here; OnToolWindowCreated loads it from the "@100" resource.
            this.BitmapImageMoniker = Microsoft.VisualStudio.Imaging.KnownMonikers.Search;
            control = new PersistedWindowWPFControl();
            this.Content = control;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();

            // Throws InvalidCastException if the owning package is not a PackageToolWindow.
            PackageToolWindow package = (PackageToolWindow)this.Package;
            this.Caption = package.GetResourceString("@100");

            // Assigned before InitializeComponent, so the control has the selection service while
            // it initializes.
            control.TrackSelection =
                (ITrackSelection)GetService(typeof(STrackSelection));
            control.InitializeComponent();

            // Deferred through the dispatcher so it runs on the UI thread after window creation
            // finishes.
            control.Dispatcher.BeginInvoke(new Action(LinkToolWindowCommands));
        }

        public override void OnToolBarAdded()
        {
            base.OnToolBarAdded();
        }

        /// <summary>
        /// Matches EventHandler so it can also serve as a command handler.
        /// </summary>
        private void RefreshGrid(object sender, EventArgs e)
        {
            control.RefreshTheGrid();
        }

        /// <summary>
        /// This is a help function used to setup command
        /// </summary>
        private OleMenuCommand MenuItemCreate(System.EventHandler handler, CommandID id)
        {
            // Returns null when the package makes no command; the command is registered only if
            // the service is an OleMenuCommandService.
            OleMenuCommand menuItem = ((PackageToolWindow)Package).MakeCommandHandler(handler, id);

            if (menuItem != null)
            {
                object serviceObject = GetService(typeof(IMenuCommandService));
                OleMenuCommandService mcs = serviceObject as OleMenuCommandService;
                if (mcs != null)
                {
                    mcs.AddCommand(menuItem);
                }
            }

            return menuItem;
        }

        private void LinkToolWindowCommands()
        {
            // The grid is refreshed before the control's Initialize runs.
            RefreshGrid(this, null);
            control.Initialize();
        }
    }
}
