/*
 * Holds the application's settings as one observable object: receipt numbering, item defaults,
 * printing, the item data file, payment methods, QR payment details, and the EET and PrireTra
 * options. Every settable property except PrintWidth stores into a backing field through SetField,
 * which raises PropertyChanged only when the value really changes. The three receipt-number parts
 * also rebuild the derived DisplayReceiptNumber. The object round-trips through XmlSerializer, and
 * Copy and ContentEquals both reuse that XML form, so only what the serializer writes is copied or
 * compared. ToString lists the readable properties by reflection as name: value lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// XmlSerializer calls the public parameterless constructor before reading any element, so a
    /// stored file that lacks an element keeps the constructor default for that property.
    /// </summary>
    [Serializable]
    public sealed class Preferences : INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the defaults used for a new instance and for any element missing from stored XML.
        /// Members not assigned here keep language defaults. The identity strings (SubjectName,
        /// TaxIdNumber, BusinessId, CashRegisterId, Eic, EetCertificateThumbprint,
        /// EetDelegatingEic) stay null. CanChangeVatRate, IsQrCodePaymentEnabled,
        /// IsCardPaymentEnabled, IsNoPaymentNoteEnabled and IsEetMultipleTaxpayers stay false.
        /// </summary>
        public Preferences()
        {
            // The three receipt-number parts go through their setters, not the fields, so each
            // assignment rebuilds DisplayReceiptNumber. After the prefix it is "uct/0", because
            // the number is still 0 and the postfix is null. After the number it is "uct/1". After
            // the postfix it is "uct/1/" followed by the current year.
            ReceiptNumberPrefix = "uct/";
            ReceiptNumberNumber = 1;
            // The year is read once at construction, so the postfix does not change by itself
            // while the instance lives.
            ReceiptNumberPostfix = string.Format("/{0}", DateTime.Now.Year);
            IsCashRoundAmount = true;
            // Some defaults go straight to backing fields and others through setters. No handler
            // can be subscribed while the constructor runs, so beyond the receipt-number sample
            // the only difference is the skipped equality check.
            m_isCashPaymentEnabled = true;
            m_isNoPaymentEnabled = true;
            m_defaultPaymentMethod = Contracts.PaymentMethod.Cash;
            m_qrCodeDisplay = QrCodeDisplay.PaymentDialog;
            ItemPrice = 0m;
            ItemName = "Evidovaná tržba";
            SaveReceiptPath = AppPaths.DefaultArchiveDirectory;
            IsVatPayer = true;
            DefaultVatRate = DefaultVatRateOption.Basic;
            PrintFontName = "Consolas";
            PrintFontSize = 8.0f;
            PrintWidth = 40;
            PrintMode = PrintMode.Preview;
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
            m_eetEnvironment = Contracts.EetEnvironment.Playground;
            m_isEetVerification = false;
            // Both overdue-day defaults come from the public constants declared below, so other
            // code can refer to the same values.
            m_eetOverdueDays = DEFAULT_EET_OVERDUE_DAYS;
            m_isPrireTraEnabled = false;
            m_prireTraApiKey = "";
            m_prireTraOverdueDays = DEFAULT_PRIRETRA_OVERDUE_DAYS;
        }

        /// <summary>Default for <see cref="EetOverdueDays"/>.</summary>
        public const int DEFAULT_EET_OVERDUE_DAYS = 3;

        /// <summary>Default for <see cref="PrireTraOverdueDays"/>.</summary>
        public const int DEFAULT_PRIRETRA_OVERDUE_DAYS = 3;

        /// <summary>
        /// Derived display form of the receipt number; only UpdateReceiptNumberSample writes it,
        /// through the private setter.
        /// </summary>
        private string m_displayReceiptNumber;

        /// <summary>
        /// XmlIgnore keeps the derived value out of the stored XML. After deserialization it is
        /// rebuilt by the constructor and by any receipt-number setter that receives a different
        /// value, so it ends up matching the three stored parts.
        /// </summary>
        [XmlIgnore]
        public string DisplayReceiptNumber
        {
            get { return m_displayReceiptNumber; }

            private set
            {
                // Goes through SetField, so listeners receive PropertyChanged for
                // DisplayReceiptNumber whenever a change to one of the three parts changes the
                // combined text.
                SetField(ref m_displayReceiptNumber, value);
            }
        }

        /// <summary>
        /// The identity strings below have no format check here; any string, including null or
        /// empty, is stored as given.
        /// </summary>
        private string m_subjectName;

        public string SubjectName
        {
            get { return m_subjectName; }

            set
            {
                SetField(ref m_subjectName, value);
            }
        }

        private string m_taxIdNumber;

        public string TaxIdNumber
        {
            get { return m_taxIdNumber; }

            set
            {
                SetField(ref m_taxIdNumber, value);
            }
        }
        
        private string m_businessId;

        public string BusinessId
        {
            get { return m_businessId; }

            set
            {
                SetField(ref m_businessId, value);
            }
        }

        private string m_cashRegisterId;

        public string CashRegisterId
        {
            get { return m_cashRegisterId; }

            set
            {
                SetField(ref m_cashRegisterId, value);
            }
        }

        private string m_itemName;

        public string ItemName
        {
            get { return m_itemName; }

            set
            {
                SetField(ref m_itemName, value);
            }
        }
        
        /// <summary>
        /// Null is kept as a state distinct from 0, both in memory and through storage.
        /// </summary>
        private decimal? m_itemPrice;

        /// <summary>
        /// IsNullable = true makes a null price serialize as an element marked xsi:nil instead of
        /// being omitted. Without it, deserialization would skip the element and leave the
        /// constructor default of 0, so a stored null would come back as 0.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public decimal? ItemPrice
        {
            get { return m_itemPrice; }

            set
            {
                SetField(ref m_itemPrice, value);
            }
        }

        private string m_receiptNumberPrefix;

        public string ReceiptNumberPrefix
        {
            get { return m_receiptNumberPrefix; }

            set
            {
                // The sample is rebuilt only when SetField reports a real change. Assigning the
                // same prefix again raises no event and leaves DisplayReceiptNumber untouched.
                if (SetField(ref m_receiptNumberPrefix, value))
                {
                    UpdateReceiptNumberSample();
                }
            }
        }

        /// <summary>
        /// Numeric middle part of the receipt number. It is appended with default int formatting,
        /// so 42 with the default prefix gives "uct/42" followed by the postfix.
        /// </summary>
        private int m_receiptNumberNumber;

        public int ReceiptNumberNumber
        {
            get { return m_receiptNumberNumber; }

            set
            {
                // Same pattern as the prefix: a change notifies for this property first, then
                // rebuilds and notifies for DisplayReceiptNumber.
                if (SetField(ref m_receiptNumberNumber, value))
                {
                    UpdateReceiptNumberSample();
                }
            }
        }

        private string m_receiptNumberPostfix;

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

        /// <summary>
        /// DefaultVatRate and IsVatPayer are stored independently; nothing in this class ties one
        /// to the other.
        /// </summary>
        private DefaultVatRateOption m_defaultVatRate;

        public DefaultVatRateOption DefaultVatRate
        {
            get { return m_defaultVatRate; }

            set
            {
                SetField(ref m_defaultVatRate, value);
            }
        }

        private bool m_isVatPayer;

        public bool IsVatPayer
        {
            get { return m_isVatPayer; }

            set
            {
                SetField(ref m_isVatPayer, value);
            }
        }
        
        private string m_printFontName;

        public string PrintFontName
        {
            get { return m_printFontName; }

            set
            {
                SetField(ref m_printFontName, value);
            }
        }

        /// <summary>
        /// Stored as float so fractional sizes such as 8.5 survive; XmlSerializer writes it without
        /// regard to the current culture.
        /// </summary>
        private float m_printFontSize;

        public float PrintFontSize
        {
            get { return m_printFontSize; }

            set
            {
                SetField(ref m_printFontSize, value);
            }
        }

        /// <summary>
        /// PrintWidth is an auto-property, so unlike its neighbours, setting it raises no
        /// PropertyChanged. It is still serialized, and therefore still copied by Copy and compared
        /// by ContentEquals.
        /// </summary>
        public int PrintWidth { get; set; }
        
        private PrintMode m_printMode;

        public PrintMode PrintMode
        {
            get { return m_printMode; }

            set
            {
                SetField(ref m_printMode, value);
            }
        }

        /// <summary>
        /// Held as a full path in memory. The persistor may rewrite it relative to the application
        /// directory, but only in the copy it writes to disk.
        /// </summary>
        private string m_saveReceiptPath;

        public string SaveReceiptPath
        {
            get { return m_saveReceiptPath; }

            set
            {
                SetField(ref m_saveReceiptPath, value);
            }
        }


        private FileEncoding m_archiveEncoding;

        public FileEncoding ArchiveEncoding
        {
            get { return m_archiveEncoding; }

            set
            {
                SetField(ref m_archiveEncoding, value);
            }
        }

        private bool m_canChangeName;

        public bool CanChangeName
        {
            get { return m_canChangeName; }

            set
            {
                SetField(ref m_canChangeName, value);
            }
        }

        private bool m_canChangeQuantity;

        public bool CanChangeQuantity
        {
            get { return m_canChangeQuantity; }

            set
            {
                SetField(ref m_canChangeQuantity, value);
            }
        }

        private bool m_canChangePrice;

        public bool CanChangePrice
        {
            get { return m_canChangePrice; }

            set
            {
                SetField(ref m_canChangePrice, value);
            }
        }

        private bool m_canChangeVatRate;

        public bool CanChangeVatRate
        {
            get { return m_canChangeVatRate; }

            set
            {
                SetField(ref m_canChangeVatRate, value);
            }
        }

        private bool m_isSelectPrinterBeforePrint;

        public bool IsSelectPrinterBeforePrint
        {
            get { return m_isSelectPrinterBeforePrint; }

            set
            {
                SetField(ref m_isSelectPrinterBeforePrint, value);
            }
        }

        private bool m_isCashRoundAmount;

        public bool IsCashRoundAmount
        {
            get { return m_isCashRoundAmount; }

            set
            {
                SetField(ref m_isCashRoundAmount, value);
            }
        }

        private string m_printHeader;

        public string PrintHeader
        {
            get { return m_printHeader; }

            set
            {
                SetField(ref m_printHeader, value);
            }
        }

        private string m_printFooter;

        public string PrintFooter
        {
            get { return m_printFooter; }

            set
            {
                SetField(ref m_printFooter, value);
            }
        }

        /// <summary>
        /// No bounds are enforced here; 0 or negative counts are stored as given.
        /// </summary>
        private short m_printCopiesCount;

        public short PrintCopiesCount
        {
            get { return m_printCopiesCount; }

            set
            {
                SetField(ref m_printCopiesCount, value);
            }
        }

        private RevenueType m_revenueType;

        public RevenueType RevenueType
        {
            get { return m_revenueType; }

            set
            {
                SetField(ref m_revenueType, value);
            }
        }

        private string m_printUsedGoodsText;

        public string PrintUsedGoodsText
        {
            get { return m_printUsedGoodsText; }

            set
            {
                SetField(ref m_printUsedGoodsText, value);
            }
        }
        
        private string m_printArtworksText;

        public string PrintArtworksText
        {
            get { return m_printArtworksText; }

            set
            {
                SetField(ref m_printArtworksText, value);
            }
        }

        private string m_printAntiquesText;

        public string PrintAntiquesText
        {
            get { return m_printAntiquesText; }

            set
            {
                SetField(ref m_printAntiquesText, value);
            }
        }

        /// <summary>
        /// The data-file settings below are plain values with no range checks. Column widths, the
        /// search delay and the list length are stored exactly as assigned, including 0 or negative
        /// numbers.
        /// </summary>
        private bool m_isDbEnabled;

        public bool IsDbEnabled
        {
            get { return m_isDbEnabled; }

            set
            {
                SetField(ref m_isDbEnabled, value);
            }
        }
        
        private int m_dbLabelWidth;

        public int DbLabelWidth
        {
            get { return m_dbLabelWidth; }

            set
            {
                SetField(ref m_dbLabelWidth, value);
            }
        }

        private int m_dbNameWidth;

        public int DbNameWidth
        {
            get { return m_dbNameWidth; }

            set
            {
                SetField(ref m_dbNameWidth, value);
            }
        }

        private int m_dbCodeWidth;

        public int DbCodeWidth
        {
            get { return m_dbCodeWidth; }

            set
            {
                SetField(ref m_dbCodeWidth, value);
            }
        }

        private int m_dbAmountWidth;

        public int DbAmountWidth
        {
            get { return m_dbAmountWidth; }

            set
            {
                SetField(ref m_dbAmountWidth, value);
            }
        }

        private int m_dbRateWidth;

        public int DbRateWidth
        {
            get { return m_dbRateWidth; }

            set
            {
                SetField(ref m_dbRateWidth, value);
            }
        }

        /// <summary>
        /// A bare file name by default. The persistor keeps a relative name that lies inside the
        /// folder of the preferences file as it is, and resolves other names against that folder.
        /// </summary>
        private string m_dbFileName;

        public string DbFileName
        {
            get { return m_dbFileName; }

            set
            {
                SetField(ref m_dbFileName, value);
            }
        }

        private int m_dbSearchDelay;

        public int DbSearchDelay
        {
            get { return m_dbSearchDelay; }

            set
            {
                SetField(ref m_dbSearchDelay, value);
            }
        }

        private int m_dbItemsInList;

        public int DbItemsInList
        {
            get { return m_dbItemsInList; }

            set
            {
                SetField(ref m_dbItemsInList, value);
            }
        }

        private FileEncoding m_dbEncoding;

        public FileEncoding DbEncoding
        {
            get { return m_dbEncoding; }

            set
            {
                SetField(ref m_dbEncoding, value);
            }
        }

        /// <summary>
        /// Cash and no-payment start enabled; QR, card and the no-payment note start disabled.
        /// DefaultPaymentMethod is not checked against these flags here, so it can name a method
        /// whose flag is off.
        /// </summary>
        private bool m_isCashPaymentEnabled;

        public bool IsCashPaymentEnabled
        {
            get { return m_isCashPaymentEnabled; }

            set
            {
                SetField(ref m_isCashPaymentEnabled, value);
            }
        }

        private bool m_isQrCodePaymentEnabled;

        public bool IsQrCodePaymentEnabled
        {
            get { return m_isQrCodePaymentEnabled; }

            set
            {
                SetField(ref m_isQrCodePaymentEnabled, value);
            }
        }

        private QrCodeDisplay m_qrCodeDisplay;

        public QrCodeDisplay QrCodeDisplay
        {
            get { return m_qrCodeDisplay; }

            set
            {
                SetField(ref m_qrCodeDisplay, value);
            }
        }

        private bool m_isCardPaymentEnabled;

        public bool IsCardPaymentEnabled
        {
            get { return m_isCardPaymentEnabled; }

            set
            {
                SetField(ref m_isCardPaymentEnabled, value);
            }
        }

        private bool m_isNoPaymentEnabled;

        public bool IsNoPaymentEnabled
        {
            get { return m_isNoPaymentEnabled; }

            set
            {
                SetField(ref m_isNoPaymentEnabled, value);
            }
        }

        private bool m_isNoPaymentNoteEnabled;

        public bool IsNoPaymentNoteEnabled
        {
            get { return m_isNoPaymentNoteEnabled; }

            set
            {
                SetField(ref m_isNoPaymentNoteEnabled, value);
            }
        }

        private Contracts.PaymentMethod m_defaultPaymentMethod;

        public Contracts.PaymentMethod DefaultPaymentMethod
        {
            get { return m_defaultPaymentMethod; }

            set
            {
                SetField(ref m_defaultPaymentMethod, value);
            }
        }

        /// <summary>
        /// The QR payment details start as empty strings; no IBAN, SWIFT or symbol format is
        /// checked in this class.
        /// </summary>
        private string m_qrCodeSpecificSymbol;

        public string QrCodeSpecificSymbol
        {
            get { return m_qrCodeSpecificSymbol; }

            set
            {
                SetField(ref m_qrCodeSpecificSymbol, value);
            }
        }

        private string m_qrCodeIban;

        public string QrCodeIban
        {
            get { return m_qrCodeIban; }

            set
            {
                SetField(ref m_qrCodeIban, value);
            }
        }

        private string m_qrCodeSwift;

        public string QrCodeSwift
        {
            get { return m_qrCodeSwift; }

            set
            {
                SetField(ref m_qrCodeSwift, value);
            }
        }

        private string m_qrCodeName;

        public string QrCodeName
        {
            get { return m_qrCodeName; }

            set
            {
                SetField(ref m_qrCodeName, value);
            }
        }

        private string m_qrCodeMessage;

        public string QrCodeMessage
        {
            get { return m_qrCodeMessage; }

            set
            {
                SetField(ref m_qrCodeMessage, value);
            }
        }
        
        /// <summary>
        /// EET starts disabled, in the Playground environment, without verification and with the
        /// default overdue days. Its identifier and certificate fields stay null until set.
        /// </summary>
        private bool m_isEetEnabled;

        public bool IsEetEnabled
        {
            get { return m_isEetEnabled; }

            set
            {
                SetField(ref m_isEetEnabled, value);
            }
        }

        private string m_eic;

        public string Eic
        {
            get { return m_eic; }

            set
            {
                SetField(ref m_eic, value);
            }
        }

        private Contracts.EetEnvironment m_eetEnvironment;

        public Contracts.EetEnvironment EetEnvironment
        {
            get { return m_eetEnvironment; }

            set
            {
                SetField(ref m_eetEnvironment, value);
            }
        }

        private bool m_isEetVerification;

        public bool IsEetVerification
        {
            get { return m_isEetVerification; }

            set
            {
                SetField(ref m_isEetVerification, value);
            }
        }

        /// <summary>
        /// Only the thumbprint is stored here, not the certificate itself.
        /// </summary>
        private string m_eetCertificateThumbprint;

        public string EetCertificateThumbprint
        {
            get { return m_eetCertificateThumbprint; }

            set
            {
                SetField(ref m_eetCertificateThumbprint, value);
            }
        }

        private string m_eetDelegatingEic;

        public string EetDelegatingEic
        {
            get { return m_eetDelegatingEic; }

            set
            {
                SetField(ref m_eetDelegatingEic, value);
            }
        }

        private bool m_isEetMultipleTaxpayers;

        public bool IsEetMultipleTaxpayers
        {
            get { return m_isEetMultipleTaxpayers; }

            set
            {
                SetField(ref m_isEetMultipleTaxpayers, value);
            }
        }

        /// <summary>
        /// Defaults to DEFAULT_EET_OVERDUE_DAYS; no range is enforced, so any int is stored.
        /// </summary>
        private int m_eetOverdueDays;

        public int EetOverdueDays
        {
            get { return m_eetOverdueDays; }

            set
            {
                SetField(ref m_eetOverdueDays, value);
            }
        }

        /// <summary>
        /// PrireTra starts disabled with an empty key and DEFAULT_PRIRETRA_OVERDUE_DAYS; like the
        /// EET days, the day count has no range check.
        /// </summary>
        private bool m_isPrireTraEnabled;

        public bool IsPrireTraEnabled
        {
            get { return m_isPrireTraEnabled; }

            set
            {
                SetField(ref m_isPrireTraEnabled, value);
            }
        }

        private string m_prireTraApiKey;

        public string PrireTraApiKey
        {
            get { return m_prireTraApiKey; }

            set
            {
                SetField(ref m_prireTraApiKey, value);
            }
        }

        private int m_prireTraOverdueDays;

        public int PrireTraOverdueDays
        {
            get { return m_prireTraOverdueDays; }

            set
            {
                SetField(ref m_prireTraOverdueDays, value);
            }
        }

        /// <summary>
        /// Deep copy by an XML round trip: serialize to bytes, then deserialize into a fresh
        /// instance. Only what XmlSerializer writes survives. DisplayReceiptNumber is rebuilt by
        /// the constructor and setters, and no PropertyChanged subscribers carry over to the copy.
        /// </summary>
        public Preferences Copy()
        {
            // The MemoryStream wraps the serialized bytes and starts at position 0, so Deserialize
            // reads the whole document.
            using (var ms = new MemoryStream(Serialize(this)))
            {
                return (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(ms);
            }
        }

        /// <summary>
        /// Equality of content, not identity: both objects are serialized and the XML is compared
        /// byte for byte. Every serialized property is compared without listing them, while the
        /// XmlIgnore'd DisplayReceiptNumber is covered only through its three parts.
        /// </summary>
        public bool ContentEquals(Preferences other)
        {
            // A null argument is never equal, and no serialization runs.
            if (other == null)
                return false;

            // Same instance short-circuits to true without serializing.
            if (ReferenceEquals(this, other))
                return true;

            return Serialize(this).SequenceEqual(Serialize(other));
        }

        /// <summary>
        /// Writes the XML form used by both Copy and ContentEquals; both sides are serialized the
        /// same way, so equal property values give equal bytes.
        /// </summary>
        private static byte[] Serialize(Preferences preferences)
        {
            using(var ms = new MemoryStream())
            {
                new XmlSerializer(typeof(Preferences)).Serialize(ms, preferences);
                // ToArray returns all bytes written, independent of the stream's current position.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes one "Name: value" line per public, readable, non-indexed instance property, in
        /// the order reflection returns them. DisplayReceiptNumber is included, since it is public
        /// even though it is not serialized.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var prop in typeof(Preferences)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                // InvariantCulture keeps numbers stable: PrintFontSize 8.5 prints "8.5" even under
                // a culture that uses a decimal comma. A null value prints as an empty string.
                sb.Append(prop.Name).Append(": ").AppendLine(Convert.ToString(prop.GetValue(this), CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Raised by SetField with the changed property's name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared setter for the observable properties. When the new value equals the current one
        /// under EqualityComparer&lt;T&gt;.Default, it returns false and raises nothing; strings
        /// compare ordinally and enums, numbers and nullables by value. Otherwise it stores the
        /// value, raises PropertyChanged with the caller's name from CallerMemberName, and returns
        /// true so the caller can react only to a real change.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // Copying the delegate to a local first means a subscriber detaching between the null
            // check and the call cannot make the call hit null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));

            return true;
        }

        /// <summary>
        /// Concatenates prefix, number and postfix, with null parts contributing nothing. Prefix
        /// "A", number 7 and a null postfix give "A7".
        /// </summary>
        private void UpdateReceiptNumberSample()
        {
            DisplayReceiptNumber = ReceiptNumberPrefix + ReceiptNumberNumber + ReceiptNumberPostfix;
        }
    }
}
