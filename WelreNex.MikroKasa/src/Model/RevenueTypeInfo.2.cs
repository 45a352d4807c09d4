/*
 * A fixed table of revenue types, each with a display name, a special-scheme flag and a function
 * that picks the receipt text from Preferences. Get looks a type up in All. The template file name
 * combines the entry's flag with the VAT-payer status. The constructor is private, so All is the
 * only source of instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{

    public sealed class RevenueTypeInfo
    {
        public RevenueType Type { get; }
        public string DisplayName { get; }
        public bool IsSpecialScheme { get; }

        /// <summary>
        /// A linear search: duplicate entries would return the first match, and an unknown value
        /// throws instead of returning null.
        /// </summary>
        public static RevenueTypeInfo Get(RevenueType type)
        {
            return
                All.FirstOrDefault(info => info.Type == type)
                ?? throw new ArgumentOutOfRangeException(nameof(type), type, "Neznámý režim tržby.");
        }

        public string GetPrintText(Preferences preferences)
        {
            // Null preferences throws; a null text from the selector becomes an empty string.
            return m_getPrintText(preferences ?? throw new ArgumentNullException(nameof(preferences))) ?? string.Empty;
        }

        /// <summary>
        /// For example, a special-scheme type for a non-payer gives "UctenkaRezimBezDPH.txt", and
        /// the standard type for a payer gives "Uctenka.txt".
        /// </summary>
        public string GetTemplateFileName(bool isVatPayer)
        {
            return
                (IsSpecialScheme ? SpecialSchemeTemplateName : StandardTemplateName) +
                (isVatPayer ? string.Empty : WithoutVatTemplateSuffix) +
                ".txt";
        }

        public override string ToString()
        {
            // Returns the display name, so list controls show that text.
            return DisplayName;
        }

        /// <summary>
        /// Standard is the only entry with IsSpecialScheme false, and it always prints an empty
        /// text.
        /// </summary>
        public static IReadOnlyList<RevenueTypeInfo> All { get; } = new[]
        {
            new RevenueTypeInfo(RevenueType.Standard, "Standardní", false,
                _ => string.Empty),
            new RevenueTypeInfo(RevenueType.UsedGoods, "Prodej použitého zboží", true,
                preferences => preferences.PrintUsedGoodsText),
            new RevenueTypeInfo(RevenueType.Artworks, "Prodej uměleckých děl", true,
                preferences => preferences.PrintArtworksText),
            new RevenueTypeInfo(RevenueType.Antiques, "Prodej sběratelských předmětů a starožitností", true,
                preferences => preferences.PrintAntiquesText),
        };

        private RevenueTypeInfo(
            RevenueType type, string displayName, bool isSpecialScheme, Func<Preferences, string> getPrintText)
        {
            Type = type;
            DisplayName = displayName;
            IsSpecialScheme = isSpecialScheme;
            m_getPrintText = getPrintText;
        }

        private const string StandardTemplateName = "Uctenka";
        private const string SpecialSchemeTemplateName = "UctenkaRezim";
        private const string WithoutVatTemplateSuffix = "BezDPH";

        private readonly Func<Preferences, string> m_getPrintText;
    }

}
