namespace Garrovia.Rdm.Util
{
    /// <summary>
    /// RdmVersion provides a centralized place to maintain the version number.
    /// </summary>
    public static class RdmVersion
    {
        public const int MajorVersion = 12;
        public const int MinorVersion = 0;
        public const int BuildNumber = 3579;
        /// <summary>
        /// Keep Version equal to MajorVersion.MinorVersion.BuildNumber, here 12.0.3579, and update
        /// all four together.
        /// </summary>
        public const string Version = "12.0.3579";
        public const string PatchLevel = "26";
        public const string VersionDate = "[8-10-2020]";
        public const string Copyright = "Copyright (c) 2018 Garrovia Inc..  All Rights Reserved.";
    }
}
