/*
 * Fixed identifiers for the package, command set and tool window.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Guids
{
    static class GuidList
    {
        /// <summary>
        /// Kept as a const string because attribute arguments must be constants; PackageGuid parses
        /// this same text.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        public const string PackageGuidString = "c49e32c6-ba5b-4f0b-9ca3-0aef20cbf6f5";

        public static readonly Guid PackageGuid = new Guid(PackageGuidString);

        public static readonly Guid CommandSetGuid = new Guid("D16E6DFB-1439-48D3-9ADE-C6F856778CF0");

        public static readonly Guid ToolWindowGuid = new Guid("5AD16664-19B2-47F1-A31E-956F8552E377");
    };
}
