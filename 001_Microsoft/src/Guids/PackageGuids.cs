using System;

namespace VisualStudioGuids
{
    /// <summary>
    /// The secondary command set (Solution Explorer and code-window tools); its symbol in the
    /// .vsct is guidSecondaryCmdSet.
    /// </summary>
    static class PackageGuids
    {
        public const string SecondaryGuidString = "7a7de520-00e0-4719-8091-1bf62a380643";

        public static readonly Guid SecondaryGuid = new Guid(SecondaryGuidString);
    }
}
