/*
 * Handles dismissing selected receipts from delivery and returning them to delivery. DismissAsync
 * builds the explanation with GetDismissMessage, asks the user for a note, calls the delivery
 * service, and lets Report show an error or a warning about receipts that were skipped.
 * RestoreAsync follows the same path without a prompt. Both return null when there is nothing to
 * change or the user cancels; otherwise they return the service result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Vyřazení vybraných účtenek z odesílání a jejich vrácení do odesílání,
    /// včetně dotazu na poznámku a hlášení výsledku.
    /// </summary>
    public static class DeliveryDismissal
    {
        public const string DISMISS_CAPTION = "Vyřadit z odesílání";
        public const string RESTORE_CAPTION = "Vrátit do odesílání";

        /// <param name="count">Počet účtenek, které se vyřadí.</param>
        /// <param name="targets">Cíle odesílání; duplicity se vynechají.</param>
        /// <param name="skipped">Počet vybraných účtenek, které vyřadit nelze a přeskočí se.</param>
        public static string GetDismissMessage(int count, IEnumerable<DeliveryTarget> targets, int skipped)
        {
            // Targets are deduplicated and sorted by their enum value before being turned into
            // names, so the sentence does not depend on selection order.
            List<string> providers = (targets ?? Enumerable.Empty<DeliveryTarget>()).Distinct()
                .OrderBy(delegate (DeliveryTarget target) { return target; })
                .Select(DeliveryService.GetTargetName)
                .ToList();
            // Example: two targets give " do A a B" using their names, and no targets drop the
            // clause entirely.
            string options = providers.Count == 0 ? "" : " do " + string.Join(" a ", providers);
            string message = string.Format(
                    "Vybrané účtenky ({0}) program už nebude odesílat{1} a nebudou se počítat mezi neodeslané.",
                    count, options)
                + " V seznamu tržeb i v archivu zůstanou. Vyřazení lze vrátit v okně Tržby.";
            // The note about skipped receipts is added after a blank line, and only when at least
            // one was skipped.
            if (skipped > 0)
            {
                message += string.Format("{0}{0}Ostatní vybrané ({1}) vyřadit nelze – čekají na odeslání", Environment.NewLine, skipped)
                    + " nebo jsou odeslané; přeskočí se.";
            }
            return message;
        }

        public static async Task<DeliveryChangeResult> DismissAsync(IDeliveryService deliveryService, IDialogService dialogService,
            IReadOnlyCollection<DeliveryKey> deliveries, int skipped)
        {
            // An empty or null selection returns null without showing any dialog.
            if (deliveries == null || deliveries.Count == 0) return null;
            string note = dialogService.PromptDismissNote(GetDismissMessage(deliveries.Count,
                deliveries.Select(delegate (DeliveryKey key) { return key.Target; }), skipped), 200);
            // Only a null note, meaning a cancelled prompt, stops the dismissal; an empty note is
            // passed on.
            if (note == null) return null;
            DeliveryChangeResult result = await deliveryService.DismissAsync(deliveries, note, false);
            // The skipped-receipts text is prepared in advance but shown only when the service
            // reported no error and Skipped is greater than zero.
            Report(dialogService, result, DISMISS_CAPTION, string.Format(
                "Vyřazeno: {0}. Ostatní účtenky ({1}) se mezitím změnily (např. se odeslaly) a nevyřadily se.",
                result.Changed, result.Skipped));
            return result;
        }

        public static async Task<DeliveryChangeResult> RestoreAsync(IDeliveryService deliveryService, IDialogService dialogService,
            IReadOnlyCollection<DeliveryKey> deliveries)
        {
            if (deliveries == null || deliveries.Count == 0) return null;
            DeliveryChangeResult result = await deliveryService.RestoreAsync(deliveries);
            Report(dialogService, result, RESTORE_CAPTION, string.Format(
                "Vráceno do odesílání: {0}. Ostatní účtenky ({1}) se mezitím změnily a nevrátily se.",
                result.Changed, result.Skipped));
            return result;
        }

        private static void Report(IDialogService dialogService, DeliveryChangeResult result, string caption, string skippedMessage)
        {
            // An error takes precedence over skipped receipts, and a fully successful change shows
            // no dialog at all.
            if (result.Error != null) dialogService.ShowError(result.Error, caption);
            else if (result.Skipped > 0) dialogService.ShowWarning(skippedMessage, caption);
        }
    }
}
