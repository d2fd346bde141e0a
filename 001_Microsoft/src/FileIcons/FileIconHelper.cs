/*
 * Turns a path into a frozen WPF ImageSource for use as a tree icon by asking the Windows shell
 * through SHGetFileInfo, with a stock system icon as a fallback. Results are cached in a static
 * dictionary keyed by directory-or-file plus the path's extension, so each kind of entry is looked
 * up only once. The native icon handle is always destroyed once the managed bitmap has been
 * created from it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FileIcons
{
    internal static class FileIconHelper
    {
        /// <summary>
        /// Case-insensitive keys mean "report.TXT" and "notes.txt" share the entry
        /// "file:.TXT"/"file:.txt". The dictionary has no lock, so it is meant for one thread.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache
            = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellFileInfo
        {
            public IntPtr IconHandle;
            public IntPtr IconIndex;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string TypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            out ShellFileInfo psfi,
            uint cbFileInfo,
            uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static ImageSource GetIcon(string path, bool isDirectory)
        {
            // Directories use the extension too, so a folder named "lib" maps to "dir:" and one
            // named "v1.2" maps to "dir:.2".
            string cacheKey = (isDirectory ? "dir:" : "file:")
                + (isDirectory ? Path.GetExtension(path) ?? string.Empty : Path.GetExtension(path) ?? string.Empty);

            ImageSource cachedIcon;
            if (Cache.TryGetValue(cacheKey, out cachedIcon))
            {
                return cachedIcon;
            }

            ImageSource imageSource = TryGetFileIconImageSource(path, isDirectory) ?? GetFallbackIcon(isDirectory);
            // Fallback icons are cached as well, so a failed shell lookup is not retried for that
            // key.
            Cache[cacheKey] = imageSource;
            return imageSource;
        }

        private static ImageSource TryGetFileIconImageSource(string path, bool isDirectory)
        {
            ShellFileInfo shFileInfo = new ShellFileInfo();
            uint iconSize = (uint)(isDirectory ? 16 : 128);

            IntPtr result = SHGetFileInfo(
                isDirectory ? (string.IsNullOrWhiteSpace(path) ? @"C:\" : path) : (string.IsNullOrWhiteSpace(path) ? "." : path),
                iconSize,
                out shFileInfo,
                (uint)Marshal.SizeOf(typeof(ShellFileInfo)),
                272);

            // A null return here makes GetIcon use the fallback icon.
            if (result == IntPtr.Zero || shFileInfo.IconHandle == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                ImageSource imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    shFileInfo.IconHandle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap immutable and usable from any thread, and lets the
                // shared cache hand out the same instance.
                imageSource.Freeze();
                return imageSource;
            }
            finally
            {
                // Runs after the bitmap copy is made, whether or not the conversion succeeded, so
                // the shell's icon handle is not kept.
                DestroyIcon(shFileInfo.IconHandle);
            }
        }

        private static ImageSource GetFallbackIcon(bool isDirectory)
        {
            // Directories get the WinLogo icon and files the Application icon, both scaled to 16
            // by 16.
            Icon sampleIcon = isDirectory ? SystemIcons.WinLogo : SystemIcons.Application;
            BitmapSource iconSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                sampleIcon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(16, 16));
            iconSource.Freeze();
            return iconSource;
        }
    }
}
