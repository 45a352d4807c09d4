/*
 * Immutable holder of the values for one receipt request; the constructor normalizes the optional
 * text values and fills a default, so consumers need not repeat these checks.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    public sealed class ReceiptRequest
    {
        public ReceiptRequest(string subject, ReceiptRequestMode mode, RevenueType? revenueType, PrintMode? printMode,
            string outputPath, FileEncoding outputEncoding, IReadOnlyList<ReceiptRequestItem> items,
            EetRequest eet = null, string externalId = null, DeliveryQueryType? query = null, Contracts.PaymentMethod? paymentMethod = null,
            bool? prireTraEnabled = null)
        {
            PrireTraEnabled = prireTraEnabled;
            PaymentMethod = paymentMethod;
            Query = query;
            // Subject, OutputPath and ExternalId share one rule: null, empty or whitespace-only
            // becomes null, and anything else is trimmed, so " 42 " is stored as "42".
            Subject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();
            Mode = mode;
            RevenueType = revenueType;
            PrintMode = printMode;
            OutputPath = string.IsNullOrWhiteSpace(outputPath) ? null : outputPath.Trim();
            OutputEncoding = outputEncoding;
            // Items must be supplied, though an empty list is accepted; a missing Eet argument is
            // replaced by a new EetRequest, so Eet is never null.
            Items = items ?? throw new ArgumentNullException(nameof(items));
            Eet = eet ?? new EetRequest();
            ExternalId = string.IsNullOrWhiteSpace(externalId) ? null : externalId.Trim();
        }

        public string Subject { get; }

        public ReceiptRequestMode Mode { get; }

        public RevenueType? RevenueType { get; }

        public PrintMode? PrintMode { get; }

        public string OutputPath { get; }

        public FileEncoding OutputEncoding { get; }

        public IReadOnlyList<ReceiptRequestItem> Items { get; }

        public EetRequest Eet { get; }

        public string ExternalId { get; }

        public DeliveryQueryType? Query { get; }

        public Contracts.PaymentMethod? PaymentMethod { get; }

        public bool? PrireTraEnabled { get; }

        public bool IsQuery
        {
            // A request counts as a query whenever a delivery query type was given, whatever the
            // other values.
            get { return Query != null; }
        }
    }
}
