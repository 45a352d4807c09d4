/*
 * Defines the identity of one delivery as a subject, receipt and target triple, plus a set of
 * timing settings. DeliveryKey compares the subject ID ignoring case, so keys that differ only in
 * letter case are equal and hash alike.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using System;
using System.Windows.Threading;

namespace WelreNex.MikroKasa.Services
{
    public sealed class DeliveryKey : IEquatable<DeliveryKey>
    {
        public DeliveryKey(string subjectId, Guid receiptId, DeliveryTarget target)
        {
            SubjectId = subjectId ?? throw new ArgumentNullException(nameof(subjectId));
            ReceiptId = receiptId;
            Target = target;
        }

        public string SubjectId { get; }
        public Guid ReceiptId { get; }
        public DeliveryTarget Target { get; }
        /// <summary>
        /// A null other gives false; the receipt and target must match exactly.
        /// </summary>
        public bool Equals(DeliveryKey other) { return other != null && string.Equals(SubjectId, other.SubjectId, StringComparison.OrdinalIgnoreCase) && ReceiptId == other.ReceiptId && Target == other.Target; }
        public override bool Equals(object obj) { return Equals(obj as DeliveryKey); }
        /// <summary>
        /// Mixes the three parts with multiply-by-397 and XOR; the case-insensitive string hash
        /// keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode() { return (StringComparer.OrdinalIgnoreCase.GetHashCode(SubjectId) * 397 ^ ReceiptId.GetHashCode()) * 397 ^ (int)Target; }
    }

    public sealed class DeliveryOptions
    {
        /// <summary>
        /// Defaults are a five-minute interval, 30-second send timeout, one-minute retry delay and
        /// three-second shutdown wait; none are validated.
        /// </summary>
        public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan ShutdownWait { get; set; } = TimeSpan.FromSeconds(3);
    }
}
