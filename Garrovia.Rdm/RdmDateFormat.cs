namespace Garrovia.Rdm
{
    /// <summary>
    /// Specifies the format used for date parameters.
    /// </summary>
    public enum RdmDateFormat
    {
        /// <summary>
        /// MM-DD-YYYY format
        /// </summary>
        MMDDYYYY = 1,

        /// <summary>
        /// YYYY-MM-DD format
        /// </summary>
        YYYYMMDD = 2,

        /// <summary>
        /// DD-MM-YYYY format
        /// </summary>
        DDMMYYYY = 3
    }
}
