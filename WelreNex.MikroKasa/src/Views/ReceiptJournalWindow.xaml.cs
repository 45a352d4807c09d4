using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Okno Tržby – seznam účtenek subjektu s filtry a detailem účtenky, EET a prireTra.
    /// </summary>
    public partial class ReceiptJournalWindow : Window
    {
        public ReceiptJournalWindow(ReceiptJournalViewModel viewModel, IAppSettingsStore appSettingsStore)
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (appSettingsStore == null)
            {
                throw new ArgumentNullException(nameof(appSettingsStore));
            }
            InitializeComponent();

            // The grids exist only after InitializeComponent, so the saved layouts are applied
            // here, before the window is shown.
            AppSettings settings = appSettingsStore.Current;
            ReceiptsGrid.ApplyColumnLayout(settings.ReceiptJournalList);
            ApplyListRatio(settings.ReceiptJournalList);
            EetAttemptsGrid.ApplyColumnLayout(settings.ReceiptJournalEetAttempts);
            ApplyPanelLayout(DetailPanels, settings.ReceiptJournalDetailPanels);
            ApplyPanelLayout(EetPanels, settings.ReceiptJournalEetPanels);
            ApplyPanelLayout(PrireTraPanels, settings.ReceiptJournalPrireTraPanels);

            SourceInitialized += (_, _) =>
            {
                this.HideMinimizeButton();
                this.RestorePlacement(appSettingsStore.Current.ReceiptJournalWindow);
            };
            // All layouts and the placement are saved once; a null placement keeps the stored one.
            Closing += (_, _) =>
            {
                AppSettings current = appSettingsStore.Current;
                ListLayout list = ReceiptsGrid.GetColumnLayout();
                list.ListRatio = GetListRatio() ?? current.ReceiptJournalList?.ListRatio;
                current.ReceiptJournalList = list;
                current.ReceiptJournalEetAttempts = EetAttemptsGrid.GetColumnLayout();
                current.ReceiptJournalDetailPanels = GetPanelLayout(DetailPanels);
                current.ReceiptJournalEetPanels = GetPanelLayout(EetPanels);
                current.ReceiptJournalPrireTraPanels = GetPanelLayout(PrireTraPanels);
                WindowPlacement placement = this.GetPlacement();
                if (placement != null)
                {
                    current.ReceiptJournalWindow = placement;
                }
                appSettingsStore.Save();
            };
            // Detach runs on Closed, after Closing has saved the settings.
            Closed += (_, _) => viewModel.Detach();
        }

        /// <summary>
        /// Poměr výšky seznamu k výšce seznamu a detailu dohromady.
        /// </summary>
        private void ApplyListRatio(ListLayout layout)
        {
            double? ratio = ListLayout.NormalizeRatio(layout?.ListRatio);
            if (ratio.HasValue)
            {
                ListDetailGrid.RowDefinitions[0].Height = new GridLength(ratio.Value, GridUnitType.Star);
                ListDetailGrid.RowDefinitions[2].Height = new GridLength(1.0 - ratio.Value, GridUnitType.Star);
            }
        }

        private double? GetListRatio()
        {
            double list = ListDetailGrid.RowDefinitions[0].ActualHeight;
            double detail = ListDetailGrid.RowDefinitions[2].ActualHeight;
            return list + detail > 0 ? ListLayout.NormalizeRatio(list / (list + detail)) : null;
        }

        /// <summary>
        /// Panely detailu stojí v sudých sloupcích mřížky (liché jsou oddělovače); poslední panel
        /// vyplní zbytek, ostatní dostanou uloženou šířku.
        /// </summary>
        private static void ApplyPanelLayout(Grid panels, PanelLayout layout)
        {
            if (layout == null)
            {
                return;
            }
            for (int column = 0, index = 0; column < panels.ColumnDefinitions.Count - 1; column += 2, index++)
            {
                double? width = layout.GetWidth(index);
                if (width.HasValue)
                {
                    panels.ColumnDefinitions[column].Width = new GridLength(width.Value);
                }
            }
        }

        private static PanelLayout GetPanelLayout(Grid panels)
        {
            // The width set on the column is kept rather than ActualWidth, which is zero for a tab
            // that was never shown.
            var widths = new List<double>();
            for (int column = 0; column < panels.ColumnDefinitions.Count - 1; column += 2)
            {
                widths.Add(panels.ColumnDefinitions[column].Width.Value);
            }
            return new PanelLayout { Widths = widths };
        }
    }
}
