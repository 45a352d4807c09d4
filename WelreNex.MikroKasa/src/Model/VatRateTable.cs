using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Procentní sazby DPH subjektu a výpočet DPH obsaženého v ceně s DPH.
    /// </summary>
    public sealed class VatRateTable
    {
        private readonly IReadOnlyDictionary<VatRate, decimal> m_percents;

        public VatRateTable( decimal basicPercent, decimal reducedPercent )
        {
            if ( basicPercent < 0m || reducedPercent < 0m )
                throw new ArgumentOutOfRangeException( nameof( basicPercent ), "Sazba DPH nesmí být záporná." );

            // The zero rate is always 0 %, whatever percents are passed in.
            m_percents = new Dictionary<VatRate, decimal>
            {
                { VatRate.Basic, basicPercent },
                { VatRate.Reduced, reducedPercent },
                { VatRate.Zero, 0m },
            };
        }

        /// <summary>
        /// Procentní sazba daně, u nečekané hodnoty ArgumentOutOfRangeException.
        /// </summary>
        public decimal GetPercent( VatRate rate )
        {
            if ( !TryGetPercent( rate, out var percent ) )
                throw new ArgumentOutOfRangeException( nameof( rate ), rate, "Sazba DPH nemá procentní hodnotu." );
            return percent;
        }

        public bool TryGetPercent( VatRate rate, out decimal percent )
        {
            return m_percents.TryGetValue( rate, out percent );
        }

        /// <summary>
        /// Sazba DPH odpovídající procentu, nebo null.
        /// </summary>
        public VatRate? FromPercent( decimal percent )
        {
            // When no rate has the given percent, this returns null.
            return m_percents
                .Where( pair => pair.Value == percent )
                .Select( pair => (VatRate?)pair.Key )
                .FirstOrDefault();
        }

        /// <summary>
        /// Částka DPH obsažená v ceně s DPH. Pro nulovou nebo neznámou sazbu vrací 0.
        /// </summary>
        public decimal GetVatAmount( decimal totalWithVat, VatRate rate )
        {
            if ( !TryGetPercent( rate, out var percent ) || 0m == percent )
                return 0m;
            // The result is not rounded. For example, 121 at 21 % gives 121 × 21 / 121 = 21.
            return totalWithVat * percent / ( 100m + percent );
        }

        /// <summary>
        /// Basic 21 % and reduced 12 %.
        /// </summary>
        public static VatRateTable Default { get; } = new VatRateTable( 21, 12 );
    }
}
