namespace WelreNex.MikroKasa.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Trvalý záznam jednoho pokusu o EET zprávu.
    /// </summary>
    public sealed class EetAttemptData
    {
        /// <summary>
        /// UUID zprávy pokusu.
        /// </summary>
        public Guid? MessageUuid { get; set; }

        /// <summary>
        /// Byl tento pokus první v řadě.
        /// </summary>
        public bool IsFirstSending { get; set; }

        /// <summary>
        /// Okamžik odeslání.
        /// </summary>
        public DateTime SentAt { get; set; }

        /// <summary>
        /// Výsledek pokusu.
        /// </summary>
        public EetAttemptResult Result { get; set; }

        /// <summary>
        /// Chybový kód přijatý s odpovědí.
        /// </summary>
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Chybový text závažné chyby.
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Upozornění přijatá s daným pokusem.
        /// </summary>
        public IList<EetWarningData> Warnings { get; set; } = new List<EetWarningData>();

        /// <summary>
        /// Globální identifikátor transakce.
        /// </summary>
        public string GlobalTransactionId { get; set; }

        /// <summary>
        /// Kopie tohoto pokusu s vlastními upozorněními.
        /// </summary>
        public EetAttemptData Copy()
        {
            // MemberwiseClone copies references, so without the next line the clone would share
            // the same Warnings list with the original.
            var attempt = (EetAttemptData)MemberwiseClone();
            // Warnings are rebuilt as new objects with null entries dropped, so editing the copy's
            // warnings never touches the original. A null list becomes an empty one.
            attempt.Warnings = EetWarningList.Copy(Warnings);

            return attempt;
        }

        /// <summary>
        /// Otisk certifikátu tohoto pokusu.
        /// </summary>
        public string CertificateThumbprint { get; set; }
    }

    /// <summary>
    /// Shared deep-copy helper for warning lists, used by both the attempt and the delivery data.
    /// </summary>
    internal static class EetWarningList
    {
        public static IList<EetWarningData> Copy(IEnumerable<EetWarningData> warnings)
        {
            // Null input gives an empty list. Only Code and Text are carried over, so any field
            // added to EetWarningData later must be added here too.
            return (warnings ?? Enumerable.Empty<EetWarningData>()).Where(delegate(EetWarningData warning) { return warning != null; }).Select(delegate(EetWarningData warning) { return new EetWarningData(warning.Code, warning.Text); }).ToList();
        }
    }

    /// <summary>
    /// Data jednoho dokladu potřebná pro zaevidování EET.
    /// </summary>
    public sealed class EetDeliveryData : DeliveryData
    {
        /// <summary>
        /// Prostředí EET, ve kterém se doklad předává.
        /// </summary>
        public EetEnvironment Environment { get; set; }

        /// <summary>
        /// Doklad je předáván jako ověřovací.
        /// </summary>
        public bool IsVerification { get; set; }

        /// <summary>
        /// EIČ poplatníka.
        /// </summary>
        public string Eic { get; set; }

        /// <summary>
        /// EIČ pověřujícího poplatníka.
        /// </summary>
        public string DelegatingEic { get; set; }

        /// <summary>
        /// Pokladnu používá více poplatníků.
        /// </summary>
        public bool? IsMultipleTaxpayers { get; set; }

        /// <summary>
        /// Identifikátor zařízení, je-li využit.
        /// </summary>
        public string UnitId { get; set; }

        /// <summary>
        /// Označení pokladny.
        /// </summary>
        public string CashRegisterId { get; set; }

        /// <summary>
        /// Pořadové číslo dokladu.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Datum a čas tržby včetně posunu UTC.
        /// </summary>
        public DateTimeOffset RevenueTime { get; set; }

        /// <summary>
        /// Konečná částka pro EET.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Částka určená k následnému čerpání.
        /// </summary>
        public decimal? AmountForLaterDrawing { get; set; }

        /// <summary>
        /// Částka následného čerpání.
        /// </summary>
        public decimal? LaterDrawingAmount { get; set; }

        /// <summary>
        /// Otisk certifikátu.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Bezpečnostní kód.
        /// </summary>
        public string Pok { get; set; }

        /// <summary>
        /// Datum a čas přijetí.
        /// </summary>
        public DateTimeOffset? ReceivedAt { get; set; }

        /// <summary>
        /// Upozornění přijatá v odpovědi.
        /// </summary>
        public IList<EetWarningData> Warnings { get; set; } = new List<EetWarningData>();

        /// <summary>
        /// Zpráva byla označena jako testovací.
        /// </summary>
        public bool? IsTest { get; set; }

        /// <summary>
        /// Chybový kód závažné chyby.
        /// </summary>
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Chybový text závažné chyby.
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Globální identifikátor transakce přijatý v odpovědi.
        /// </summary>
        public string GlobalTransactionId { get; set; }

        /// <summary>
        /// Všechny doposud provedené pokusy v časovém pořadí.
        /// </summary>
        public IList<EetAttemptData> Attempts { get; set; } = new List<EetAttemptData>();

        /// <summary>
        /// Kopie včetně pokusů a jejich upozornění.
        /// </summary>
        public EetDeliveryData Copy()
        {
            // The shallow clone still shares Warnings and Attempts with the original until both
            // are replaced below.
            EetDeliveryData delivery = (EetDeliveryData)MemberwiseClone();
            delivery.Warnings = EetWarningList.Copy(Warnings);
            // Each attempt is copied with its own warnings; null attempts are dropped, so the copy
            // can hold fewer entries than the original. A null list becomes empty.
            delivery.Attempts = (Attempts ?? Enumerable.Empty<EetAttemptData>()).Where(delegate(EetAttemptData attempt) { return attempt != null; }).Select(delegate(EetAttemptData attempt) { return attempt.Copy(); }).ToList();

            return delivery;
        }
    }
}
