/*
 * Immutable result of validating a delivery query: the parsed request with its errors, subject
 * ids, an optional warning and a missing-output flag, where the three required arguments reject
 * null.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    public sealed class DeliveryQueryValidation
    {
        public DeliveryQueryValidation(ReceiptRequest request, IReadOnlyList<string> errors, IReadOnlyList<string> subjectIds, string? warning = null, Boolean isOutputMissing = false)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
            Errors = errors ?? throw new ArgumentNullException(nameof(errors));
            SubjectIds = subjectIds ?? throw new ArgumentNullException(nameof(subjectIds));
            // Blank or whitespace-only warnings become null, so callers need only a null check.
            Warning = String.IsNullOrWhiteSpace(warning) ? null : warning;
            IsOutputMissing = isOutputMissing;
        }

        public ReceiptRequest Request { get; }

        public IReadOnlyList<string> Errors { get; }

        public Boolean IsValid => Errors.Count == 0;

        public IReadOnlyList<string> SubjectIds { get; }

        public string? Warning { get; }

        public Boolean IsOutputMissing { get; }
    }
}
