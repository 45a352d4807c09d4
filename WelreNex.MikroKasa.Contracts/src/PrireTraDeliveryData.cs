/*
 * Payload and attempt history for the PrireTra target, whose attempts record a Create or Complete
 * step. PrireTraDeliveryData.Copy clones the object, then builds a new attempts list that drops
 * null entries and copies each attempt. PrireTraAttemptData holds only value-type and string
 * members, so its MemberwiseClone already shares no mutable state with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Contracts
{
    public enum PrireTraStep
    {
        Create,
        Complete
    }

    public enum PrireTraAttemptResult
    {
        Succeeded,
        Rejected,
        Unauthorized,
        NotFound,
        ServerError,
        NetworkFailure,
        InvalidResponse
    }

    public sealed class PrireTraDeliveryData : DeliveryData
    {
        public Guid? DraftId { get; set; }

        public bool IsCompleted { get; set; }

        public DateTime? CompletedAt { get; set; }

        public int? LastHttpStatus { get; set; }

        public string ErrorText { get; set; }

        public IList<PrireTraAttemptData> Attempts { get; set; } = new List<PrireTraAttemptData>();

        public PrireTraDeliveryData Copy()
        {
            var copy = (PrireTraDeliveryData)MemberwiseClone();
            // A null Attempts becomes an empty list, and the copy never shares the source's list.
            copy.Attempts = (Attempts ?? Enumerable.Empty<PrireTraAttemptData>())
                .Where(attempt => attempt != null)
                .Select(attempt => attempt.Copy())
                .ToList();
            return copy;
        }
    }

    public sealed class PrireTraAttemptData
    {
        public DateTime SentAt { get; set; }

        public PrireTraStep Step { get; set; }

        public Guid? DraftId { get; set; }

        public int? HttpStatus { get; set; }

        public PrireTraAttemptResult Result { get; set; }

        public string ErrorText { get; set; }

        public PrireTraAttemptData Copy()
        {
            return (PrireTraAttemptData)MemberwiseClone();
        }
    }
}
