namespace Garrovia.Rdm
{
    using System;

    /// <summary>
    /// Enumerates the available data types
    /// </summary>
    public enum RdmType
    {
        /// <summary>
        /// 64-bit rowid
        /// </summary>
        Rowid = 0,

        // Strings

        /// <summary>
        /// Single-byte string
        /// </summary>
        AnsiString = 1,

        /// <summary>
        /// Unicode-formatted string
        /// </summary>
        String = 2,

        // Binary String

        /// <summary>
        /// Binary string
        /// </summary>
        Binary = 3,

        //always scalar

        /// <summary>
        /// Boolean value
        /// </summary>
        Boolean = 4,

        /// <summary>
        /// Byte integer value
        /// </summary>
        SByte = 5,

        /// <summary>
        /// Short integer value
        /// </summary>
        Int16 = 6,

        /// <summary>
        /// Long integer value
        /// </summary>
        Int32 = 7,

        /// <summary>
        /// 64-bit integer value
        /// </summary>
        Int64 = 8,

        /// <summary>
        /// Single float
        /// </summary>
        Single = 9,

        /// <summary>
        /// Double float
        /// </summary>
        Double = 10,

        /// <summary>
        /// Decimal float
        /// </summary>
        Decimal = 11,

        /// <summary>
        /// Date with fraction
        /// </summary>
        Date = 12,

        /// <summary>
        /// Time with fraction
        /// </summary>
        Time = 13,

        /// <summary>
        /// Timestamp with fraction
        /// </summary>
        Timestamp = 14,

        /// <summary>
        /// Binary Large Object
        /// </summary>
        Blob = 15,

        /// <summary>
        /// Character Large Object
        /// </summary>
        Clob = 16,

        /// <summary>
        /// 16-byte globally unique identifier 
        /// </summary>
        Guid = 17
    }
}
