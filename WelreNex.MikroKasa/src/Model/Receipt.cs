using WelreNex.MikroKasa.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Hotová účtenka vytvořená z tržby (viz <see cref="Create"/>).
    /// </summary>
    public sealed class Receipt
    {
        /// <summary>
        /// Název řádku se zaokrouhlením na celé koruny.
        /// </summary>
        public const string ROUNDING_ITEM_NAME = "Zaokrouhlení";

        public Guid Id { get; }

        public string Number { get; }

        public DateTime IssuedAt { get; }

        public RevenueType RevenueType { get; }

        /// <summary>
        /// Řádky účtenky včetně případného řádku zaokrouhlení (ten je první).
        /// </summary>
        public IReadOnlyList<RevenueItem> Items { get; }

        /// <summary>
        /// Řádek zaokrouhlení (null bez zaokrouhlení).
        /// </summary>
        public RevenueItem RoundingItem { get; }

        /// <summary>
        /// Součty účtenky.
        /// </summary>
        public RevenueTotals Totals { get; }

        /// <summary>
        /// <c>true</c>, je-li celková částka bez zaokrouhlení záporná.
        /// </summary>
        public bool IsRefund { get; }

        /// <summary>
        /// Zdroj účtenky.
        /// </summary>
        public ReceiptSource Source { get; }

        /// <summary>
        /// Volitelný identifikátor účtenky v externí službě.
        /// </summary>
        public string ExternalId { get; }

        /// <summary>
        /// Úhrady účtenky; jejich součet odpovídá celkové částce.
        /// </summary>
        public IReadOnlyList<Payment> Payments { get; }

        private Receipt(Guid id, string number, DateTime issuedAt, RevenueType revenueType,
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
            Totals = new RevenueTotals(items, RevenueTypeInfo.Get(revenueType).IsSpecialScheme);
            // The rounding row's total is subtracted so that the sign is judged on the amount
            // before rounding.
            IsRefund = Totals.TotalAmount - (roundingItem?.Total ?? 0) < 0;
            // Payments are built from the final total including the rounding row. The check below
            // throws if a factory returns amounts with a different sum, so no receipt exists with
            // unbalanced payments.
            Payments = createPayments(Totals.TotalAmount);
            if (Payments.Sum(payment => payment.Amount) != Totals.TotalAmount)
                throw new InvalidOperationException("Součet úhrad neodpovídá celkové částce účtenky.");
        }

        /// <summary>
        /// Vytvoří účtenku z tržby; při <paramref name="isRoundAmount"/> se na začátek přidá
        /// řádek se zaokrouhlením na celé koruny.
        /// </summary>
        /// <param name="revenue">Tržba.</param>
        /// <param name="issuedAt">Datum a čas vystavení.</param>
        /// <param name="isRoundAmount">Zda zaokrouhlit na celé koruny (jen u způsobu platby,
        /// který zaokrouhlení dovoluje).</param>
        /// <param name="number">Pořadové číslo účtenky; bez zadání se použije číslo tržby.</param>
        /// <param name="source">Zdroj účtenky.</param>
        /// <param name="externalId">Identifikátor účtenky v externí službě.</param>
        /// <param name="paymentMethod">Způsob platby.</param>
        /// <param name="paymentNote">Poznámka k platbě.</param>
        /// <exception cref="ArgumentException">Zaokrouhlení u způsobu platby, který ho nedovoluje.</exception>
        public static Receipt Create(Revenue revenue, DateTime issuedAt, bool isRoundAmount,
                                     string number = null, ReceiptSource source = ReceiptSource.Application, string externalId = null,
                                     PaymentMethod paymentMethod = PaymentMethod.Cash, string paymentNote = null)
        {
            if (revenue is null) throw new ArgumentNullException(nameof(revenue));
            // Rounding is allowed only for a payment method whose CanRound is set. The check runs
            // before anything is built.
            if (isRoundAmount && !PaymentMethodInfo.Get(paymentMethod).CanRound)
                throw new ArgumentException("Zaokrouhlit lze jen platbu hotově.", nameof(isRoundAmount));

            // ToList copies the items, so inserting the rounding row leaves revenue.Items
            // unchanged.
            var items = revenue.Items.ToList();
            var roundingItem = isRoundAmount ? CreateRoundingItem(revenue.TotalAmount) : null;
            // CreateRoundingItem returns null for a total already in whole crowns, so
            // isRoundAmount then adds no row and RoundingItem stays null.
            if (roundingItem != null)
                items.Insert(0, roundingItem);

            // Without a number, the revenue number is used. A single payment of the whole total
            // always satisfies the sum check in the constructor.
            return new Receipt(Guid.NewGuid(), number ?? revenue.RevenueNumber, issuedAt, revenue.RevenueType, items.AsReadOnly(), roundingItem,
                               source, externalId,
                               totalAmount => new[] { new Payment(paymentMethod, totalAmount, paymentNote) });
        }

        /// <summary>
        /// Řádek se zaokrouhlením na celé koruny; <c>null</c>, je-li částka už v celých korunách.
        /// </summary>
        private static RevenueItem CreateRoundingItem(decimal totalAmount)
        {
            // AwayFromZero: 10.50 becomes 11 (row +0.50), 10.49 becomes 10 (row -0.49), -10.50
            // becomes -11 (row -0.50).
            var roundedAmount = decimal.Round(totalAmount, 0, MidpointRounding.AwayFromZero);
            if (totalAmount == roundedAmount)
                return null;

            // Quantity 1 and no VAT rate, so this row never enters any VAT rate group.
            return new RevenueItem(ROUNDING_ITEM_NAME, 1, roundedAmount - totalAmount, null);
        }
    }
}
