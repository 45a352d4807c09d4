/*
 * Gathers the application's shared stores and services behind one interface, so a consumer reaches
 * preferences, settings, subjects, dialogs, windows, printing, archiving, time and delivery
 * through a single object. Only ItemsSuggestion has a setter; every other member is read-only.
 */
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa
{
    public interface IAppContext
    {
        IPreferencesStore PreferencesStore { get; }
        IAppSettingsStore AppSettingsStore { get; }
        ISubjectManager SubjectManager { get; }
        DbItemsSuggestion ItemsSuggestion { get; set; }
        IQrCodeService QrCodeService { get; }
        IDialogService DialogService { get; }
        IWindowService WindowService { get; }
        ITemplateProvider TemplateProvider { get; }
        IReceiptPrinter ReceiptPrinter { get; }
        IReceiptArchive ReceiptArchive { get; }
        IClock Clock { get; }
        IDeliveryService DeliveryService { get; }
        AppDataLocation DataLocation { get; }
    }
}
