/*
 * Shows a modal WPF window that asks for a folder path, which its labels call a remote URL for
 * 'origin', and returns the trimmed text through TryGetPath. The path can be typed or picked with
 * a WinForms folder browser, which writes its choice back into the same text box. Enter in the box
 * and the OK button both run one check: the text must be non-blank and must name an existing
 * directory before the window closes with a true result. Cancel and Escape close it with no check.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace Explorer.Dialogs
{
    internal sealed class PathInputDialog : Window
    {
        /// <summary>
        /// Single source of the result: the Browse handler writes into it, and GetPath reads and
        /// trims it after the window closes.
        /// </summary>
        private readonly TextBox urlBox;

        private PathInputDialog(string currentUrl)
        {
            Title = "Set Remote URL";
            Width = 720;
            Height = 150;
            MinWidth = 580;
            MinHeight = 150;
            // The window can't be resized, so the fixed 720 by 150 size is what shows; the minimum
            // sizes do not change it.
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 248));

            Grid root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock prompt = new TextBlock
            {
                Text = "Enter remote URL to set for 'origin'",
                Margin = new Thickness(0, 0, 0, 10),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(40, 47, 54))
            };
            Grid.SetRow(prompt, 0);
            root.Children.Add(prompt);

            DockPanel row = new DockPanel();
            Grid.SetRow(row, 1);
            root.Children.Add(row);

            // Docked right and added before the text box, so the box, as the DockPanel's last
            // child, fills the width that is left.
            Button browseButton = new Button
            {
                Content = "Browse...",
                MinWidth = 90,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0)
            };
            browseButton.Click += BrowseButtonClick;
            DockPanel.SetDock(browseButton, Dock.Right);
            row.Children.Add(browseButton);

            urlBox = new TextBox
            {
                Text = currentUrl ?? string.Empty,
                Padding = new Thickness(8, 5, 8, 5),
                MinWidth = 420
            };
            // Handles Return itself so that typing Enter runs the same validation as OK.
            urlBox.KeyDown += UrlBoxKeyDown;
            row.Children.Add(urlBox);

            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);

            // IsDefault lets Enter press OK when focus is outside the text box.
            Button okButton = new Button
            {
                Content = "OK",
                IsDefault = true,
                MinWidth = 90,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0)
            };
            okButton.Click += OkButtonClick;
            actions.Children.Add(okButton);

            // IsCancel lets Escape or a click close the window with a false result and skip
            // validation, since no Click handler is attached.
            Button cancelButton = new Button
            {
                Content = "Cancel",
                IsCancel = true,
                MinWidth = 90,
                Padding = new Thickness(12, 5, 12, 5)
            };
            actions.Children.Add(cancelButton);

            Content = root;
        }

        public string GetPath()
        {
            // Leading and trailing whitespace is dropped, so "  C:\repo " comes back as "C:\repo".
            return urlBox.Text.Trim();
        }

        /// <summary>
        /// Returns true only when the user confirmed and the trimmed text is non-blank; on cancel
        /// remoteUrl is set to null. A null owner leaves the dialog without an owner window.
        /// </summary>
        public static bool TryGetPath(Window owner, string currentUrl, out string remoteUrl)
        {
            PathInputDialog dialog = new PathInputDialog(currentUrl);
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            bool? result = dialog.ShowDialog();
            remoteUrl = result == true ? dialog.GetPath() : null;
            return result == true && !string.IsNullOrWhiteSpace(remoteUrl);
        }

        /// <summary>
        /// The box's text preselects a folder only when it already names an existing directory, and
        /// a pick is written back only if the folder still exists.
        /// </summary>
        private void BrowseButtonClick(object sender, RoutedEventArgs e)
        {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = false;
                dialog.Description = "Set Remote URL";
                if (!string.IsNullOrWhiteSpace(urlBox.Text) && Directory.Exists(urlBox.Text))
                {
                    dialog.SelectedPath = urlBox.Text.Trim();
                }

                if (dialog.ShowDialog() == WinForms.DialogResult.OK && Directory.Exists(dialog.SelectedPath))
                {
                    urlBox.Text = dialog.SelectedPath;
                    // Puts the caret after the last character with nothing selected, then focuses
                    // the box so the user can keep typing.
                    urlBox.Select(urlBox.Text.Length, 0);
                    urlBox.Focus();
                }
            }
        }

        private void UrlBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                AcceptWithValidation();
                e.Handled = true;
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            AcceptWithValidation();
        }

        /// <summary>
        /// A blank entry gets an information message and a missing folder gets a warning; either
        /// way the window stays open for correction.
        /// </summary>
        private void AcceptWithValidation()
        {
            string remoteUrl = GetPath();
            if (string.IsNullOrWhiteSpace(remoteUrl))
            {
                MessageBox.Show(this, "Please enter a remote URL.", "Remote URL Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!Directory.Exists(remoteUrl))
            {
                MessageBox.Show(this, "Please choose an existing local repository folder.", "Remote URL Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult to true is what makes ShowDialog in TryGetPath return true.
            DialogResult = true;
            Close();
        }
    }
}
