/*
 * Declares six enumerations and no behaviour: message kinds, receipt request modes, open-request
 * outcomes, window choices, receipt result statuses and delivery query kinds. Declared order fixes
 * each member's integer value, starting at zero.
 */
namespace WelreNex.MikroKasa.CommandLine
{
    public enum InstanceMessageType
    {
        Activate,
        Receipt,
        Open
    }

    public enum ReceiptRequestMode
    {
        Interactive,
        Silent
    }

    public enum OpenRequestAction
    {
        ActivateWindow,
        ActivateApplication,
        Open,
        SwitchSubjectAndOpen,
        RejectBusy,
        RejectReceiptInProgress
    }

    public enum RequestedWindow
    {
        ReceiptJournal,
        UnsentReceipts
    }

    public enum ReceiptResultStatus
    {
        Issued,
        Prepared,
        Cancelled,
        InvalidInput,
        IssueFailed,
        Rejected,
        Queried,
        NotFound
    }

    public enum DeliveryQueryType
    {
        Unsent,
        Status
    }
}
