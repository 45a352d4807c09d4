using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelreNex.MikroKasa.Extensions
{
    /// <summary>
    /// Pomocné metody pro okna aplikace (aktivní okno, umístění, tlačítka v titulku)
    /// a pro rozvržení sloupců DataGridu.
    /// </summary>
    public static class WindowExtensions
    {
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>Je právě otevřený modální dialog (ShowDialog) v UI vlákně?</summary>
        public static bool IsModalDialogOpen()
        {
            return System.Windows.Interop.ComponentDispatcher.IsThreadModal;
        }

        /// <summary>Aktivní okno aplikace; jinak viditelné hlavní okno; jinak null.</summary>
        public static Window? GetActiveWindow()
        {
            Application app = Application.Current;
            if (app == null)
                return null;
            Window active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            return active ?? GetVisibleMainWindow();
        }

        /// <summary>Hlavní okno aplikace, pokud je zobrazené; jinak null.</summary>
        public static Window? GetVisibleMainWindow()
        {
            Window main = Application.Current?.MainWindow;
            return main != null && main.IsVisible ? main : null;
        }

        /// <summary>Obnoví minimalizované okno a přenese ho do popředí.</summary>
        public static void BringToForeground(this Window window)
        {
            if (window == null)
                return;
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            if (!window.IsVisible)
                window.Show();
            window.Activate();
            // Topmost on/off brings the window above windows of other processes.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        /// <summary>První prvek daného typu ve vizuálním stromu (do šířky), včetně kořene.</summary>
        public static T? FindFirstElementByType<T>(this DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                return null;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                if (current is T found)
                    return found;
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }
            return null;
        }

        /// <summary>Současné umístění okna (u maximalizovaného jeho obnovené meze); null, pokud meze nejsou platné.</summary>
        public static WindowPlacement? GetPlacement(this Window window)
        {
            if (window == null)
                return null;
            bool isMaximized = window.WindowState == WindowState.Maximized;
            Rect bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty || double.IsNaN(bounds.Left) || double.IsNaN(bounds.Top)
                || double.IsInfinity(bounds.Width) || double.IsInfinity(bounds.Height)
                || bounds.Width <= 0 || bounds.Height <= 0)
                return null;
            return new WindowPlacement((int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height, isMaximized);
        }

        /// <summary>Nastaví okno podle uloženého umístění.</summary>
        public static void RestorePlacement(this Window window, WindowPlacement placement)
        {
            if (window == null || placement == null || placement.Width <= 0 || placement.Height <= 0)
                return;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            if (window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip)
            {
                window.SizeToContent = SizeToContent.Manual;
                window.Width = placement.Width;
                window.Height = placement.Height;
            }
            if (placement.IsMaximized)
                window.WindowState = WindowState.Maximized;
        }

        /// <summary>Skryje tlačítko Minimalizovat v titulku okna (volat po SourceInitialized).</summary>
        public static void HideMinimizeButton(this Window window)
        {
            RemoveStyle(window, WS_MINIMIZEBOX);
        }

        /// <summary>Skryje tlačítka Minimalizovat a Maximalizovat v titulku okna (volat po SourceInitialized).</summary>
        public static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            RemoveStyle(window, WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
        }

        private static void RemoveStyle(Window window, int style)
        {
            if (window == null)
                return;
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;
            SetWindowLong(handle, GWL_STYLE, GetWindowLong(handle, GWL_STYLE) & ~style);
        }

        /// <summary>Použije uloženou šířku a pořadí sloupců; sloupce se párují klíčem (viz <see cref="GetColumnKey"/>).</summary>
        public static void ApplyColumnLayout(this DataGrid grid, ListLayout layout)
        {
            if (grid == null || layout?.Columns == null)
                return;
            // Display indexes are set in ascending order so that each column lands where it was saved.
            var saved = grid.Columns
                .Select(column => new { Column = column, Layout = layout.FindColumn(GetColumnKey(column)) })
                .Where(pair => pair.Layout != null)
                .OrderBy(pair => pair.Layout.DisplayIndex)
                .ToList();
            foreach (var pair in saved)
            {
                if (pair.Layout.Width.HasValue && pair.Layout.Width.Value > 0 && !double.IsInfinity(pair.Layout.Width.Value))
                    pair.Column.Width = new DataGridLength(pair.Layout.Width.Value);
                if (pair.Layout.DisplayIndex >= 0 && pair.Layout.DisplayIndex < grid.Columns.Count)
                    pair.Column.DisplayIndex = pair.Layout.DisplayIndex;
            }
        }

        /// <summary>Současná šířka a pořadí sloupců mřížky.</summary>
        public static ListLayout GetColumnLayout(this DataGrid grid)
        {
            var layout = new ListLayout();
            if (grid == null)
                return layout;
            foreach (DataGridColumn column in grid.Columns)
            {
                string key = GetColumnKey(column);
                if (string.IsNullOrEmpty(key))
                    continue;
                double width = column.ActualWidth;
                layout.Columns.Add(new ColumnLayout(key, width > 0 && !double.IsNaN(width) ? width : (double?)null, column.DisplayIndex));
            }
            return layout;
        }

        /// <summary>Klíč sloupce: SortMemberPath, jinak text záhlaví.</summary>
        private static string GetColumnKey(DataGridColumn column)
        {
            if (!string.IsNullOrEmpty(column.SortMemberPath))
                return column.SortMemberPath;
            return column.Header as string;
        }
    }
}
