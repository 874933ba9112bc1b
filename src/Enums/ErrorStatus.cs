namespace Obravel.ErrorDashboard.Common.Enums
{
    /// <summary>
    /// Dashboard error state.
    /// </summary>
    public enum ErrorStatus
        : byte
    {
        /// <summary>
        /// State is unresolved.
        /// </summary>
        Unresolved = 1,
        /// <summary>
        /// The state is in progress.
        /// </summary>
        InProgress = 2,
        /// <summary>
        /// The state is resolved.
        /// </summary>
        Resolved = 3,
    }
}
