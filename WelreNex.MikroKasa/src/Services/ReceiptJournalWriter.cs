using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
   /// <summary>
   /// Zápis účtenky do seznamu tržeb a založení odeslání pro každý kanál. Předpokládá, že <see cref="ReceiptIssueContext.ReceiptText"/> už je vyplněné.
   /// </summary>
   public sealed class ReceiptJournalWriter
   {
      private readonly IDeliveryService m_deliveryService;

      public ReceiptJournalWriter(IDeliveryService deliveryService = null)
      {
         // Without a delivery service, the receipt is saved with no delivery requests.
         m_deliveryService = deliveryService;
      }

      /// <summary>Vrátí text chyby, nebo <c>null</c>, když se účtenka zapsala.</summary>
      public string Write(ReceiptIssueContext context, ICollection<string> warnings)
      {
         if (context == null) throw new ArgumentNullException(nameof(context));

         try
         {
            // Requests are created first so the receipt and its pending deliveries go into a
            // single Save call. A failure here, including one during request creation, comes back
            // as error text instead of an exception.
            IReadOnlyList<DeliveryRequest> requests = m_deliveryService?.CreateDeliveryRequests(context, warnings) ?? new DeliveryRequest[0];
            ReceiptData receiptData = ReceiptDataMapper.ToReceiptData(context.Receipt, context.Subject, context.ReceiptText);
            context.Subject.Journal.Save(receiptData, requests);
            return null;
         }
         catch (Exception ex)
         {
            // Účtenka se neztratí: stránka zůstane rozpracovaná, takže ji uživatel může vystavit znovu.
            return "Účtenku nelze vystavit – nepodařilo se ji zapsat do seznamu tržeb: " + ex.Message + "\r\n\r\nÚčtenka zůstává rozpracovaná a nic se nevytisklo, vystavení můžete zopakovat.";
         }
      }
   }
}
