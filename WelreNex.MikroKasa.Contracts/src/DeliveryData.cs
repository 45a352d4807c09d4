/*
 * Delivery bookkeeping shared by all targets: empty payload and filter bases, the stored
 * per-receipt delivery record, the request that seeds it, and the result a sender returns.
 * DeliveryRequest and SendResult are immutable and are built only through their factories. Where
 * an error text is null or whitespace, those factories store a fixed fallback message instead.
 * Target-specific subclasses of DeliveryData and DeliveryDataFilter carry the actual fields.
 */
using System;

namespace WelreNex.MikroKasa.Contracts
{
    public abstract class DeliveryData
    {
        protected DeliveryData() { }
    }

    public abstract class DeliveryDataFilter
    {
        protected DeliveryDataFilter() { }
    }

    public sealed class DeliveryRecord
    {
        public Guid ReceiptId { get; set; }

        public DeliveryTarget Target { get; set; }

        public DeliveryStatus Status { get; set; }

        public int Attempts { get; set; }

        public string LastError { get; set; }

        public string Response { get; set; }

        public string Warning { get; set; }

        public DeliveryData Data { get; set; }

        public DateTime? DismissedAt { get; set; }

        public string DismissNote { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }
    }

    public sealed class DeliveryRequest
    {
        /// <summary>
        /// Public requests always start as Pending, with no error and optional data.
        /// </summary>
        public DeliveryRequest(DeliveryTarget target, DeliveryData data = null) : this(target, data, DeliveryStatus.Pending, null)
        {
        }

        /// <summary>
        /// Private, so a status other than Pending can only come from ActionRequired.
        /// </summary>
        private DeliveryRequest(DeliveryTarget target, DeliveryData data, DeliveryStatus status, string lastError)
        {
            Target = target;
            Data = data;
            Status = status;
            LastError = lastError;
        }

        public DeliveryTarget Target { get; }

        public DeliveryData Data { get; }

        public DeliveryStatus Status { get; }

        public string LastError { get; }

        public static DeliveryRequest[] For(params DeliveryTarget[] targets)
        {
            // A null array throws. An empty array gives an empty result. Each target gets its own
            // Pending request without data, and duplicates are kept.
            return Array.ConvertAll(targets ?? throw new ArgumentNullException("targets"), target => new DeliveryRequest(target));
        }

        public static DeliveryRequest ActionRequired(DeliveryTarget target, string reason, DeliveryData data = null)
        {
            // A blank reason becomes the same fallback text that SendResult.NormalizeError uses,
            // so the two literals should match.
            return new DeliveryRequest(target, data, DeliveryStatus.ActionRequired, string.IsNullOrWhiteSpace(reason) ? "Neznámá chyba." : reason);
        }
    }

    public sealed class SendResult
    {
        private SendResult(SendStatus status, string response, string errorMessage, DeliveryData data, string warning)
        {
            // A whitespace-only warning is stored as null, so readers only need a null check.
            Warning = string.IsNullOrWhiteSpace(warning) ? null : warning;
            Status = status;
            Response = response;
            ErrorMessage = errorMessage;
            Data = data;
        }

        public SendStatus Status { get; }

        public string Response { get; }

        public string ErrorMessage { get; }

        public DeliveryData Data { get; }
        public string Warning { get; }

        public static SendResult Delivered(string response = null, DeliveryData data = null, string warning = null)
        {
            // Delivered never carries an error message.
            return new SendResult(SendStatus.Delivered, response, null, data, warning);
        }

        public static SendResult TemporaryError(string errorMessage, DeliveryData data = null, string warning = null)
        {
            return new SendResult(SendStatus.TemporaryError, null, NormalizeError(errorMessage), data, warning);
        }

        public static SendResult PermanentError(string errorMessage, DeliveryData data = null, string warning = null)
        {
            return new SendResult(SendStatus.PermanentError, null, NormalizeError(errorMessage), data, warning);
        }

        public static SendResult ActionRequired(string errorMessage, DeliveryData data = null)
        {
            // Unlike the other failure factories, this one takes no warning and always stores
            // null.
            return new SendResult(SendStatus.ActionRequired, null, NormalizeError(errorMessage), data, null);
        }

        private static string NormalizeError(string errorMessage)
        {
            return string.IsNullOrWhiteSpace(errorMessage) ? "Neznámá chyba." : errorMessage;
        }
    }
}
