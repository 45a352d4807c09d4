namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Místo, ve kterém byl doklad vystaven nebo vstoupil do penězenky.
    /// </summary>
    public enum ReceiptSource
    {
        /// <summary>
        /// Doklady z aplikace.
        /// </summary>
        Application = 0,

        /// <summary>
        /// Doklady z příkazové řádky.
        /// </summary>
        CommandLine = 1,
    }

    /// <summary>
    /// Deník dokladů.
    /// </summary>
    public interface IReceiptJournal
    {
        /// <summary>
        /// Uloží doklad a nastaví vyžadovaná předání do EET nebo do PrireTrau.
        /// </summary>
        bool Save(ReceiptData receipt, IEnumerable<DeliveryRequest> deliveries);

        /// <summary>
        /// Načte doklad včetně všech částek.
        /// </summary>
        ReceiptData GetReceipt(Guid receiptId);

        /// <summary>
        /// Najde doklady podle identifikátoru v jiném programu.
        /// </summary>
        IList<ReceiptData> FindByExternalId(string externalId);

        /// <summary>
        /// Najde předání, která je třeba dokončit.
        /// </summary>
        IList<DeliveryRecord> GetPendingDeliveries(Guid? receiptId = null);

        /// <summary>
        /// Najde závažně chybně předané doklady.
        /// </summary>
        IList<DeliveryRecord> GetFailedDeliveries();

        /// <summary>
        /// Najde všechna předání jednoho dokladu.
        /// </summary>
        IList<DeliveryRecord> GetDeliveries(Guid receiptId);

        /// <summary>
        /// Najde nedokončená předání s kontextem dokladu.
        /// </summary>
        IList<DeliveryOverview> GetUnsentOverview();

        /// <summary>
        /// Najde doklady s nekritickými varováními.
        /// </summary>
        IList<DeliveryOverview> GetWarnings();

        /// <summary>
        /// Najde shrnutí dokladů podle filtru.
        /// </summary>
        IList<ReceiptSummary> GetReceipts(JournalQuery query);

        /// <summary>
        /// Vrátí součet všech dokladů, které odpovídají filtru.
        /// </summary>
        JournalTotals GetReceiptTotals(JournalQuery query);

        /// <summary>
        /// Shrne všechny doklady a platby ve filtru včetně sazeb DPH.
        /// </summary>
        JournalPeriodSummary GetPeriodSummary(JournalQuery query);

        /// <summary>
        /// Změní stav, data a ruční vyřízení předání.
        /// </summary>
        bool UpdateDelivery(DeliveryRecord delivery);

        /// <summary>
        /// Vrátí aktuální počet dokladů čekajících na dodání.
        /// </summary>
        int CountPending();

        /// <summary>
        /// Vrátí aktuální počet závažných chyb při předání.
        /// </summary>
        int CountFailed();

        /// <summary>
        /// Vrátí aktuální počet chyb vyžadujících opravu dat nebo zásah obsluhy.
        /// </summary>
        int CountActionRequired();

        /// <summary>
        /// Uloží pohyb hotovosti v penězence.
        /// </summary>
        bool SaveCashMovement(CashMovementData movement);

        /// <summary>
        /// Uloží uzávěrku.
        /// </summary>
        CashClosingData Close(CashClosingRequest request);

        /// <summary>
        /// Vrátí rozpracovaný náhled uzávěrky bez jejího dokončení.
        /// </summary>
        CashClosingData GetClosingPreview();

        /// <summary>
        /// Najde uložené uzávěrky.
        /// </summary>
        IList<CashClosingData> GetClosings();

        /// <summary>
        /// Najde konkrétní uzávěrku.
        /// </summary>
        CashClosingData GetClosing(Guid closingId);

        /// <summary>
        /// Najde pohyby hotovosti podle data zápisu.
        /// </summary>
        IList<CashMovementData> GetCashMovements(DateTime? from = null);

        /// <summary>
        /// Vrátí stav hotovosti v penězence.
        /// </summary>
        CashState GetCashState();

        /// <summary>
        /// Zapíše databázi do souboru.
        /// </summary>
        void BackupTo(string filePath);
    }
}
