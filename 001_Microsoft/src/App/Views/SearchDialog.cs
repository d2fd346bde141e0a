using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using App.Catalog;

namespace App.Views
{
    /// <summary>
    /// Shows the files a window rename will rewrite and takes the backup archive's name; OK
    /// accepts, closing the window cancels.
    /// </summary>
    internal sealed class SearchDialog : Window
    {
        private readonly TextBox backupNameBox;
        private bool accepted;

        public SearchDialog(string oldName, string newName, string oldDllName, string newDllName,
            string projectPath, List<CatalogItem> affectedFiles, string backupDir, string defaultBackupName)
        {
            Title = oldName + " → " + newName;
            Width = 560;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DockPanel root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(AddTo(root, new TextBlock { Text = oldDllName + " → " + newDllName + "\n" + projectPath }), Dock.Top);
            StackPanel bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(AddTo(root, bottom), Dock.Bottom);
            bottom.Children.Add(new TextBlock { Text = backupDir + Path.DirectorySeparatorChar, VerticalAlignment = VerticalAlignment.Center });
            backupNameBox = new TextBox { Text = defaultBackupName, MinWidth = 160 };
            bottom.Children.Add(backupNameBox);
            Button ok = new Button { Content = StringTable.StringTable.Lookup(147234), IsDefault = true, MinWidth = 70, Margin = new Thickness(8, 0, 0, 0) };
            ok.Click += (s, e) => { accepted = true; DialogResult = true; };
            bottom.Children.Add(ok);
            ListBox files = new ListBox { Margin = new Thickness(0, 8, 0, 8) };
            foreach (CatalogItem item in affectedFiles)
            {
                files.Items.Add(Path.GetFileName(item.SourceName) + " → " + Path.GetFileName(item.TargetName) + " (" + item.Occurrences + ")");
            }
            root.Children.Add(files);
            Content = root;
        }

        private static UIElement AddTo(Panel panel, UIElement child)
        {
            panel.Children.Add(child);
            return child;
        }

        public bool IsAccepted()
        {
            return accepted;
        }

        public string GetEnteredText()
        {
            return backupNameBox.Text;
        }
    }
}
