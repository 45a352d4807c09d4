/*
 * Declares model contracts for printing, archiving, the clock, and the preference and app-setting
 * stores, plus enums for print modes and outcomes, revenue types, VAT rates and file encodings.
 * SelectPrinter returns a PrintTarget, the same type Print takes alongside the text and
 * preferences.
 */
using System;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
    public interface IReceiptPrinter
    {
        PrintTarget SelectPrinter(Preferences preferences);
        PrintResult Print(string receiptText, Preferences preferences, PrintTarget target);
    }

    public interface IReceiptArchive
    {
        ArchiveResult Save(Receipt receipt, string receiptText, Preferences preferences);
        /// <summary>
        /// This overload takes the number and issue time directly and adds an overwrite flag,
        /// unlike the overload taking a Receipt.
        /// </summary>
        ArchiveResult Save(string number, DateTime issuedAt, string receiptText, Preferences preferences, bool overwrite);
    }

    public interface IClock
    {
        DateTime Now { get; }
    }

    public interface IPreferencesStore
    {
        Preferences Current { get; }
        event EventHandler<PreferencesChangedEventArgs> Changed;
        /// <summary>
        /// Replace takes a whole Preferences object; Save is a separate call.
        /// </summary>
        void Replace(Preferences newPreferences);
        void Save();
    }

    public interface IAppSettingsStore
    {
        AppSettings Current { get; }
        void Save();
    }

    public enum PrintMode
    {
        DoNotPrint,
        Preview,
        PreviewAndPrint,
        PrintWithoutPreview
    }

    public enum PrintStatus
    {
        Printed,
        Failed
    }

    public enum RevenueType
    {
        Standard,
        UsedGoods,
        Artworks,
        Antiques
    }

    public enum VatRate
    {
        Basic,
        Reduced,
        Zero
    }

    public enum FileEncoding
    {
        Utf8,
        Windows1250,
        Cp852
    }
}
