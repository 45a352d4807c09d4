/*
 * Shows the active subject's preferences through a view model built on a copy of the stored ones.
 * Each ReloadRequested replaces the view model and moves the close and reload handlers to the new
 * one. When the view model asks to close, the window waits for any pending dismissal before
 * setting DialogResult. Closing passes the window's bounds to the current view model for saving.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Views
{
    /// <summary>
    /// Okno Nastavení aktivního subjektu. Upravuje se kopie uloženého nastavení, do profilu ji zapíše až Uložit.
    /// </summary>
    public partial class PreferenceWindow : Window
    {
        private readonly IAppContext m_appContext;
        private readonly bool m_canSwitchSubject;
        private PreferenceWindowViewModel m_viewModel;

        public PreferenceWindow(IAppContext appContext, bool canSwitchSubject)
        {
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            m_canSwitchSubject = canSwitchSubject;

            InitializeComponent();
            SetViewModel(appContext.PreferencesStore.Current.Copy());

            // Placement is restored once the native window exists, before it is shown.
            SourceInitialized += (_, _) =>
            {
                this.RestorePlacement(appContext.AppSettingsStore.Current.PreferenceWindow);
                this.HideMinimizeButton();
            };
            Closing += OnClosing;
        }

        /// <summary>
        /// Po správě subjektů přijde nastavení (možná jiného) aktivního subjektu: okno dostane nový view model.
        /// </summary>
        private void SetViewModel(Preferences preferences)
        {
            // Unhooking the old view model stops its events from reaching this window after the
            // swap.
            if (m_viewModel != null)
            {
                m_viewModel.CloseRequested -= OnCloseRequested;
                m_viewModel.ReloadRequested -= SetViewModel;
            }

            m_viewModel = new PreferenceWindowViewModel(preferences, m_appContext, canSwitchSubject: m_canSwitchSubject);
            m_viewModel.CloseRequested += OnCloseRequested;
            m_viewModel.ReloadRequested += SetViewModel;
            DataContext = m_viewModel;
        }

        private async void OnCloseRequested(bool? result)
        {
            // vyřazení neodeslaných účtenek prireTra po změně klíče se před zavřením okna dokončí
            Task pending = m_viewModel.PendingDismissal;
            if (pending != null)
            {
                // Disabling the window blocks input while the pending task finishes; this handler
                // is async void, so the close waits here.
                IsEnabled = false;
                await pending;
            }

            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = result;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The casts truncate the device-independent bounds, so for example a Left of 100.7 is
            // saved as 100.
            m_viewModel.SaveWindowPlacement((int)Left, (int)Top, (int)Width, (int)Height);
        }

        private void TaxIdNumber_OnLostFocus(object sender, RoutedEventArgs e)
        {
            m_viewModel.CompleteTaxIdNumberEdit();
        }

        private void Eic_OnLostFocus(object sender, RoutedEventArgs e)
        {
            m_viewModel.CompleteEicEdit();
        }
    }
}
