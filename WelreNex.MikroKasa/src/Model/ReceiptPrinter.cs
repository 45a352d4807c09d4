using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.Model
{
	/// <summary>Tiskne textovou účtenku na tiskárně a/nebo na náhledu.</summary>
	public sealed class ReceiptPrinter : IReceiptPrinter
	{
		public ReceiptPrinter(IDialogService dialogService)
		{
			m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
		}

		/// <summary>Vytvoří písmo tiskárny z nastavení. Volající je po použití uvolní.</summary>
		public static Font CreatePrintFont(Preferences preferences) =>
			new Font(preferences.PrintFontName, preferences.PrintFontSize);

		/// <summary>
		/// Unknown modes fall back to preview only, so an unexpected value never prints without
		/// being asked.
		/// </summary>
		public static PrintActions GetPrintActions(PrintMode printMode)
		{
			switch (printMode)
			{
				case PrintMode.DoNotPrint:
					return new PrintActions(showPreview: false, print: false);
				case PrintMode.Preview:
					return new PrintActions(showPreview: true, print: false);
				case PrintMode.PreviewAndPrint:
					return new PrintActions(showPreview: true, print: true);
				case PrintMode.PrintWithoutPreview:
					return new PrintActions(showPreview: false, print: true);
				default:
					return new PrintActions(showPreview: true, print: false);
			}
		}

		/// <summary>
		/// Rozdělí text po řádcích na stránky tak, aby se na každou vešlo nejvýše
		/// <paramref name="linesPerPage"/> řádků.
		/// </summary>
		public static IReadOnlyList<string> SplitIntoPages(string text, int linesPerPage)
		{
			// Odřádkování na konci textu vytvoří posledním Split prázdný řádek navíc; bez něj by
			// každý tisk končil zbytečným odstavcem.
			List<string> lines = (text ?? string.Empty).Replace("\r", "").Split('\n').ToList();
			// Drops at most one trailing empty line, and only when other lines exist. Empty text
			// therefore still yields one empty page, so callers always get at least one page.
			if (lines.Count > 1 && lines[lines.Count - 1].Length == 0)
			{
				lines.RemoveAt(lines.Count - 1);
			}
			// If the page is shorter than one line, the division gives 0. Forcing at least 1 keeps
			// the loop below advancing. Example: 5 lines at 2 per page give pages of 2, 2 and 1
			// lines.
			linesPerPage = Math.Max(1, linesPerPage);

			var pages = new List<string>();
			for (int index = 0; index < lines.Count; index += linesPerPage)
			{
				pages.Add(string.Join(Environment.NewLine, lines.Skip(index).Take(linesPerPage)));
			}

			return pages;
		}

		/// <summary>
		/// Vybere cílovou tiskárnu (pokud je v nastavení zapnutý dotaz) a vrátí, co bude tisknout.
		/// <c>null</c> = tisk zrušen v dialogu; chyba se vrátí jako <see cref="PrintTarget"/>
		/// s popisem chyby.
		/// </summary>
		public PrintTarget SelectPrinter(Preferences preferences)
		{
			if (preferences == null)
			{
				throw new ArgumentNullException(nameof(preferences));
			}

			try
			{
				// Copies are set before the dialog so it opens with the configured count.
				var printerSettings = new PrinterSettings
				{
					Copies = preferences.PrintCopiesCount
				};

				if (preferences.IsSelectPrinterBeforePrint &&
					!m_dialogService.SelectPrinter(printerSettings))
				{
					return null; // Tisk byl zrušen.
				}

				return new PrintTarget(printerSettings);
			}
			catch (Exception e)
			{
				return PrintTarget.Failed("Chyba při tisku účtenky: " + e.Message);
			}
		}

		/// <summary>Vytiskne text na vybranou cílovou tiskárnu.</summary>
		public PrintResult Print(string receiptText, Preferences preferences, PrintTarget target)
		{
			if (preferences == null)
			{
				throw new ArgumentNullException(nameof(preferences));
			}

			if (target == null)
			{
				throw new ArgumentNullException(nameof(target));
			}

			// A target that already failed is reported without touching the printer.
			if (target.Error != null)
			{
				return PrintResult.Failed(target.Error);
			}

			try
			{
				using (var printDocument = new PrintDocument())
				{
					printDocument.PrinterSettings = target.PrinterSettings;

					IReadOnlyList<string> pages = null;
					int pageIndex = 0;

					using (Font font = CreatePrintFont(preferences))
					using (var brush = new SolidBrush(Color.Black))
					{
						// Resets the paging state so a new print run starts from the first page
						// and splits again.
						printDocument.BeginPrint += (_, _) =>
						{
							pages = null;
							pageIndex = 0;
						};

						printDocument.PrintPage += (_, e) =>
						{
							// Splitting waits for the first page event because the line height
							// needs that page's Graphics.
							RectangleF printableArea = e.PageSettings.PrintableArea;

							// Tiskovou oblast tiskárny dělíme nejvíc tolika řádky, kolik se
							// do ní fyzicky vejde, jinak se stránka rozpadne.
							if (pages is null)
								pages = SplitIntoPages(
									receiptText,
									(int)(printableArea.Height / font.GetHeight(e.Graphics)));

							e.Graphics.DrawString(pages[pageIndex], font, brush,
								new RectangleF(0, 0,
									printableArea.Width, printableArea.Height));

							pageIndex++;
							// SplitIntoPages never returns an empty list, so the index above is
							// valid on the first page.
							e.HasMorePages = pageIndex < pages.Count;
						};

						// Print raises the page events before it returns, so the font and brush
						// are still alive while they draw.
						printDocument.Print();
						return PrintResult.Printed;
					}
				}
			}
			catch (Exception e)
			{
				return PrintResult.Failed("Chyba při tisku účtenky: " + e.Message);
			}
		}

		/// <summary>Co se s účtenkou po vystavení má stát.</summary>
		public struct PrintActions
		{
			public PrintActions(bool showPreview, bool print)
			{
				ShowPreview = showPreview;
				Print = print;
			}

			public bool ShowPreview { get; }
			public bool Print { get; }
		}

		private readonly IDialogService m_dialogService;
	}
}
