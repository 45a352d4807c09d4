/*
 * Sender settings for the PrireTra target: server address, key, logging and an optional timeout.
 * Three lookup tables map revenue types, receipt sources and payment methods to names. The tables
 * start as empty dictionaries, not null.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Contracts
{
    public sealed class PrireTraSenderConfiguration : SenderConfiguration
    {
        public string ServerUrl { get; set; }

        public string ApiKey { get; set; }

        public string LogFilePath { get; set; }

        /// <summary>
        /// Nullable; null leaves the timeout unset here.
        /// </summary>
        public TimeSpan? RequestTimeout { get; set; }

        public IDictionary<string, string> RevenueTypeNames { get; set; } = new Dictionary<string, string>();

        public IDictionary<ReceiptSource, string> SourceNames { get; set; } = new Dictionary<ReceiptSource, string>();

        public IDictionary<PaymentMethod, string> PaymentMethodNames { get; set; } = new Dictionary<PaymentMethod, string>();
    }
}
