/*
 * Turns a payment string into a frozen WPF bitmap and shows it in one QR code window that is
 * created on first use and kept open between payments. QrCodeImage renders the text to PNG bytes
 * with QRCoder and loads them into a BitmapImage. QrCodeService puts each new image on a single
 * shared view model, so a repeated Show only swaps the image, and Hide clears it without closing
 * the window. QrCodePaymentDisplay calls its move callback until one call completes, then ignores
 * further requests.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;
using WelreNex.MikroKasa.Views;

using QRCoder;

namespace WelreNex.MikroKasa.Services
{

  public static class QrCodeImage
  {

    public static byte[] CreatePng(string qrCodeValue)
    {
      using (var generator = new QRCodeGenerator())
      using (var data = generator.CreateQrCode(qrCodeValue, QRCodeGenerator.ECCLevel.M))
      {
        var qrCode = new PngByteQRCode(data);
        // 20 is the pixel size of each module, and true draws the quiet-zone border around the
        // code.
        return qrCode.GetGraphic(20, true);
      }
    }

    public static BitmapImage Create(string qrCodeValue)
    {
      return Load(CreatePng(qrCodeValue));
    }

    private static BitmapImage Load(byte[] imageData)
    {
      // Empty or null data gives a null image instead of an exception from the decoder.
      if (imageData == null || imageData.Length == 0) return null;

      var image = new BitmapImage();
      using (var stream = new MemoryStream(imageData))
      {
        image.BeginInit();
        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        // OnLoad decodes all pixels during EndInit, which is why the stream can be disposed right
        // after the using block.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
      }
      // Freezing makes the bitmap read-only, so it can be used from threads other than the one
      // that created it.
      image.Freeze();
      return image;
    }
  }


  /// <summary>
  /// QR kód platby, který lze jednou přesunout do samostatného okna.
  /// </summary>
  public sealed class QrCodePaymentDisplay
  {

    private readonly Action m_moveToWindow;
    private bool m_isMoved;

    public QrCodePaymentDisplay(string code, Action moveToWindow)
    {
      Code = code ?? throw new ArgumentNullException("code");
      m_moveToWindow = moveToWindow ?? throw new ArgumentNullException("moveToWindow");
    }

    public string Code { get; }
    public bool IsMovedToWindow => m_isMoved;

    public void MoveToWindow()
    {
      // The flag is set only after the callback returns, so a callback that throws leaves the
      // display unmoved and a later call tries again.
      if (m_isMoved) return;
      m_moveToWindow();
      m_isMoved = true;
    }
  }

  /// <summary>Okno QR kódu pro bezhotovostní platby.</summary>
  public sealed class QrCodeService : IQrCodeService
  {
    private readonly IAppSettingsStore m_appSettingsStore;
    private QrCodeWindow m_window;
    private readonly QrCodeViewModel m_viewModel = new QrCodeViewModel();

    public QrCodeService(IAppSettingsStore appSettingsStore)
    {
      m_appSettingsStore = appSettingsStore ?? throw new ArgumentNullException("appSettingsStore");
    }

    public void Show(SpaydModel payment, string message)
    {
      string spaydValue = SpaydBuilder.Build(payment, message);
      m_viewModel.QrCodeImage = QrCodeImage.Create(spaydValue);

      // Only one window exists at a time. The Closed handler clears the field, so the next Show
      // builds a fresh window, because a closed WPF window cannot be shown again.
      if (m_window == null)
      {
        m_window = new QrCodeWindow(m_appSettingsStore);
        m_window.DataContext = m_viewModel;
        m_window.ShowActivated = false; // nebere fokus hlavnímu oknu
        m_window.Closed += delegate { m_window = null; };
      }

      m_window.Show();
      m_window.MoveBelowModalDialog();
    }

    public void Hide()
    {
      // Only the image is cleared and the window stays open. CloseIfOpen is the way to close it,
      // and the Closed handler then resets m_window.
      m_viewModel.QrCodeImage = null;
    }

    public void CloseIfOpen()
    {
      m_window?.Close();
    }
  }
}
