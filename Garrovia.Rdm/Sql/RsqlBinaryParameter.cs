/*
 * Holds a byte array as a statement parameter value and binds it through the statement's
 * AssignBinaryParam. The array is copied on construction and again on every AsBytes call, so
 * neither the caller nor a reader can change the stored bytes. The other As methods convert the
 * stored bytes through BinaryConverter or the Guid constructor.
 */
using System;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql {
    public class RsqlBinaryParameter : RsqlParameter {
        private Byte[] myArray;

        public RsqlBinaryParameter(RsqlStatement stmt, String parameterName, Byte[] barr)
            : base(stmt, parameterName) {
            AssignMethod = stmt.AssignBinaryParam;
            // Cloning keeps later changes to the caller's array out of the bound value.
            myArray = (Byte[])barr.Clone();
        }

        public RsqlBinaryParameter(RsqlStatement stmt, String parameterName, Byte[] barr, int max)
            : base(stmt, parameterName) {
            AssignMethod = stmt.AssignBinaryParam;
            // Truncates only when max is positive and shorter than the data: 10 bytes with max 4
            // keeps bytes 0 to 3, and max 0 or 12 keeps all 10.
            if (max > 0 && max < barr.Length)
            {
                myArray = new Byte[max];
                Array.Copy(barr, 0, myArray, 0, max);
            }
            else {
                myArray = (Byte[])barr.Clone();
            }
        }

        public override string AsString()
        {
            return BinaryConverter.ConvertToString(myArray);
        }

        public override Byte[] AsBytes() {
            // A copy is returned so that callers cannot alter the parameter's bytes.
            return (Byte[])myArray.Clone();
        }

        public override bool AsBoolean()
        {
            return BinaryConverter.ConvertToBoolean(myArray);
        }

        public override sbyte AsSByte()
        {
            return BinaryConverter.ConvertToSByte(myArray);
        }

        public override Int16 AsInt16() {
            return BinaryConverter.ConvertToInt16(myArray);
        }

        public override Int32 AsInt32() {
            return BinaryConverter.ConvertToInt32(myArray);
        }

        public override Int64 AsInt64() {
            return BinaryConverter.ConvertToInt64(myArray);
        }

        public override float AsSingle()
        {
            return BinaryConverter.ConvertToSingle(myArray);
        }

        public override double AsDouble()
        {
            return BinaryConverter.ConvertToDouble(myArray);
        }

        public override Int32 AsDate() {
            // Dates and times are read from the bytes the same way as AsInt32.
            return BinaryConverter.ConvertToInt32(myArray);
        }

        public override Int32 AsTime() {
            return BinaryConverter.ConvertToInt32(myArray);
        }

        public override TimestampVal AsTimestamp()
        {
            return BinaryConverter.ConvertToTimestamp(myArray);
        }

        public override Guid AsGuid()
        {
            // Guid(byte[]) throws ArgumentException unless the array holds exactly 16 bytes.
            return new Guid(myArray);
        }
    }
}
