using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Režim tržby. U režimu s jiným režimem daně se na účtenku vytiskne příslušný text z nastavení a odlišuje se i šablona účtenky.
    /// </summary>
    public sealed class RevenueTypeInfo
    {
        /// <summary>
        /// Selects the print text from the preferences. The standard regime always returns an empty
        /// string.
        /// </summary>
        private readonly Func<Preferences, string> m_getPrintText;

        private RevenueTypeInfo( RevenueType type, string displayName, bool isSpecialScheme, Func<Preferences, string> getPrintText )
        {
            Type = type;
            DisplayName = displayName;
            IsSpecialScheme = isSpecialScheme;
            m_getPrintText = getPrintText;
        }

        /// <summary>
        /// Typ v účtence, Standardní když účtenka režim nemá.
        /// </summary>
        public RevenueType Type { get; }

        public string DisplayName { get; }

        /// <summary>
        /// True pro režim s jiným režimem daně, který má na účtence svůj text a svoji šablonu.
        /// </summary>
        public bool IsSpecialScheme { get; }

        /// <summary>
        /// Get searches only this list. A RevenueType value without an entry here makes Get throw.
        /// </summary>
        public static IReadOnlyList<RevenueTypeInfo> All { get; } = new[]
        {
            new RevenueTypeInfo( RevenueType.Standard, "Standardní", false, _ => string.Empty ),
            new RevenueTypeInfo( RevenueType.UsedGoods, "Prodej použitého zboží", true, preferences => preferences.PrintUsedGoodsText ),
            new RevenueTypeInfo( RevenueType.Artworks, "Prodej uměleckých děl", true, preferences => preferences.PrintArtworksText ),
            new RevenueTypeInfo( RevenueType.Antiques, "Prodej sběratelských předmětů a starožitností", true, preferences => preferences.PrintAntiquesText ),
        };

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a type that has no entry in All.
        /// </summary>
        public static RevenueTypeInfo Get( RevenueType type )
            => All.FirstOrDefault( info => info.Type == type )
               ?? throw new ArgumentOutOfRangeException( nameof( type ), type, "Neznámý režim tržby." );

        /// <summary>
        /// Text z nastavení, který se na účtenku tiskne pro tento režim tržby.
        /// </summary>
        public string GetPrintText( Preferences preferences )
        {
            if ( preferences == null )
                throw new ArgumentNullException( nameof( preferences ) );

            // A null text in the preferences prints as an empty string.
            return m_getPrintText( preferences ) ?? string.Empty;
        }

        private const string StandardTemplateName = "Uctenka";
        private const string SpecialSchemeTemplateName = "UctenkaRezim";
        /// <summary>
        /// There are only two template bases, so all three special regimes share one template file
        /// and differ only in their print text. Examples: standard for a non-payer gives
        /// UctenkaBezDPH.txt, and a special regime for a payer gives UctenkaRezim.txt.
        /// </summary>
        private const string WithoutVatTemplateSuffix = "BezDPH";

        /// <summary>
        /// Jméno šablony účtenky pro tento režim tržby a pro plátce / neplátce DPH,
        /// např. UctenkaRezim.txt, UctenkaRezimBezDPH.txt.
        /// </summary>
        public string GetTemplateFileName( bool isVatPayer )
            => ( IsSpecialScheme ? SpecialSchemeTemplateName : StandardTemplateName ) + ( isVatPayer ? string.Empty : WithoutVatTemplateSuffix ) + ".txt";

        public override string ToString() => DisplayName;
    }
}
