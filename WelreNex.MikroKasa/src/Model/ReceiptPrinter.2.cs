/*
 * Prints receipt text through System.Drawing printing in two steps. SelectPrinter builds printer
 * settings from preferences and may ask the user through the dialog service; Print then sends the
 * text to the resulting target. Exceptions in either step are caught and returned as failed
 * results carrying a message, and a target that already holds an error is returned as a failure
 * without printing. Pagination is deferred to the first page event, when the printable height and
 * the font's line height are known.
 */
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace WelreNex.MikroKasa.Model
{
    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        /// <summary>
        /// Two independent flags telling the caller whether to show a preview and whether to send
        /// the receipt to the printer.
        /// </summary>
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

        public ReceiptPrinter(IDialogService dialogService)
        {
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        }

        /// <summary>
        /// Returns a new font on every call; the caller owns and disposes it, as Print does with a
        /// using block.
        /// </summary>
        public static Font CreatePrintFont(Preferences preferences)
        {
            return new Font(preferences.PrintFontName, preferences.PrintFontSize);
        }

        /// <summary>
        /// Any unrecognised mode falls back to preview only, without printing.
        /// </summary>
        public static PrintActions GetPrintActions(PrintMode printMode)
        {
            switch (printMode)
            {
                case PrintMode.DoNotPrint: return new PrintActions(false, false);
                case PrintMode.Preview: return new PrintActions(true, false);
                case PrintMode.PreviewAndPrint: return new PrintActions(true, true);
                case PrintMode.PrintWithoutPreview: return new PrintActions(false, true);
                default: return new PrintActions(true, false);
            }
        }

        public static IReadOnlyList<string> SplitIntoPages(string text, int linesPerPage)
        {
            // Carriage returns are stripped so CRLF and LF text split the same way. One trailing
            // empty line from a final newline is dropped, so "a\nb\n" gives two lines, not three.
            // Empty or null text still yields one empty line, and so one blank page.
            var lines = (text ?? string.Empty).Replace("\r", "").Split('\n').ToList();
            if (lines.Count > 1 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1);

            // A non-positive page size is raised to 1 so the loop always advances; 5 lines at 2
            // per page give pages of 2, 2 and 1 lines.
            linesPerPage = Math.Max(1, linesPerPage);
            var pages = new List<string>();
            for (int i = 0; i < lines.Count; i += linesPerPage)
                pages.Add(string.Join(Environment.NewLine, lines.Skip(i).Take(linesPerPage)));
            return pages;
        }

        public PrintTarget SelectPrinter(Preferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));

            try
            {
                var settings = new PrinterSettings { Copies = preferences.PrintCopiesCount };
                // A cancelled printer dialog returns null, which differs from a failed target that
                // carries an error message.
                if (preferences.IsSelectPrinterBeforePrint && !m_dialogService.SelectPrinter(settings))
                    return null;

                return new PrintTarget(settings);
            }
            catch (Exception ex)
            {
                return PrintTarget.Failed("Chyba při tisku účtenky: " + ex.Message);
            }
        }

        public PrintResult Print(string receiptText, Preferences preferences, PrintTarget target)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (target.Error != null)
                return PrintResult.Failed(target.Error);

            try
            {
                using (var document = new PrintDocument())
                {
                    document.PrinterSettings = target.PrinterSettings;
                    using (var font = CreatePrintFont(preferences))
                    using (var brush = new SolidBrush(Color.Black))
                    {
                        IReadOnlyList<string> pages = null;
                        int pageIndex = 0;

                        // Page state is reset at the start of each print job so the split is
                        // recomputed and printing restarts from the first page.
                        document.BeginPrint += (_, _) =>
                        {
                            pages = null;
                            pageIndex = 0;
                        };
                        document.PrintPage += (_, e) =>
                        {
                            var area = e.PageSettings.PrintableArea;
                            if (pages == null)
                                pages = SplitIntoPages(receiptText, (int)(area.Height / font.GetHeight(e.Graphics)));

                            e.Graphics.DrawString(
                                pages[pageIndex],
                                font,
                                brush,
                                new RectangleF(0f, 0f, area.Width, area.Height));
                            pageIndex++;
                            // The document keeps requesting pages until every split page has been
                            // drawn.
                            e.HasMorePages = pageIndex < pages.Count;
                        };
                        // The page handler uses the font and brush, so they are disposed only
                        // after this call returns, by the enclosing using blocks.
                        document.Print();
                    }
                }

                return PrintResult.Printed;
            }
            catch (Exception ex)
            {
                return PrintResult.Failed("Chyba při tisku účtenky: " + ex.Message);
            }
        }
    }
}
