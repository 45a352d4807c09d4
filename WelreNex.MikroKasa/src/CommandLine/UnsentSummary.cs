using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Počty nevyřízených paragonů jednoho subjektu podle stavu, nebo souhrn přes všechny subjekty.
    /// </summary>
    public sealed class UnsentCounts
    {
        public String? SubjectId { get; set; }
        public String? SubjectName { get; set; }
        public String? TaxIdNumber { get; set; }
        public String? Eic { get; set; }

        /// <summary>
        /// Počet nevyřízených paragonů: čekajících, vyžadujících zásah a odmítnutých.
        /// </summary>
        public Int32 Unsent => Pending + ActionRequired + Failed;

        /// <summary>
        /// Počet paragonů k vyřešení: všechny nevyřízené kromě čekajících, z čekajících jen ty staré.
        /// </summary>
        public Int32 ToResolve { get; private set; }

        public Int32 Pending { get; private set; }
        public Int32 ActionRequired { get; private set; }
        public Int32 Failed { get; private set; }
        public Int32 Overdue { get; private set; }

        /// <summary>
        /// Datum a čas nejstaršího nevyřízeného paragonu, nebo <see langword="null"/>, když tu žádný není.
        /// </summary>
        public DateTime? OldestIssuedAt { get; private set; }

        /// <summary>
        /// Přičte jeden paragon podle jeho stavu; doručený a vyřazený se nepočítá.
        /// </summary>
        /// <param name="status">Stav paragonu.</param>
        /// <param name="isOverdue">Paragon čeká příliš dlouho.</param>
        /// <param name="issuedAt">Datum a čas vystavení paragonu.</param>
        public void Add( DeliveryStatus status, Boolean isOverdue, DateTime issuedAt )
        {
            switch( status )
            {
                 case DeliveryStatus.Pending:        Pending++;        break;
                 case DeliveryStatus.ActionRequired: ActionRequired++; break;
                 case DeliveryStatus.Failed:         Failed++;         break;

                 // Delivered, Dismissed and unknown states return before any counter changes, so
                 // they affect neither Overdue nor OldestIssuedAt.
                 default: return; // Není nevyřízený.
            }

            if( isOverdue ){ Overdue++; }
            // A pending receipt needs resolving only when it is overdue; ActionRequired and Failed
            // always count. Example: pending and overdue gives Pending 1, Overdue 1, ToResolve 1.
            if( status != DeliveryStatus.Pending || isOverdue ){ ToResolve++; }
            if( OldestIssuedAt == null || issuedAt < OldestIssuedAt ){ OldestIssuedAt = issuedAt; }
        }

        /// <summary>
        /// Přičte počty jiného subjektu, použije se u sečtení všech subjektů do souhrnu.
        /// </summary>
        public void Add( UnsentCounts other )
        {
            if( other == null ){ throw new ArgumentNullException( nameof( other ) ); }

            // Unsent is computed from these three counters, so it has no field of its own to add.
            Pending += other.Pending;
            ActionRequired += other.ActionRequired;
            Failed += other.Failed;
            Overdue += other.Overdue;
            ToResolve += other.ToResolve;

            if( other.OldestIssuedAt != null && ( OldestIssuedAt == null || other.OldestIssuedAt <  OldestIssuedAt ) )
            {
                OldestIssuedAt = other.OldestIssuedAt;
            }
        }
    }

    /// <summary>
    /// <see cref="UnsentCounts"/> rozpadlé podle subjektu, s celkovým souhrnem přes všechny subjekty.
    /// </summary>
    public sealed class UnsentSummary
    {
        public UnsentSummary( IEnumerable<UnsentCounts> subjects )
        {
            // The list is copied, so later changes to the source do not make Subjects and Total
            // disagree; a null input gives an empty summary with zero counts.
            Subjects = ( subjects ?? Enumerable.Empty<UnsentCounts>() ).ToList();
            // Total has no subject identity; its SubjectId, name, DIC and EIC stay null.
            Total = new UnsentCounts();

             foreach( var subject in Subjects )
             {
                 Total.Add( subject );
             }
        }

        /// <summary>
        /// Rozpad podle subjektu.
        /// </summary>
        public IReadOnlyList<UnsentCounts> Subjects { get; }

        /// <summary>
        /// Přes všechny subjekty, aby volající nesčítal sám.
        /// </summary>
        public UnsentCounts Total { get; }
    }
}
