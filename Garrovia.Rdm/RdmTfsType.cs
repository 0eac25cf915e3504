namespace Garrovia.Rdm
{
    /// <summary>
    /// Determine the action of the TFS. 
    /// </summary>
    public enum RdmTfsType
    {
#pragma warning disable 1591
        /// <summary>
        /// Values are fixed integers; TfsTypeUnspecified is 3, not the default 0.
        /// </summary>
        TfsTypeT = 0,

        TfsTypeR = 1,

        TfsTypeS = 2,

        TfsTypeUnspecified = 3
#pragma warning restore 1591
    }
}
