using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Vydaná účtenka – tržba se všemi doplňky (<see cref="ROUNDING_ITEM_NAME">zaokrouhlení</see>,
    /// <see cref="Items">položky</see>).
    /// </summary>
    public sealed class Receipt
    {
        /// <summary>Název položky zaokrouhlení účtenky.</summary>
        public const string ROUNDING_ITEM_NAME = "Zaokrouhlení";

        private Receipt(
            Guid id, string number, DateTime issuedAt, RevenueType revenueType,
            IReadOnlyList<RevenueItem> items, RevenueItem roundingItem,
            ReceiptSource source, string externalId,
            Func<decimal, IReadOnlyList<Payment>> createPayments)
        {
            Id = id;
            Number = number;
            IssuedAt = issuedAt;
            RevenueType = revenueType;
            Items = items;
            RoundingItem = roundingItem;
            Source = source;
            ExternalId = externalId;
            // Totals include the rounding item, because it is already in items.
            Totals = new RevenueTotals(items, RevenueTypeInfo.Get(revenueType).IsSpecialScheme);

            // Úhrady patří k celkové částce účtenky, která už zahrnuje zaokrouhlení
            IsRefund = Totals.TotalAmount - (roundingItem?.Total ?? decimal.Zero) < decimal.Zero;
            // Payments receive the rounded total, the amount actually paid.
            Payments = createPayments(Totals.TotalAmount);
            // Every payment set must add up exactly to the total, otherwise construction fails.
            if (Payments.Sum(payment => payment.Amount) != Totals.TotalAmount)
            {
                throw new InvalidOperationException("Součet úhrad neodpovídá celkové částce účtenky.");
            }
        }

        /// <summary>Identifikátor účtenky.</summary>
        public Guid Id { get; }

        /// <summary>Pořadové číslo účtenky.</summary>
        public string Number { get; }

        /// <summary>Čas vydání účtenky.</summary>
        public DateTime IssuedAt { get; }

        /// <summary>Druh tržby.</summary>
        public RevenueType RevenueType { get; }

        /// <summary>Položky tržby včetně <see cref="RoundingItem">zaokrouhlení</see>.</summary>
        public IReadOnlyList<RevenueItem> Items { get; }

        /// <summary>Položka zaokrouhlení účtenky, nebo <see langword="null"/>, nebylo-li třeba zaokrouhlovat.</summary>
        public RevenueItem RoundingItem { get; }

        /// <summary>Celkové součty tržby (včetně zaokrouhlení).</summary>
        public RevenueTotals Totals { get; }

        /// <summary>Účtenka má bez zaokrouhlení zápornou celkovou částku (vratka).</summary>
        public bool IsRefund { get; }

        /// <summary>Zdroj účtenky.</summary>
        public ReceiptSource Source { get; }

        /// <summary>Externí identifikátor účtenky, je-li znám.</summary>
        public string ExternalId { get; }

        /// <summary>
        /// Úhrady účtenky v pořadí na účtence.
        /// </summary>
        public IReadOnlyList<Payment> Payments { get; }

        /// <param name="revenue">Vydávaná tržba.</param>
        /// <param name="issuedAt">Čas vydání účtenky.</param>
        /// <param name="isRoundAmount">Zaokrouhlit celkovou částku na celé koruny.</param>
        /// <param name="number">Pořadové číslo účtenky, je-li jiné než u tržby.</param>
        /// <param name="source">Zdroj účtenky.</param>
        /// <param name="externalId">Externí identifikátor účtenky, je-li znám.</param>
        /// <param name="paymentMethod">Způsob platby.</param>
        /// <param name="paymentNote">Poznámka k úhradě.</param>
        public static Receipt Create(
            Revenue revenue, DateTime issuedAt, bool isRoundAmount,
            string number = null, ReceiptSource source = ReceiptSource.None, string externalId = null,
            PaymentMethod paymentMethod = PaymentMethod.Cash, string paymentNote = null)
        {
            if (revenue == null) throw new ArgumentNullException(nameof(revenue));
            // Rounding is allowed only for methods whose CanRound is true; other methods throw
            // before anything is built.
            if (isRoundAmount && !PaymentMethodInfo.Get(paymentMethod).CanRound)
            {
                throw new ArgumentException("Zaokrouhlit lze jen platbu hotově.", nameof(isRoundAmount));
            }

            // The copy keeps the revenue's own item list unchanged when the rounding item is
            // inserted.
            List<RevenueItem> items = revenue.Items.ToList();
            RevenueItem roundingItem = isRoundAmount ? CreateRoundingItem(revenue.TotalAmount) : null;
            if (roundingItem != null)
            {
                // The rounding item is placed first among the items.
                items.Insert(0, roundingItem);
            }

            return new Receipt(Guid.NewGuid(), number ?? revenue.RevenueNumber, issuedAt, revenue.RevenueType,
                items.AsReadOnly(), roundingItem, source, externalId,
                totalAmount => new[] { new Payment(paymentMethod, totalAmount, paymentNote) });
        }

        /// <summary>
        /// Pokud není celková částka v celých korunách, vrátí zaokrouhlovací položku, kterou
        /// je třeba přidat do účtenky, jinak <see langword="null"/>.
        /// </summary>
        private static RevenueItem CreateRoundingItem(decimal totalAmount)
        {
            // AwayFromZero: 123.50 becomes 124 (item +0.50), 123.49 becomes 123 (item -0.49), and
            // -2.50 becomes -3.
            decimal roundedAmount = decimal.Round(totalAmount, 0, MidpointRounding.AwayFromZero);
            // A total already in whole crowns gets no rounding item, so RoundingItem stays null.
            return totalAmount == roundedAmount
                ? null
                : new RevenueItem(ROUNDING_ITEM_NAME, unitCount: 1, unitPrice: roundedAmount - totalAmount);
        }
    }
}
