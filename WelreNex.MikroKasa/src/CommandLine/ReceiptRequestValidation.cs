using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine {
    // Výsledek kontroly požadavku na vystavení účtenky; platné hodnoty jsou připravené pro vystavení účtenky.
    public sealed class ReceiptRequestValidation {
        /// <summary>
        /// Request, errors and items must not be null. An invalid validation carries an empty item
        /// list.
        /// </summary>
        public ReceiptRequestValidation( ReceiptRequest request, IReadOnlyList<string> errors, string subjectId, RevenueType revenueType, IReadOnlyList<RevenueItem> items,
                                         bool? eetEnabled = null, EetDeliveryInput eetInput = null, string receiptNumber = null, DateTime? issuedAt = null, NewSubjectRequest newSubject = null, bool? isRoundAmount = null ) {
            Request = request ?? throw new ArgumentNullException( "request" );
            Errors = errors ?? throw new ArgumentNullException( "errors" );
            SubjectId = subjectId;
            RevenueType = revenueType;
            Items = items ?? throw new ArgumentNullException( "items" );
            EetEnabled = eetEnabled;
            EetInput = eetInput;
            ReceiptNumber = receiptNumber;
            IssuedAt = issuedAt;
            NewSubject = newSubject;
            IsRoundAmount = isRoundAmount;
        }

        public ReceiptRequest Request { get; }

        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// Validity depends only on the error list, including errors carried over from reading the
        /// request.
        /// </summary>
        public bool IsValid {
            get { return Errors.Count == 0; }
        }

        /// <summary>
        /// May be null for a valid EET request when NewSubject is set.
        /// </summary>
        public string SubjectId { get; }

        public RevenueType RevenueType { get; }

        public IReadOnlyList<RevenueItem> Items { get; }

        // Tichý režim: zadaná hodnota /eet:; mimo tichý režim null.
        public bool? EetEnabled { get; }

        // EET příkaz: parametry ručního odeslání tržby na EET; null mimo EET příkaz nebo při chybách.
        public EetDeliveryInput EetInput { get; }

        // EET příkaz: zadané evidenční číslo tržby; null, pokud nebylo zadáno.
        public string ReceiptNumber { get; }

        // EET příkaz: zadaný čas vystavení tržby; null, pokud nebyl zadán.
        public DateTime? IssuedAt { get; }

        // EET příkaz: subjekt, který se má při vystavení účtenky nově založit (zjištěný ze zadaného DIČ);
        // null – subjekt už existuje.
        public NewSubjectRequest NewSubject { get; }

        // EET příkaz: false; null mimo EET příkaz nebo při chybách.
        public bool? IsRoundAmount { get; }
    }
}
