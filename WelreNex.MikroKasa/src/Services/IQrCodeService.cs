/*
 * Contract to show a payment QR code with a message, hide it, or close it if open.
 */
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public interface IQrCodeService
    {
        void Show(SpaydModel payment, string message);
        void Hide();
        void CloseIfOpen();
    }
}
