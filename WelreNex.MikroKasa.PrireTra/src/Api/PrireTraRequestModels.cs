/*
 * Data contracts for the body sent when creating an accounting draft and for the draft record
 * returned by the client in IPrireTraClient. CreateDuelAccountingDraft is the root and nests
 * shared small types (DuelLink, DuelCurrency, DuelCompany and others), plus lists of line items
 * and attached files. Every member is a reference type or a nullable value, and each uses
 * EmitDefaultValue = false, so only null members are left out of the output. Order fixes the
 * sequence in which the serializer writes the members. None of these classes validates or computes
 * anything; every value goes out exactly as the caller assigned it.
 */
using System.Runtime.Serialization;

namespace WelreNex.MikroKasa.PrireTra.Api
{
    /// <summary>
    /// Root request body with header fields, posting data, references and nested parts. Order runs
    /// from 1 to 48 with no gaps.
    /// </summary>
    [DataContract]
    public sealed class CreateDuelAccountingDraft
    {
        /// <summary>
        /// A plain string id, so any text is accepted here, and nothing checks it against known
        /// draft types.
        /// </summary>
        [DataMember(Name = "accountingDraftTypeId", EmitDefaultValue = false, Order = 1)]
        public string AccountingDraftTypeId { get; set; }

        /// <summary>
        /// The dates are strings, so the serializer writes whatever text is assigned, with no date
        /// formatting or validation on this side.
        /// </summary>
        [DataMember(Name = "dateOfIssue", EmitDefaultValue = false, Order = 2)]
        public string DateOfIssue { get; set; }

        [DataMember(Name = "dueDate", EmitDefaultValue = false, Order = 3)]
        public string DueDate { get; set; }

        [DataMember(Name = "date", EmitDefaultValue = false, Order = 4)]
        public string Date { get; set; }

        [DataMember(Name = "pairingLabel", EmitDefaultValue = false, Order = 5)]
        public string PairingLabel { get; set; }

        /// <summary>
        /// Expected to hold one of the PrireTraEnums.ReceivablesObligations values.
        /// </summary>
        [DataMember(Name = "receivablesObligations", EmitDefaultValue = false, Order = 6)]
        public string ReceivablesObligations { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false, Order = 7)]
        public string Description { get; set; }

        /// <summary>
        /// The flags are bool? so that "not set" differs from false. Only null is the default and
        /// gets omitted, so false is still written. For example, EnterInAccounts = false goes out
        /// as false, while leaving it null drops the member.
        /// </summary>
        [DataMember(Name = "enterInAccounts", EmitDefaultValue = false, Order = 8)]
        public bool? EnterInAccounts { get; set; }

        [DataMember(Name = "toDun", EmitDefaultValue = false, Order = 9)]
        public bool? ToDun { get; set; }

        [DataMember(Name = "variableSymbol", EmitDefaultValue = false, Order = 10)]
        public string VariableSymbol { get; set; }

        [DataMember(Name = "constantSymbol", EmitDefaultValue = false, Order = 11)]
        public string ConstantSymbol { get; set; }

        [DataMember(Name = "otherSymbol", EmitDefaultValue = false, Order = 12)]
        public string OtherSymbol { get; set; }

        [DataMember(Name = "paymentCalendar", EmitDefaultValue = false, Order = 13)]
        public bool? PaymentCalendar { get; set; }

        [DataMember(Name = "retention", EmitDefaultValue = false, Order = 14)]
        public bool? Retention { get; set; }

        /// <summary>
        /// Zero is not the default of decimal?, so Total = 0 is written and only null is omitted.
        /// </summary>
        [DataMember(Name = "total", EmitDefaultValue = false, Order = 15)]
        public decimal? Total { get; set; }

        /// <summary>
        /// Debit and credit accounts appear here and again on each item, and both levels are
        /// serialized independently.
        /// </summary>
        [DataMember(Name = "debitAccount", EmitDefaultValue = false, Order = 16)]
        public string DebitAccount { get; set; }

        [DataMember(Name = "creditAccount", EmitDefaultValue = false, Order = 17)]
        public string CreditAccount { get; set; }

        [DataMember(Name = "amount", EmitDefaultValue = false, Order = 18)]
        public decimal? Amount { get; set; }

        /// <summary>
        /// Expected to hold one of the PrireTraEnums.TypeCash values.
        /// </summary>
        [DataMember(Name = "typeCash", EmitDefaultValue = false, Order = 19)]
        public string TypeCash { get; set; }

        /// <summary>
        /// Expected to hold one of the PrireTraEnums.ApprovedType values.
        /// </summary>
        [DataMember(Name = "approvedType", EmitDefaultValue = false, Order = 20)]
        public string ApprovedType { get; set; }

        [DataMember(Name = "approvedDate", EmitDefaultValue = false, Order = 21)]
        public string ApprovedDate { get; set; }

        [DataMember(Name = "approvedPerson", EmitDefaultValue = false, Order = 22)]
        public string ApprovedPerson { get; set; }

        [DataMember(Name = "forRo", EmitDefaultValue = false, Order = 23)]
        public bool? ForRo { get; set; }

        [DataMember(Name = "forAccBook", EmitDefaultValue = false, Order = 24)]
        public bool? ForAccBook { get; set; }

        [DataMember(Name = "forBank", EmitDefaultValue = false, Order = 25)]
        public bool? ForBank { get; set; }

        [DataMember(Name = "forCash", EmitDefaultValue = false, Order = 26)]
        public bool? ForCash { get; set; }

        [DataMember(Name = "forInvoice", EmitDefaultValue = false, Order = 27)]
        public bool? ForInvoice { get; set; }

        [DataMember(Name = "note", EmitDefaultValue = false, Order = 28)]
        public string Note { get; set; }

        [DataMember(Name = "freeTextA", EmitDefaultValue = false, Order = 29)]
        public string FreeTextA { get; set; }

        [DataMember(Name = "freeTextB", EmitDefaultValue = false, Order = 30)]
        public string FreeTextB { get; set; }

        [DataMember(Name = "freeTextC", EmitDefaultValue = false, Order = 31)]
        public string FreeTextC { get; set; }

        [DataMember(Name = "freeTextD", EmitDefaultValue = false, Order = 32)]
        public string FreeTextD { get; set; }

        [DataMember(Name = "freeMemo", EmitDefaultValue = false, Order = 33)]
        public string FreeMemo { get; set; }

        [DataMember(Name = "closed", EmitDefaultValue = false, Order = 34)]
        public bool? Closed { get; set; }

        [DataMember(Name = "isCompleted", EmitDefaultValue = false, Order = 35)]
        public bool? IsCompleted { get; set; }

        /// <summary>
        /// The nested object is omitted only when the reference is null. An empty DuelCurrency with
        /// all members null is still written as an object with no members.
        /// </summary>
        [DataMember(Name = "currency", EmitDefaultValue = false, Order = 36)]
        public DuelCurrency Currency { get; set; }

        /// <summary>
        /// TypeOperation and TypeAccounting share the DuelLink shape: a reference given by id
        /// and/or label.
        /// </summary>
        [DataMember(Name = "typeOperation", EmitDefaultValue = false, Order = 37)]
        public DuelLink TypeOperation { get; set; }

        [DataMember(Name = "typeAccounting", EmitDefaultValue = false, Order = 38)]
        public DuelLink TypeAccounting { get; set; }

        [DataMember(Name = "duelCompany", EmitDefaultValue = false, Order = 39)]
        public DuelCompany DuelCompany { get; set; }

        [DataMember(Name = "bankAccount", EmitDefaultValue = false, Order = 40)]
        public DuelBankAccount BankAccount { get; set; }

        /// <summary>
        /// Centre, Activity and Contract use one shared class and also appear on each item.
        /// </summary>
        [DataMember(Name = "centre", EmitDefaultValue = false, Order = 41)]
        public DuelCentreActivityContract Centre { get; set; }

        [DataMember(Name = "activity", EmitDefaultValue = false, Order = 42)]
        public DuelCentreActivityContract Activity { get; set; }

        [DataMember(Name = "contract", EmitDefaultValue = false, Order = 43)]
        public DuelCentreActivityContract Contract { get; set; }

        /// <summary>
        /// Two document references of the same shape, each written independently.
        /// </summary>
        [DataMember(Name = "document1", EmitDefaultValue = false, Order = 44)]
        public DuelDocument Document1 { get; set; }

        [DataMember(Name = "document2", EmitDefaultValue = false, Order = 45)]
        public DuelDocument Document2 { get; set; }

        [DataMember(Name = "vatTable", EmitDefaultValue = false, Order = 46)]
        public DuelVatTable VatTable { get; set; }

        /// <summary>
        /// A null list is omitted. An empty list is not the default value, so it is written as an
        /// empty collection.
        /// </summary>
        [DataMember(Name = "items", EmitDefaultValue = false, Order = 47)]
        public System.Collections.Generic.List<CreateDuelAccountingDraftItem> Items { get; set; }

        /// <summary>
        /// Attachments follow the same rule: null is omitted and an empty list is written.
        /// </summary>
        [DataMember(Name = "binaryData", EmitDefaultValue = false, Order = 48)]
        public System.Collections.Generic.List<CreateDuelAccountingDraftBinaryData> BinaryData { get; set; }
    }

    /// <summary>
    /// One line of the draft. It carries its own accounts, VAT figures, quantity pricing and
    /// references, separate from the header.
    /// </summary>
    [DataContract]
    public sealed class CreateDuelAccountingDraftItem
    {
        /// <summary>
        /// A nullable short, so the value 0 is still written and only null is omitted.
        /// </summary>
        [DataMember(Name = "relevanceType", EmitDefaultValue = false, Order = 1)]
        public short? RelevanceType { get; set; }

        [DataMember(Name = "debitAccount", EmitDefaultValue = false, Order = 2)]
        public string DebitAccount { get; set; }

        [DataMember(Name = "creditAccount", EmitDefaultValue = false, Order = 3)]
        public string CreditAccount { get; set; }

        [DataMember(Name = "amount", EmitDefaultValue = false, Order = 4)]
        public decimal? Amount { get; set; }

        /// <summary>
        /// Expected to hold one of the PrireTraEnums.VatRateType values.
        /// </summary>
        [DataMember(Name = "vatRateType", EmitDefaultValue = false, Order = 5)]
        public string VatRateType { get; set; }

        [DataMember(Name = "vatRateLabel", EmitDefaultValue = false, Order = 6)]
        public string VatRateLabel { get; set; }

        /// <summary>
        /// No member derives Vat or Total from VatRate, Quantity or PricePerUnit. Each is sent as
        /// assigned, so keeping the numbers consistent is up to the caller.
        /// </summary>
        [DataMember(Name = "vatRate", EmitDefaultValue = false, Order = 7)]
        public decimal? VatRate { get; set; }

        [DataMember(Name = "vat", EmitDefaultValue = false, Order = 8)]
        public decimal? Vat { get; set; }

        [DataMember(Name = "total", EmitDefaultValue = false, Order = 9)]
        public decimal? Total { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false, Order = 10)]
        public string Description { get; set; }

        [DataMember(Name = "freeTextA", EmitDefaultValue = false, Order = 11)]
        public string FreeTextA { get; set; }

        [DataMember(Name = "freeTextB", EmitDefaultValue = false, Order = 12)]
        public string FreeTextB { get; set; }

        [DataMember(Name = "freeTextC", EmitDefaultValue = false, Order = 13)]
        public string FreeTextC { get; set; }

        [DataMember(Name = "freeTextD", EmitDefaultValue = false, Order = 14)]
        public string FreeTextD { get; set; }

        /// <summary>
        /// For example, Quantity 2 and PricePerUnit 50 do not set Amount or Total to 100. Those
        /// must be filled in separately.
        /// </summary>
        [DataMember(Name = "quantity", EmitDefaultValue = false, Order = 15)]
        public decimal? Quantity { get; set; }

        [DataMember(Name = "unit", EmitDefaultValue = false, Order = 16)]
        public string Unit { get; set; }

        [DataMember(Name = "pricePerUnit", EmitDefaultValue = false, Order = 17)]
        public decimal? PricePerUnit { get; set; }

        [DataMember(Name = "typeAccounting", EmitDefaultValue = false, Order = 18)]
        public DuelLink TypeAccounting { get; set; }

        [DataMember(Name = "centre", EmitDefaultValue = false, Order = 19)]
        public DuelCentreActivityContract Centre { get; set; }

        [DataMember(Name = "activity", EmitDefaultValue = false, Order = 20)]
        public DuelCentreActivityContract Activity { get; set; }

        [DataMember(Name = "contract", EmitDefaultValue = false, Order = 21)]
        public DuelCentreActivityContract Contract { get; set; }
    }

    /// <summary>
    /// A reference given by id and/or label. It is reused for operation and accounting types, VAT
    /// groups and country.
    /// </summary>
    [DataContract]
    public sealed class DuelLink
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "label", EmitDefaultValue = false, Order = 2)]
        public string Label { get; set; }
    }

    /// <summary>
    /// A currency reference with an optional rate and amount. Both are decimal?, so a value of 0 is
    /// still written.
    /// </summary>
    [DataContract]
    public sealed class DuelCurrency
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "label", EmitDefaultValue = false, Order = 2)]
        public string Label { get; set; }

        [DataMember(Name = "code", EmitDefaultValue = false, Order = 3)]
        public string Code { get; set; }

        [DataMember(Name = "rate", EmitDefaultValue = false, Order = 4)]
        public decimal? Rate { get; set; }

        [DataMember(Name = "amount", EmitDefaultValue = false, Order = 5)]
        public decimal? Amount { get; set; }
    }

    /// <summary>
    /// Used for centre, activity and contract alike. It adds Name to the id and label pair.
    /// </summary>
    [DataContract]
    public sealed class DuelCentreActivityContract
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "label", EmitDefaultValue = false, Order = 2)]
        public string Label { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false, Order = 3)]
        public string Name { get; set; }
    }

    /// <summary>
    /// A document reference. Number is an int? and Postfix is a separate string, and neither is
    /// combined with the other here.
    /// </summary>
    [DataContract]
    public sealed class DuelDocument
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "label", EmitDefaultValue = false, Order = 2)]
        public string Label { get; set; }

        [DataMember(Name = "number", EmitDefaultValue = false, Order = 3)]
        public int? Number { get; set; }

        [DataMember(Name = "postfix", EmitDefaultValue = false, Order = 4)]
        public string Postfix { get; set; }
    }

    /// <summary>
    /// A counterparty record embedded directly in the draft. Number and ZipCode are strings, so
    /// leading zeros are kept as typed.
    /// </summary>
    [DataContract]
    public sealed class DuelCompany
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "label", EmitDefaultValue = false, Order = 2)]
        public string Label { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false, Order = 3)]
        public string Name { get; set; }

        [DataMember(Name = "number", EmitDefaultValue = false, Order = 4)]
        public string Number { get; set; }

        [DataMember(Name = "vatId", EmitDefaultValue = false, Order = 5)]
        public string VatId { get; set; }

        [DataMember(Name = "street", EmitDefaultValue = false, Order = 6)]
        public string Street { get; set; }

        [DataMember(Name = "houseNumber", EmitDefaultValue = false, Order = 7)]
        public string HouseNumber { get; set; }

        [DataMember(Name = "streetNumber", EmitDefaultValue = false, Order = 8)]
        public string StreetNumber { get; set; }

        [DataMember(Name = "streetNumbers", EmitDefaultValue = false, Order = 9)]
        public string StreetNumbers { get; set; }

        [DataMember(Name = "place", EmitDefaultValue = false, Order = 10)]
        public string Place { get; set; }

        [DataMember(Name = "vatRegistered", EmitDefaultValue = false, Order = 11)]
        public bool? VatRegistered { get; set; }

        [DataMember(Name = "zipCode", EmitDefaultValue = false, Order = 12)]
        public string ZipCode { get; set; }

        /// <summary>
        /// Country is a DuelLink reference rather than free text.
        /// </summary>
        [DataMember(Name = "country", EmitDefaultValue = false, Order = 13)]
        public DuelLink Country { get; set; }
    }

    /// <summary>
    /// Bank details as three independent strings with no format checks.
    /// </summary>
    [DataContract]
    public sealed class DuelBankAccount
    {
        [DataMember(Name = "account", EmitDefaultValue = false, Order = 1)]
        public string Account { get; set; }

        [DataMember(Name = "bic", EmitDefaultValue = false, Order = 2)]
        public string Bic { get; set; }

        [DataMember(Name = "specificSymbol", EmitDefaultValue = false, Order = 3)]
        public string SpecificSymbol { get; set; }
    }

    /// <summary>
    /// One attached file. A null byte array is omitted, while an empty array is not the default
    /// value and is written.
    /// </summary>
    [DataContract]
    public sealed class CreateDuelAccountingDraftBinaryData
    {
        [DataMember(Name = "binaryData", EmitDefaultValue = false, Order = 1)]
        public byte[] BinaryData { get; set; }

        [DataMember(Name = "mimeType", EmitDefaultValue = false, Order = 2)]
        public string MimeType { get; set; }

        [DataMember(Name = "note", EmitDefaultValue = false, Order = 3)]
        public string Note { get; set; }

        [DataMember(Name = "fileName", EmitDefaultValue = false, Order = 4)]
        public string FileName { get; set; }
    }

    /// <summary>
    /// The draft record returned by CreateDraftAsync and GetDraftAsync. Its Id is a string, but the
    /// client methods take a Guid, so the caller must parse it.
    /// </summary>
    [DataContract]
    public sealed class DuelAccountingDraft
    {
        [DataMember(Name = "id", EmitDefaultValue = false, Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "isCompleted", EmitDefaultValue = false, Order = 2)]
        public bool? IsCompleted { get; set; }

        [DataMember(Name = "isProcessed", EmitDefaultValue = false, Order = 3)]
        public bool? IsProcessed { get; set; }

        [DataMember(Name = "createDate", EmitDefaultValue = false, Order = 4)]
        public string CreateDate { get; set; }

        [DataMember(Name = "processDate", EmitDefaultValue = false, Order = 5)]
        public string ProcessDate { get; set; }
    }

    /// <summary>
    /// VAT summary with base, tax and total per rate band, where the zero band has only a base.
    /// Nothing here sums the figures: with TaxStandardBase 100 and TaxStandard 21, TaxStandardTotal
    /// stays null unless 121 is assigned.
    /// </summary>
    [DataContract]
    public sealed class DuelVatTable
    {
        [DataMember(Name = "vatDate", EmitDefaultValue = false, Order = 1)]
        public string VatDate { get; set; }

        [DataMember(Name = "vatGroup", EmitDefaultValue = false, Order = 2)]
        public DuelLink VatGroup { get; set; }

        [DataMember(Name = "dateOfTaxableSupply", EmitDefaultValue = false, Order = 3)]
        public string DateOfTaxableSupply { get; set; }

        [DataMember(Name = "taxStandardBase", EmitDefaultValue = false, Order = 4)]
        public decimal? TaxStandardBase { get; set; }

        [DataMember(Name = "taxStandard", EmitDefaultValue = false, Order = 5)]
        public decimal? TaxStandard { get; set; }

        [DataMember(Name = "taxStandardTotal", EmitDefaultValue = false, Order = 6)]
        public decimal? TaxStandardTotal { get; set; }

        [DataMember(Name = "taxReducedBase", EmitDefaultValue = false, Order = 7)]
        public decimal? TaxReducedBase { get; set; }

        [DataMember(Name = "taxReduced", EmitDefaultValue = false, Order = 8)]
        public decimal? TaxReduced { get; set; }

        [DataMember(Name = "taxReducedTotal", EmitDefaultValue = false, Order = 9)]
        public decimal? TaxReducedTotal { get; set; }

        [DataMember(Name = "taxSecondaryBase", EmitDefaultValue = false, Order = 10)]
        public decimal? TaxSecondaryBase { get; set; }

        [DataMember(Name = "taxSecondary", EmitDefaultValue = false, Order = 11)]
        public decimal? TaxSecondary { get; set; }

        [DataMember(Name = "taxSecondaryTotal", EmitDefaultValue = false, Order = 12)]
        public decimal? TaxSecondaryTotal { get; set; }

        [DataMember(Name = "taxZeroBase", EmitDefaultValue = false, Order = 13)]
        public decimal? TaxZeroBase { get; set; }

        /// <summary>
        /// Nullable, so false is written and only an unset value is omitted.
        /// </summary>
        [DataMember(Name = "vatFromItems", EmitDefaultValue = false, Order = 14)]
        public bool? VatFromItems { get; set; }

        /// <summary>
        /// ExVatGroup and ExVat are a separate group reference and amount, written independently of
        /// the rate bands.
        /// </summary>
        [DataMember(Name = "exVatGroup", EmitDefaultValue = false, Order = 15)]
        public DuelLink ExVatGroup { get; set; }

        [DataMember(Name = "exVat", EmitDefaultValue = false, Order = 16)]
        public decimal? ExVat { get; set; }
    }
}
