/*
 * Identifies one coalesced delivery by tenant, receipt and output target, with value equality so
 * it can key a dictionary or set. The subject is compared ignoring case in both hashing and
 * equality, which keeps the two consistent.
 */
namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Klíč koalescovaného doručování: tenant, doklad a konkrétní typ výstupu.
    /// </summary>
    public sealed class DeliveryKey : System.IEquatable<DeliveryKey>
    {
        public DeliveryKey(
            string subjectId,
            System.Guid receiptId,
            Contracts.DeliveryTarget target)
        {
            // A null subject is rejected here because hashing it would throw later.
            SubjectId = subjectId ?? throw new System.ArgumentNullException(nameof(subjectId));
            ReceiptId = receiptId;
            Target = target;
        }

        public string SubjectId { get; }

        public System.Guid ReceiptId { get; }

        public Contracts.DeliveryTarget Target { get; }

        public override System.Int32 GetHashCode()
        {
            // Unchecked lets the multiply-by-397 mixing wrap around instead of throwing on
            // overflow.
            unchecked
            {
                System.Int32 hash = System.StringComparer.OrdinalIgnoreCase.GetHashCode(SubjectId);
                hash = hash * 397 ^ ReceiptId.GetHashCode();
                return hash * 397 ^ (System.Int32)Target;
            }
        }

        public System.Boolean Equals(DeliveryKey other)
        {
            // A null other yields false. Equals(object) routes through this, so any
            // non-DeliveryKey object also compares unequal.
            return other != null
                && System.String.Equals(SubjectId, other.SubjectId, System.StringComparison.OrdinalIgnoreCase)
                && ReceiptId == other.ReceiptId
                && Target == other.Target;
        }

        public override System.Boolean Equals(System.Object obj)
        {
            return Equals(obj as DeliveryKey);
        }
    }
}
