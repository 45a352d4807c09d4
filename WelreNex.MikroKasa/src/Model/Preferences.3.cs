/*
 * Holds the cash register's settings as one object that is change-notifying and XML-serializable.
 * Every backed property setter passes through SetField, which stores the value and raises
 * PropertyChanged only when the value really differs. The three receipt-number parts also rebuild
 * the read-only DisplayReceiptNumber whenever one of them changes. Copy and ContentEquals both
 * work on the XmlSerializer byte image produced by Serialize, so only public read/write state
 * takes part in them. ToString lists every readable public property by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// XmlSerializer builds instances through the public parameterless constructor and then assigns
    /// public read/write properties, so any setting meant to persist must keep a public getter and
    /// setter.
    /// </summary>
    [Serializable]
    public sealed class Preferences : INotifyPropertyChanged
    {
        /// <summary>
        /// Derived value only, written solely by UpdateReceiptNumberSample and never persisted.
        /// </summary>
        private string m_displayReceiptNumber;
        private string m_printFontName;
        private float m_printFontSize;
        private PrintMode m_printMode;
        private string m_subjectName;
        private string m_taxIdNumber;
        private string m_businessId;
        private string m_cashRegisterId;
        private string m_itemName;
        /// <summary>
        /// Nullable so that an unset price can be told apart from an explicit zero.
        /// </summary>
        private decimal? m_itemPrice;
        private string m_receiptNumberPrefix;
        /// <summary>
        /// Middle part of the receipt number, concatenated as plain decimal digits with no padding.
        /// </summary>
        private int m_receiptNumberNumber;
        private string m_receiptNumberPostfix;
        private string m_printHeader;
        private string m_printFooter;
        private short m_printCopiesCount;
        private string m_printUsedGoodsText;
        private string m_printArtworksText;
        private string m_printAntiquesText;
        private string m_saveReceiptPath;
        private FileEncoding m_archiveEncoding;
        private bool m_canChangeName;
        private bool m_canChangeQuantity;
        private bool m_canChangePrice;
        private bool m_canChangeVatRate;
        private bool m_isVatPayer;
        private DefaultVatRateOption m_defaultVatRate;
        private bool m_isSelectPrinterBeforePrint;
        private bool m_isCashRoundAmount;
        private RevenueType m_revenueType;
        private bool m_isDbEnabled;
        private int m_dbLabelWidth;
        private int m_dbNameWidth;
        private int m_dbCodeWidth;
        private int m_dbAmountWidth;
        private int m_dbRateWidth;
        private string m_dbFileName;
        private int m_dbSearchDelay;
        private int m_dbItemsInList;
        private FileEncoding m_dbEncoding;
        private bool m_isCashPaymentEnabled;
        private bool m_isCardPaymentEnabled;
        private bool m_isNoPaymentEnabled;
        private bool m_isNoPaymentNoteEnabled;
        private PaymentMethod m_defaultPaymentMethod;
        private bool m_isQrCodePaymentEnabled;
        private QrCodeDisplay m_qrCodeDisplay;
        private string m_qrCodeSpecificSymbol;
        private string m_qrCodeIban;
        private string m_qrCodeSwift;
        private string m_qrCodeName;
        private string m_qrCodeMessage;
        private bool m_isEetEnabled;
        private string m_eic;
        private EetEnvironment m_eetEnvironment;
        private bool m_isEetVerification;
        private string m_eetCertificateThumbprint;
        private string m_eetDelegatingEic;
        private bool m_isEetMultipleTaxpayers;
        private int m_eetOverdueDays;
        private bool m_isPrireTraEnabled;
        private string m_prireTraApiKey;
        private int m_prireTraOverdueDays;

        /// <summary>
        /// Defaults are assigned here before XmlSerializer overwrites them with stored values, so
        /// any element missing from a settings file keeps the value set below. Some members go
        /// through their property setters and others write fields directly; before construction
        /// ends there can be no PropertyChanged subscribers, so the difference matters only where a
        /// setter has side effects.
        /// </summary>
        public Preferences()
        {
            // The receipt parts must go through their setters so DisplayReceiptNumber gets built.
            // Traced in order: after the prefix it is "uct/" + 0 + null = "uct/0", after the
            // number "uct/1", and after the postfix "uct/1/" followed by the current year.
            ReceiptNumberPrefix = "uct/";
            ReceiptNumberNumber = 1;
            ReceiptNumberPostfix = string.Format("/{0}",
                DateTime.Now.Year);
            IsCashRoundAmount = true;
            
            m_isCashPaymentEnabled = true;
            m_isNoPaymentEnabled = true;
            m_defaultPaymentMethod = PaymentMethod.Unknown;
            m_qrCodeDisplay = QrCodeDisplay.PaymentDialog;
            // Changes the field from null to 0, so a new instance starts with an explicit zero
            // price rather than an unset one.
            ItemPrice = 0;
            ItemName = "Evidovaná tržba";
            SaveReceiptPath = AppPaths.DefaultArchiveDirectory;
            m_isVatPayer = true;
            m_defaultVatRate = DefaultVatRateOption.Basic;
            m_printFontName = "Consolas";
            m_printFontSize = 8f;
            PrintWidth = 40;
            m_printMode = PrintMode.Preview;
            IsSelectPrinterBeforePrint = true;
            PrintCopiesCount = 1;
            CanChangeName = true;
            CanChangeQuantity = true;
            CanChangePrice = true;
            PrintHeader = "Firma ABC\n123456 Město\ntel.: 123 456789";
            PrintFooter = "=== Děkujeme za Váš nákup ===\n   Zpracováno aplikací mikroKASA.";
            PrintUsedGoodsText = "Zvláštní režim - použité zboží";
            PrintArtworksText = "Zvláštní režim - umělecká díla";
            PrintAntiquesText = "Zvláštní režim - sběratelské předměty a starožitnosti";
            m_dbEncoding = FileEncoding.Utf8;
            m_archiveEncoding = FileEncoding.Utf8;
            m_revenueType = RevenueType.Standard;
            m_isDbEnabled = false;
            m_dbLabelWidth = 60;
            m_dbNameWidth = 100;
            m_dbCodeWidth = 120;
            m_dbAmountWidth = 50;
            m_dbRateWidth = 50;
            m_dbFileName = "mikroKASA_data.csv";
            m_dbSearchDelay = 500;
            m_dbItemsInList = 30;
            QrCodeMessage = "";
            QrCodeSpecificSymbol = "";            
            QrCodeName = "";
            QrCodeIban = "";
            QrCodeSwift = "";
            m_isEetEnabled = false;
            m_eetEnvironment = EetEnvironment.Playground;
            m_isEetVerification = false;
            // Uses the shared constants declared further down so the default can also be
            // referenced outside this class.
            m_eetOverdueDays = DEFAULT_EET_OVERDUE_DAYS;
            m_isPrireTraEnabled = false;
            m_prireTraApiKey = "";
            m_prireTraOverdueDays = DEFAULT_PRIRETRA_OVERDUE_DAYS;
        }

        /// <summary>
        /// Excluded from XML and given a private setter, so it is never read from a file. After
        /// deserialization it still matches the stored parts, because the deserializer assigns them
        /// through their setters. Where a stored part equals the constructor default, no change is
        /// raised, but the value built in the constructor is already consistent.
        /// </summary>
        [XmlIgnore]
        public string DisplayReceiptNumber
        {
            get { return m_displayReceiptNumber; }
            // Even though only this class can write it, the setter goes through SetField so bound
            // views learn about the recomputed sample.
            private set { SetField(ref m_displayReceiptNumber, value); }
        }

        public string SubjectName
        {
            get { return m_subjectName; }
            set { SetField(ref m_subjectName, value); }
        }

        public string TaxIdNumber
        {
            get { return m_taxIdNumber; }
            set { SetField(ref m_taxIdNumber, value); }
        }

        public string BusinessId
        {
            get { return m_businessId; }
            set { SetField(ref m_businessId, value); }
        }

        public string CashRegisterId
        {
            get { return m_cashRegisterId; }
            set { SetField(ref m_cashRegisterId, value); }
        }

        public string ItemName
        {
            get { return m_itemName; }
            set { SetField(ref m_itemName, value); }
        }

        /// <summary>
        /// With IsNullable set, a null price is written as an element marked nil and read back as
        /// null, instead of falling back to the constructor's 0.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public decimal? ItemPrice
        {
            get { return m_itemPrice; }
            set { SetField(ref m_itemPrice, value); }
        }

        public string ReceiptNumberPrefix
        {
            get { return m_receiptNumberPrefix; }
            set
            {
                // SetField returns false for an identical value, so assigning the same prefix
                // again neither notifies nor recomputes the sample.
                if (SetField(ref m_receiptNumberPrefix, value))
                {
                    UpdateReceiptNumberSample();
                }
            }
        }

        public int ReceiptNumberNumber
        {
            get { return m_receiptNumberNumber; }
            set
            {
                // Same rule as the prefix: the sample is rebuilt only after a real change, and it
                // reads the already updated field.
                if (SetField(ref m_receiptNumberNumber, value))
                {
                    UpdateReceiptNumberSample();
                }
            }
        }

        public string ReceiptNumberPostfix
        {
            get { return m_receiptNumberPostfix; }
            set
            {
                if (SetField(ref m_receiptNumberPostfix, value))
                {
                    UpdateReceiptNumberSample();
                }
            }
        }
        
        public DefaultVatRateOption DefaultVatRate
        {
            get { return m_defaultVatRate; }
            set { SetField(ref m_defaultVatRate, value); }
        }

        public bool IsVatPayer
        {
            get { return m_isVatPayer; }
            set { SetField(ref m_isVatPayer, value); }
        }

        public string PrintFontName
        {
            get { return m_printFontName; }
            set { SetField(ref m_printFontName, value); }
        }

        public float PrintFontSize
        {
            get { return m_printFontSize; }
            set { SetField(ref m_printFontSize, value); }
        }

        /// <summary>
        /// Auto-property outside SetField, so changing it raises no PropertyChanged. It is still
        /// serialized and therefore still counts in Copy and ContentEquals.
        /// </summary>
        public int PrintWidth { get; set; }

        public PrintMode PrintMode
        {
            get { return m_printMode; }
            set { SetField(ref m_printMode, value); }
        }

        public string SaveReceiptPath
        {
            get { return m_saveReceiptPath; }
            set { SetField(ref m_saveReceiptPath, value); }
        }

        public FileEncoding ArchiveEncoding
        {
            get { return m_archiveEncoding; }
            set { SetField(ref m_archiveEncoding, value); }
        }

        public bool CanChangeName
        {
            get { return m_canChangeName; }
            set { SetField(ref m_canChangeName, value); }
        }

        public bool CanChangeQuantity
        {
            get { return m_canChangeQuantity; }
            set { SetField(ref m_canChangeQuantity, value); }
        }

        public bool CanChangePrice
        {
            get { return m_canChangePrice; }
            set { SetField(ref m_canChangePrice, value); }
        }

        public bool CanChangeVatRate
        {
            get { return m_canChangeVatRate; }
            set { SetField(ref m_canChangeVatRate, value); }
        }

        public bool IsSelectPrinterBeforePrint
        {
            get { return m_isSelectPrinterBeforePrint; }
            set { SetField(ref m_isSelectPrinterBeforePrint, value); }
        }

        public bool IsCashRoundAmount
        {
            get { return m_isCashRoundAmount; }
            set { SetField(ref m_isCashRoundAmount, value); }
        }

        public string PrintHeader
        {
            get { return m_printHeader; }
            set { SetField(ref m_printHeader, value); }
        }

        public string PrintFooter
        {
            get { return m_printFooter; }
            set { SetField(ref m_printFooter, value); }
        }

        public short PrintCopiesCount
        {
            get { return m_printCopiesCount; }
            set { SetField(ref m_printCopiesCount, value); }
        }

        public RevenueType RevenueType
        {
            get { return m_revenueType; }
            set { SetField(ref m_revenueType, value); }
        }
        public string PrintUsedGoodsText
        {
            get { return m_printUsedGoodsText; }
            set { SetField(ref m_printUsedGoodsText, value); }
        }
        public string PrintArtworksText
        {
            get { return m_printArtworksText; }
            set { SetField(ref m_printArtworksText, value); }
        }
        public string PrintAntiquesText
        {
            get { return m_printAntiquesText; }
            set { SetField(ref m_printAntiquesText, value); }
        }

        public bool IsDbEnabled
        {
            get { return m_isDbEnabled; }
            set { SetField(ref m_isDbEnabled, value); }
        }

        public int DbLabelWidth
        {
            get { return m_dbLabelWidth; }
            set { SetField(ref m_dbLabelWidth, value); }
        }

        public int DbNameWidth
        {
            get { return m_dbNameWidth; }
            set { SetField(ref m_dbNameWidth, value); }
        }

        public int DbCodeWidth
        {
            get { return m_dbCodeWidth; }
            set { SetField(ref m_dbCodeWidth, value); }
        }

        public int DbAmountWidth
        {
            get { return m_dbAmountWidth; }
            set { SetField(ref m_dbAmountWidth, value); }
        }

        public int DbRateWidth
        {
            get { return m_dbRateWidth; }
            set { SetField(ref m_dbRateWidth, value); }
        }

        public string DbFileName
        {
            get { return m_dbFileName; }
            set { SetField(ref m_dbFileName, value); }
        }

        public int DbSearchDelay
        {
            get { return m_dbSearchDelay; }
            set { SetField(ref m_dbSearchDelay, value); }
        }

        public int DbItemsInList
        {
            get { return m_dbItemsInList; }
            set { SetField(ref m_dbItemsInList, value); }
        }

        public FileEncoding DbEncoding
        {
            get { return m_dbEncoding; }
            set { SetField(ref m_dbEncoding, value); }
        }

        public bool IsCashPaymentEnabled
        {
            get { return m_isCashPaymentEnabled; }
            set { SetField(ref m_isCashPaymentEnabled, value); }
        }

        public bool IsQrCodePaymentEnabled
        {
            get { return m_isQrCodePaymentEnabled; }
            set { SetField(ref m_isQrCodePaymentEnabled, value); }
        }

        public QrCodeDisplay QrCodeDisplay
        {
            get { return m_qrCodeDisplay; }
            set { SetField(ref m_qrCodeDisplay, value); }
        }

        public bool IsCardPaymentEnabled
        {
            get { return m_isCardPaymentEnabled; }
            set { SetField(ref m_isCardPaymentEnabled, value); }
        }

        public bool IsNoPaymentEnabled
        {
            get { return m_isNoPaymentEnabled; }
            set { SetField(ref m_isNoPaymentEnabled, value); }
        }

        public bool IsNoPaymentNoteEnabled
        {
            get { return m_isNoPaymentNoteEnabled; }
            set { SetField(ref m_isNoPaymentNoteEnabled, value); }
        }

        public PaymentMethod DefaultPaymentMethod
        {
            get { return m_defaultPaymentMethod; }
            set { SetField(ref m_defaultPaymentMethod, value); }
        }

        public string QrCodeSpecificSymbol
        {
            get { return m_qrCodeSpecificSymbol; }
            set { SetField(ref m_qrCodeSpecificSymbol, value); }
        }

        public string QrCodeIban
        {
            get { return m_qrCodeIban; }
            set { SetField(ref m_qrCodeIban, value); }
        }

        public string QrCodeSwift
        {
            get { return m_qrCodeSwift; }
            set { SetField(ref m_qrCodeSwift, value); }
        }

        public string QrCodeName
        {
            get { return m_qrCodeName; }
            set { SetField(ref m_qrCodeName, value); }
        }

        public string QrCodeMessage
        {
            get { return m_qrCodeMessage; }
            set { SetField(ref m_qrCodeMessage, value); }
        }

        public bool IsEetEnabled
        {
            get { return m_isEetEnabled; }
            set { SetField(ref m_isEetEnabled, value); }
        }
        public string Eic
        {
            get { return m_eic; }
            set { SetField(ref m_eic, value); }
        }
        public EetEnvironment EetEnvironment
        {
            get { return m_eetEnvironment; }
            set { SetField(ref m_eetEnvironment, value); }
        }
        public bool IsEetVerification
        {
            get { return m_isEetVerification; }
            set { SetField(ref m_isEetVerification, value); }
        }
        /// <summary>
        /// Otisk (thumbprint) certifikátu EET.
        /// </summary>
        public string EetCertificateThumbprint
        {
            get { return m_eetCertificateThumbprint; }
            set { SetField(ref m_eetCertificateThumbprint, value); }
        }
        public string EetDelegatingEic
        {
            get { return m_eetDelegatingEic; }
            set { SetField(ref m_eetDelegatingEic, value); }
        }
        public bool IsEetMultipleTaxpayers
        {
            get { return m_isEetMultipleTaxpayers; }
            set { SetField(ref m_isEetMultipleTaxpayers, value); }
        }
        public int EetOverdueDays
        {
            get { return m_eetOverdueDays; }
            set { SetField(ref m_eetOverdueDays, value); }
        }

        public bool IsPrireTraEnabled
        {
            get { return m_isPrireTraEnabled; }
            set { SetField(ref m_isPrireTraEnabled, value); }
        }
        public string PrireTraApiKey
        {
            get { return m_prireTraApiKey; }
            set { SetField(ref m_prireTraApiKey, value); }
        }
        public int PrireTraOverdueDays
        {
            get { return m_prireTraOverdueDays; }
            set { SetField(ref m_prireTraOverdueDays, value); }
        }

        /// <summary>
        /// Public so other code can compare against or reset to the default that the constructor
        /// uses.
        /// </summary>
        public const int DEFAULT_EET_OVERDUE_DAYS = 3;
        public const int DEFAULT_PRIRETRA_OVERDUE_DAYS = 3;

        /// <summary>
        /// Raised synchronously on the thread that called the setter, after the field already holds
        /// the new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Produces an independent deep copy by round-tripping this instance through XML, so the
        /// copy shares no mutable state with the original. Because the copy is a fresh instance
        /// built by the deserializer, it starts with no PropertyChanged subscribers.
        /// </summary>
        public Preferences Copy()
        {
            // The serialized bytes are wrapped in a fresh stream at position zero, which lets
            // Deserialize read them from the start without any seeking.
            using (MemoryStream uStream = new MemoryStream(Serialize(this)))
            {
                XmlSerializer uSerializer = new XmlSerializer(typeof(Preferences));
                return (Preferences)uSerializer.Deserialize(uStream);
            }
        }

        /// <summary>
        /// Compares settings by their XML form rather than member by member, so a newly added
        /// public read/write property is covered automatically. DisplayReceiptNumber is skipped,
        /// but it is derived from serialized parts anyway.
        /// </summary>
        public bool ContentEquals(Preferences other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Byte-by-byte comparison via SequenceEqual: any difference in the emitted text
            // counts, including a differently formatted number. For example, a price of 1.0
            // against 1.00 gives unequal bytes even though the two decimals compare equal.
            return Serialize(this).SequenceEqual(Serialize(other));
        }

        /// <summary>
        /// Creates a new XmlSerializer on every call and returns the whole stream content. Copy and
        /// ContentEquals both depend on this method producing the same bytes for the same state.
        /// </summary>
        private static byte[] Serialize(Preferences preferences)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Preferences));
                serializer.Serialize(stream, preferences);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds one "Name: value" line per property, using the invariant culture so numbers such
        /// as the font size always print with a dot. A null value prints as an empty string, since
        /// Convert.ToString returns String.Empty for null.
        /// </summary>
        public override string ToString()
        {
            StringBuilder uBuilder = new StringBuilder();
            // Indexers are filtered out because GetValue without index arguments would throw on
            // them. The output follows the order returned by GetProperties, which is not
            // guaranteed to match declaration order.
            var uProperties = from p in typeof(Preferences).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                              where p.CanRead && p.GetIndexParameters().Length == 0
                              select p;
            foreach (PropertyInfo uProperty in uProperties)
            {
                uBuilder
                    .Append(uProperty.Name)
                    .Append(": ")
                    .AppendLine(Convert.ToString(uProperty.GetValue(this), System.Globalization.CultureInfo.InvariantCulture));
            }
            return uBuilder.ToString();
        }

        /// <summary>
        /// Central setter helper: CallerMemberName fills in the calling property's name, and the
        /// returned flag lets callers run follow-up work only after a real change.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality: strings compare by value, and decimals compare
            // numerically, ignoring scale. For example, assigning 1.00 while 1.0 is stored counts
            // as equal, so the field keeps 1.0 and nothing is raised.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            // The field is assigned before the event fires, so handlers reading the property
            // already see the new value.
            field = value;
            // With no subscribers, the null-conditional call simply skips raising the event; the
            // field is still updated.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// Recomputes the display sample from the current fields, so it must run after the changed
        /// part has already been stored.
        /// </summary>
        private void UpdateReceiptNumberSample()
        {
            // Plain concatenation in which a null part contributes nothing. For example, prefix
            // "uct/", number 12 and postfix "/A" give "uct/12/A".
            DisplayReceiptNumber = ReceiptNumberPrefix
                + ReceiptNumberNumber
                + ReceiptNumberPostfix;
        }
    }
}
