/*
 * Holds per-user UI state saved as XML: window placements, list column and ratio layouts, panel
 * widths and the last selected subject. Only the main, preferences and subjects windows get
 * default placements; every other member starts null, so code reading it must handle a missing
 * layout.
 */
using System;
using System.Xml.Serialization;

namespace WelreNex.MikroKasa.Model
{
	[Serializable]
	public sealed class AppSettings
	{
		public AppSettings()
		{
			// XmlSerializer calls this constructor before filling in values from the file, so
			// these defaults survive only for properties the file lacks.
			MainWindow = new WindowPlacement(100, 100, 1266, 680, false);
			PreferenceWindow = new WindowPlacement(100, 100, 700, 900, false);
			SubjectsWindow = new WindowPlacement(150, 150, 520, 420, false);
		}

		public WindowPlacement MainWindow { get; set; }

		public WindowPlacement PreferenceWindow { get; set; }

		public WindowPlacement QrCodeWindow { get; set; }

		public WindowPlacement PaymentQrCodeDialog { get; set; }

		public WindowPlacement SubjectsWindow { get; set; }

		public WindowPlacement ReceiptJournalWindow { get; set; }

		public ListLayout ReceiptJournalList { get; set; }

		public PanelLayout ReceiptJournalDetailPanels { get; set; }

		public PanelLayout ReceiptJournalEetPanels { get; set; }

		public PanelLayout ReceiptJournalPrireTraPanels { get; set; }

		public ListLayout ReceiptJournalEetAttempts { get; set; }

		public WindowPlacement JournalSummaryWindow { get; set; }

		public WindowPlacement CashRegisterWindow { get; set; }

		public WindowPlacement CashClosingWindow { get; set; }

		public ListLayout CashRegisterMovementsList { get; set; }

		public ListLayout CashRegisterClosingsList { get; set; }

		public WindowPlacement UnsentReceiptsWindow { get; set; }

		public ListLayout UnsentReceiptsList { get; set; }

		public string LastSubjectId { get; set; }
	}
}
