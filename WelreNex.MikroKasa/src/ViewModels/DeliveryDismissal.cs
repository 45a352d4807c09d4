/*
 * Runs the dismiss and restore flows for selected receipt deliveries: it builds the confirmation
 * text, asks for a note, calls the delivery service and reports the outcome. DismissAsync asks the
 * user first, while RestoreAsync does not ask. Both return null when there is nothing to change.
 * Otherwise both hand the service's result back after reporting it through Report.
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
    /// Vyřazení účtenek z odesílání: dohledání poznámky, potvrzení a zápis.
    /// </summary>
    public static class DeliveryDismissal
    {
        /// <summary>
        /// Titulek okna vyřazení.
        /// </summary>
        public const string DISMISS_CAPTION = "Vyřadit z odesílání";

        /// <summary>
        /// Titulek okna vrácení.
        /// </summary>
        public const string RESTORE_CAPTION = "Vrátit do odesílání";

        /// <summary>
        /// Text potvrzovací zprávy.
        /// </summary>
        public static string GetDismissMessage(int count, IEnumerable<DeliveryTarget> targets, int skipped)
        {
            // Targets are deduplicated and put in their natural order before naming, so three
            // receipts for the same target name it only once.
            List<string> targetNames = (targets ?? Enumerable.Empty<DeliveryTarget>()).Distinct().OrderBy(target => target).Select(DeliveryService.GetTargetName).ToList();
            // With no targets the "do …" clause is left out; several target names are joined with
            // " a ".
            string targetsText = targetNames.Count == 0 ? "" : " do " + string.Join(" a ", targetNames);
            string message = string.Format("Vybrané účtenky ({0}) program už nebude odesílat{1} a nebudou se počítat mezi neodeslané.", count, targetsText)
                + " V seznamu tržeb i v archivu zůstanou. Vyřazení lze vrátit v okně Tržby.";
            if (skipped > 0)
            {
                // Skipped receipts are announced in a separate paragraph after a blank line.
                message += string.Format("{0}{1}Ostatní vybrané ({2}) vyřadit nelze – čekají na odeslání nebo jsou odeslané; přeskočí se.",
                    Environment.NewLine, Environment.NewLine, skipped);
            }
            return message;
        }

        /// <summary>
        /// Vyřadí účtenky z odesílání poté, co uživatel zadá poznámku a potvrdí.
        /// </summary>
        /// <remarks>
        /// Výsledek je null, když nebylo co vyřadit nebo uživatel zrušil. Chyba nebo přeskočené
        /// účtenky se uživateli ohlásí.
        /// </remarks>
        /// <param name="deliveries">Vybrané účtenky a doručení.</param>
        /// <param name="skipped">Kolik vybraných účtenek nelze vyřadit.</param>
        public static async Task<DeliveryChangeResult> DismissAsync(IDeliveryService deliveryService, IDialogService dialogService,
            IReadOnlyCollection<DeliveryKey> deliveries, int skipped)
        {
            // An empty or null selection produces no prompt and a null result.
            if (deliveries == null || deliveries.Count == 0)
            {
                return null;
            }
            // The prompt returns null on cancel; the note length limit comes from DeliveryService.
            string note = dialogService.PromptDismissNote(GetDismissMessage(deliveries.Count, deliveries.Select(key => key.Target), skipped), DeliveryService.MAX_DISMISS_NOTE_LENGTH);
            if (note == null)
            {
                return null;
            }
            // The result's counts can differ from the selection: receipts that changed since they
            // were selected come back as Skipped.
            DeliveryChangeResult result = await deliveryService.DismissAsync(deliveries, note);
            Report(dialogService, result, DISMISS_CAPTION, string.Format(
                "Vyřazeno: {0}. Ostatní účtenky ({1}) se mezitím změnily (např. se odeslaly) a nevyřadily se.", result.Changed, result.Skipped));
            return result;
        }

        /// <summary>
        /// Vrátí vyřazené účtenky do odesílání.
        /// </summary>
        public static async Task<DeliveryChangeResult> RestoreAsync(IDeliveryService deliveryService, IDialogService dialogService, IReadOnlyCollection<DeliveryKey> deliveries)
        {
            if (deliveries == null || deliveries.Count == 0)
            {
                return null;
            }
            // Restoring asks for no note and no confirmation.
            DeliveryChangeResult result = await deliveryService.RestoreAsync(deliveries);
            Report(dialogService, result, RESTORE_CAPTION, string.Format(
                "Vráceno do odesílání: {0}. Ostatní účtenky ({1}) se mezitím změnily a nevrátily se.", result.Changed, result.Skipped));
            return result;
        }

        private static void Report(IDialogService dialogService, DeliveryChangeResult result, string caption, string skippedMessage)
        {
            // An error takes precedence over the skipped warning; with neither, nothing is shown.
            if (result.Error != null)
            {
                dialogService.ShowError(result.Error, caption);
            }
            else if (result.Skipped > 0)
            {
                dialogService.ShowWarning(skippedMessage, caption);
            }
        }
    }
}
