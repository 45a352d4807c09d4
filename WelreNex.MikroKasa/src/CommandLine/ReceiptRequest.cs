using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Rozparsovaný požadavek z CLI pro vystavení paragonu.
    /// </summary>
    public sealed class ReceiptRequest
    {
        /// <summary>
        /// Items must not be null, but an empty list is accepted. Omitted optional arguments leave
        /// their properties null, except Eet.
        /// </summary>
        public ReceiptRequest(
            string subject,
            ReceiptRequestMode mode,
            RevenueType? revenueType,
            PrintMode? printMode,
            string outputPath,
            FileEncoding outputEncoding,
            IReadOnlyList<ReceiptRequestItem> items,
            EetRequest eet = null,
            string externalId = null,
            DeliveryQueryType? query = null,
            Contracts.PaymentMethod? paymentMethod = null,
            bool? prireTraEnabled = null)
        {
            PrireTraEnabled = prireTraEnabled;
            PaymentMethod = paymentMethod;
            Query = query;
            // Whitespace-only text counts as not given, so consumers test only for null: "  "
            // becomes null, " 123 " becomes "123". OutputPath and ExternalId follow the same rule.
            Subject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();
            Mode = mode;
            RevenueType = revenueType;
            PrintMode = printMode;
            OutputPath = string.IsNullOrWhiteSpace(outputPath) ? null : outputPath.Trim();
            OutputEncoding = outputEncoding;
            Items = items ?? throw new ArgumentNullException(nameof(items));
            // A missing eet is replaced by a new EetRequest, so Eet is never null.
            Eet = eet ?? new EetRequest();
            ExternalId = string.IsNullOrWhiteSpace(externalId) ? null : externalId.Trim();
        }

        /// <summary>
        /// Subjekt, nebo null, pokud nebyl zadán.
        /// </summary>
        public string Subject { get; }

        /// <summary>
        /// Mode has no "not given" state, unlike the nullable options.
        /// </summary>
        public ReceiptRequestMode Mode { get; }

        /// <summary>
        /// Typ příjmu, nebo null, pokud nebyl zadán.
        /// </summary>
        public RevenueType? RevenueType { get; }

        /// <summary>
        /// Režim tisku, nebo null, pokud nebyl zadán.
        /// </summary>
        public PrintMode? PrintMode { get; }

        /// <summary>
        /// Cesta k výstupnímu souboru, nebo null, pokud nebyla zadána.
        /// </summary>
        public string OutputPath { get; }

        /// <summary>
        /// Kódování výstupu.
        /// </summary>
        public FileEncoding OutputEncoding { get; }

        public EetRequest Eet { get; }

        /// <summary>
        /// Externí identifikátor, nebo null, pokud nebyl zadán.
        /// </summary>
        public string ExternalId { get; }

        /// <summary>
        /// Typ dotazu, nebo null, pokud nejde o dotaz.
        /// </summary>
        public DeliveryQueryType? Query { get; }

        /// <summary>
        /// Způsob platby, nebo null, pokud nebyl zadán.
        /// </summary>
        public Contracts.PaymentMethod? PaymentMethod { get; }

        /// <summary>
        /// Zapnutí PrireTra, nebo null, pokud nebylo zadáno.
        /// </summary>
        public bool? PrireTraEnabled { get; }

        public IReadOnlyList<ReceiptRequestItem> Items { get; }

        /// <summary>
        /// Query alone decides this; the other fields are not checked.
        /// </summary>
        public bool IsQuery => Query.HasValue;
    }

    /// <summary>
    /// Jedna položka paragonu z CLI.
    /// </summary>
    public sealed class ReceiptRequestItem
    {
        /// <summary>
        /// Only Source is required. Name, quantity, unit price and VAT rate are stored as given,
        /// null included, and Name is not trimmed, unlike the text in ReceiptRequest.
        /// </summary>
        public ReceiptRequestItem(
            string source,
            string name,
            decimal? quantity,
            decimal? unitPrice,
            VatRate? vatRate)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Name = name;
            Quantity = quantity;
            UnitPrice = unitPrice;
            VatRate = vatRate;
        }

        public string Source { get; }

        public string Name { get; }

        public decimal? Quantity { get; }

        public decimal? UnitPrice { get; }

        public VatRate? VatRate { get; }
    }
}
