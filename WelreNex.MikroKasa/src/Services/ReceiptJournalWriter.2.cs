/*
 * Saves an issued receipt and its delivery requests to the subject's journal, and turns any
 * failure into a user message instead of an exception. A null result means the save succeeded. A
 * non-null result is the error text, which says nothing was printed and the issue can be repeated.
 */
using System;
using System.Collections.Generic;

using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Services
{

  /// <summary>
  /// Trvalý zápis vystavené účtenky do seznamu tržeb včetně požadavků na doručení.
  /// </summary>
  public sealed class ReceiptJournalWriter
  {
    private readonly IDeliveryService m_deliveryService;

    public ReceiptJournalWriter(IDeliveryService deliveryService = null)
    {
      m_deliveryService = deliveryService;
    }

    public string Write(ReceiptIssueContext context, ICollection<string> warnings)
    {
      if (context == null) throw new ArgumentNullException("context");
      try
      {
        // With no delivery service, or when it returns null, the receipt is saved with an empty
        // list of delivery requests.
        IReadOnlyList<DeliveryRequest> deliveries = m_deliveryService?.CreateDeliveryRequests(context, warnings)
          ?? new DeliveryRequest[0];
        var receiptData = Model.ReceiptDataMapper.ToReceiptData(
          context.Receipt,
          context.Subject,
          context.ReceiptText);
        context.Subject.Journal.Save(receiptData, deliveries);
        return null;
      }
      catch (Exception ex)
      {
        return
          "Účtenku nelze vystavit – nepodařilo se ji zapsat do seznamu tržeb: " + ex.Message +
          "\r\n\r\nÚčtenka zůstává rozpracovaná a nic se nevytisklo, vystavení můžete zopakovat.";
      }
    }
  }
}
