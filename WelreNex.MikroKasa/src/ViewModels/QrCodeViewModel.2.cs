/*
 * Exposes a QR code image to a view and whether one is present.
 */
using System.Windows.Media;

namespace WelreNex.MikroKasa.ViewModels
{
    public sealed class QrCodeViewModel : ViewModelBase
    {
        private ImageSource m_qrCodeImage;

        public ImageSource QrCodeImage
        {
            get => m_qrCodeImage;

            set
            {
                // HasQrCode derives from the image, so its change is raised only when SetField
                // returns true.
                if (SetField(ref m_qrCodeImage, value))
                {
                    OnPropertyChanged(nameof(HasQrCode));
                }
            }
        }

        public bool HasQrCode => m_qrCodeImage != null;
    }
}
