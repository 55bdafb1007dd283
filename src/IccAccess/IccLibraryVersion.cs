namespace IccAccess
{
    /// <summary>
    /// Versioning information of the ICC native lib.
    /// </summary>
    internal struct IccLibraryVersion
    {
        #region Fields

        /// <summary>
        /// Shows the major facade version number in use
        /// </summary>
        internal ushort Major;

        /// <summary>
        /// Shows the minor facade version number in use.
        /// </summary>
        internal ushort Minor;

        /// <summary>
        /// Shows the hotfix version in use that has been applied against the library.
        /// </summary>
        internal ushort Hotfix;

        /// <summary>
        /// Shows the build version in use that has been applied against the library.
        /// </summary>
        internal ushort Build;
        #endregion
    }
}
