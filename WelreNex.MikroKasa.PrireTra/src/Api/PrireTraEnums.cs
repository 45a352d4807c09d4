/*
 * String constants for the coded values that the request models carry in plain string properties,
 * each sent as the exact uppercase text shown. They are consts rather than a C# enum, so they add
 * no type checking, and any string can still be assigned to those properties.
 */
namespace WelreNex.MikroKasa.PrireTra.Api
{
    public static class PrireTraEnums
    {
        public static class ApprovedType
        {
            public const string Undetermined = "UNDETERMINED";
            public const string Approved = "APPROVED";
            public const string Rejected = "REJECTED";
        }

        public static class ReceivablesObligations
        {
            public const string Undetermined = "UNDETERMINED";
            public const string Receivable = "RECEIVABLE";
            public const string Commitment = "COMMITMENT";
        }

        public static class TypeCash
        {
            public const string Undetermined = "UNDETERMINED";
            public const string Income = "INCOME";
            public const string Dispensing = "DISPENSING";
        }

        /// <summary>
        /// This is the only group that has an Empty value next to Undetermined.
        /// </summary>
        public static class VatRateType
        {
            public const string Basic = "BASIC";
            public const string Reduced = "REDUCED";
            public const string SecondReduced = "SECONDREDUCED";
            public const string Zero = "ZERO";
            public const string Undetermined = "UNDETERMINED";
            public const string Empty = "EMPTY";
        }
    }
}
