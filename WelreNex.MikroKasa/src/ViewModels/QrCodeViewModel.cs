/*
 * Holds a QR code image for binding. When SetField returns true, HasQrCode is also announced,
 * because its value comes from whether the image is non-null.
 */
using System.Windows.Media;

namespace WelreNex.MikroKasa.ViewModels
{
  public sealed class QrCodeViewModel : ViewModelBase
  {
    public ImageSource QrCodeImage
    {
      get { return m_qrCodeImage; }
      set
      {
        if (SetField(ref m_qrCodeImage, value, nameof(QrCodeImage)))
        {
          OnPropertyChanged(nameof(HasQrCode));
        }
      }
    }

    public bool HasQrCode => m_qrCodeImage != null;

    private ImageSource m_qrCodeImage;
  }
}
