/*
 * Shows SPAYD payment QR codes in one reused, non-activating window bound to a single view model.
 * Hide only clears the image and leaves the window open. Closing the window drops the reference,
 * so the next Show creates a new one.
 */
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;

namespace WelreNex.MikroKasa.Services
{
   public sealed class QrCodeService : IQrCodeService
   {
      private readonly IAppSettingsStore m_appSettingsStore;
      private QrCodeWindow m_window;
      private readonly QrCodeViewModel m_viewModel = new QrCodeViewModel();

      public QrCodeService(IAppSettingsStore appSettingsStore)
      {
         m_appSettingsStore = appSettingsStore ?? throw new System.ArgumentNullException(nameof(appSettingsStore));
      }

      public void Show(SpaydModel payment, string message)
      {
         var spaydCode = SpaydBuilder.Build(payment, message);

         // The image is set before the window exists or is shown, so a newly created window binds
         // to the current code at once.
         m_viewModel.QrCodeImage = QrCodeImage.Create(spaydCode);

         EnsureWindow();
         m_window.Show();
         m_window.MoveBelowModalDialog();
      }

      public void Hide()
      {
         m_viewModel.QrCodeImage = null;
      }

      public void CloseIfOpen()
      {
         m_window?.Close();
      }

      private void EnsureWindow()
      {
         if (m_window != null)
            return;

         m_window = new QrCodeWindow(m_appSettingsStore)
         {
            DataContext = m_viewModel,
            ShowActivated = false
         };
         // After a close, m_window becomes null. EnsureWindow then builds a new window on the next
         // Show, and CloseIfOpen does nothing.
         m_window.Closed += (_, _) => m_window = null;
      }
   }
}
