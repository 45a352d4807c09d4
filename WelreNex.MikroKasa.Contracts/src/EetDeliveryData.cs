/*
 * Payload stored on a DeliveryRecord for the Eet target, with its query filter, per-attempt
 * history and warnings. Copy on EetDeliveryData and on EetAttemptData starts with a shallow
 * MemberwiseClone and then replaces each list with a new list of new objects. Editing a copy's
 * lists therefore never changes the source. Both use EetWarningList.Copy, which turns a null list
 * into an empty one and drops null entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Contracts
{
    public sealed class EetDeliveryData : DeliveryData
    {
        public EetEnvironment Environment { get; set; }

        public bool IsVerification { get; set; }

        public string Eic { get; set; }

        public string DelegatingEic { get; set; }

        public bool? IsMultipleTaxpayers { get; set; }

        public string UnitId { get; set; }

        public string CashRegisterId { get; set; }

        public string SerialNumber { get; set; }

        public DateTimeOffset RevenueTime { get; set; }

        public decimal TotalAmount { get; set; }

        public decimal? AmountForLaterDrawing { get; set; }

        public decimal? LaterDrawingAmount { get; set; }

        public string CertificateThumbprint { get; set; }

        public string Pok { get; set; }

        public DateTimeOffset? ReceivedAt { get; set; }

        public bool? IsTest { get; set; }

        public int? ErrorCode { get; set; }

        public string ErrorText { get; set; }

        public string GlobalTransactionId { get; set; }

        public IList<EetWarningData> Warnings { get; set; } = new List<EetWarningData>();

        public IList<EetAttemptData> Attempts { get; set; } = new List<EetAttemptData>();

        public EetDeliveryData Copy()
        {
            // The clone at first shares its lists with the source; the next two assignments break
            // that sharing.
            var copy = (EetDeliveryData)MemberwiseClone();
            copy.Warnings = EetWarningList.Copy(Warnings);
            // A null Attempts gives an empty list, and null entries are skipped. Each attempt is
            // copied through its own Copy, so its warnings are new as well.
            copy.Attempts = (Attempts ?? Enumerable.Empty<EetAttemptData>())
                .Where(attempt => attempt != null)
                .Select(attempt => attempt.Copy())
                .ToList();
            return copy;
        }
    }

    public sealed class EetDeliveryDataFilter : DeliveryDataFilter
    {
        public EetEnvironment? Environment { get; set; }

        public bool? IsVerification { get; set; }
    }

    public sealed class EetAttemptData
    {
        public Guid? MessageUuid { get; set; }

        public bool IsFirstSending { get; set; }

        public DateTime SentAt { get; set; }

        public EetAttemptResult Result { get; set; }

        public int? ErrorCode { get; set; }

        public string ErrorText { get; set; }

        public IList<EetWarningData> Warnings { get; set; } = new List<EetWarningData>();

        public string GlobalTransactionId { get; set; }

        public string CertificateThumbprint { get; set; }

        public EetAttemptData Copy()
        {
            var copy = (EetAttemptData)MemberwiseClone();
            copy.Warnings = EetWarningList.Copy(Warnings);
            return copy;
        }
    }

    public sealed class EetWarningData
    {
        public EetWarningData()
        {
        }

        /// <summary>
        /// Used by EetWarningList.Copy to build each new warning.
        /// </summary>
        public EetWarningData(int code, string text)
        {
            Code = code;
            Text = text;
        }

        public int Code { get; set; }

        public string Text { get; set; }

        public override string ToString()
        {
            // Code 5 with Text "x" gives "[5] x".
            return $"[{Code}] {Text}";
        }
    }

    internal static class EetWarningList
    {
        public static IList<EetWarningData> Copy(IEnumerable<EetWarningData> warnings)
        {
            // The result is always a new, non-null list.
            return (warnings ?? Enumerable.Empty<EetWarningData>())
                .Where(warning => warning != null)
                .Select(warning => new EetWarningData(warning.Code, warning.Text))
                .ToList();
        }
    }
}
