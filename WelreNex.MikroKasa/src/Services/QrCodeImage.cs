/*
 * Turns a text value into a QR code. It uses QRCoder with error-correction level M and renders the
 * code as PNG bytes at 20 pixels per module with a quiet zone. Create loads those bytes into a
 * frozen WPF BitmapImage for display.
 */
using System.IO;
using QRCoder;
using WpfBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using WpfBitmapCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using WpfBitmapCreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions;

namespace WelreNex.MikroKasa.Services
{
   public static class QrCodeImage
   {
      public static byte[] CreatePng(string qrCodeValue)
      {
         using (var qrGenerator = new QRCodeGenerator())
         using (var qrCodeData = qrGenerator.CreateQrCode(qrCodeValue, QRCodeGenerator.ECCLevel.M))
         {
            var pngByteQrCode = new PngByteQRCode(qrCodeData);
            return pngByteQrCode.GetGraphic(20, true);
         }
      }

      public static WpfBitmapImage Create(string qrCodeValue)
      {
         return Load(CreatePng(qrCodeValue));
      }

      private static WpfBitmapImage Load(byte[] imageData)
      {
         // No image data gives null instead of an exception from BitmapImage.
         if (imageData == null || imageData.Length == 0)
            return null;

         var image = new WpfBitmapImage();
         using (var memoryStream = new MemoryStream(imageData))
         {
            image.BeginInit();
            image.CreateOptions = WpfBitmapCreateOptions.PreservePixelFormat;
            // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed
            // right after the using block.
            image.CacheOption = WpfBitmapCacheOption.OnLoad;
            image.StreamSource = memoryStream;
            image.EndInit();
         }

         // Freezing makes the bitmap read-only, so it can be used from threads other than the one
         // that created it.
         image.Freeze();
         return image;
      }
   }
}
