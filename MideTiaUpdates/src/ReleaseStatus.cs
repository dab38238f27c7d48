namespace MideTia.Updates
{
    /// <summary>
    /// Classifies an update check result; Rejected releases must not be applied automatically.
    /// </summary>
    public enum ReleaseStatus
    {
        /// <summary>
        /// A release is available, and OK to use
        /// </summary>
        Newer,
        /// <summary>
        /// Up-to-date
        /// </summary>
        UpToDate,
        /// <summary>
        /// Rejected, not fit for automatic use
        /// </summary>
        Rejected,
    }
}
