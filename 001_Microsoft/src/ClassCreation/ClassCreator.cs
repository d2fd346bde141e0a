using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace ClassCreation
{
    /// <summary>
    /// Creates a C++ class: asks for its name, writes Name.h and Name.cpp beside the active
    /// document, adds both to that document's project and opens the header.
    /// </summary>
    internal static class ClassCreator
    {
        public static async Task CreateClassAsync(DTE dte)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                string folder = Path.GetDirectoryName(dte.ActiveDocument.FullName);
                string name = Microsoft.VisualBasic.Interaction.InputBox("Class name:", "Create class", "").Trim();
                // An empty answer is the dialog's Cancel.
                if (name.Length == 0)
                {
                    return;
                }

                string header = Path.Combine(folder, name + ".h");
                string source = Path.Combine(folder, name + ".cpp");
                if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$") || File.Exists(header) || File.Exists(source))
                {
                    // Existing files are never overwritten.
                    MessageBox.Show("Not a new C++ class name: " + name, "Create class", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                File.WriteAllText(header, "#pragma once\r\n\r\nclass " + name + "\r\n{\r\npublic:\r\n\t" + name + "();\r\n\tvirtual ~" + name + "();\r\n};\r\n");
                File.WriteAllText(source, "#include \"" + name + ".h\"\r\n\r\n" + name + "::" + name + "()\r\n{\r\n}\r\n\r\n" + name + "::~" + name + "()\r\n{\r\n}\r\n");
                Project project = dte.ActiveDocument.ProjectItem?.ContainingProject;
                if (project != null)
                {
                    project.ProjectItems.AddFromFile(header);
                    project.ProjectItems.AddFromFile(source);
                }

                dte.ItemOperations.OpenFile(header, EnvDTE.Constants.vsViewKindPrimary);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ClassCreator] " + ex);
            }
        }
    }
}
