/*
 * Maps the application's current state and the subject targeted by an open request to one action,
 * handling a different subject before the same subject.
 */
namespace WelreNex.MikroKasa.CommandLine
{
    public static class OpenRequestHandling
    {
        public static OpenRequestAction Decide(bool isWindowOpen, bool isBusy, bool isOpenPending, bool isOtherSubject,
            bool hasReceiptItems)
        {
            if (isOtherSubject)
            {
                if (isWindowOpen || isBusy || isOpenPending)
                {
                    return OpenRequestAction.RejectBusy;
                }
                // With a different subject and nothing open or pending, the switch is allowed only
                // when the current receipt has no items.
                if (!hasReceiptItems)
                {
                    return OpenRequestAction.SwitchSubjectAndOpen;
                }
                return OpenRequestAction.RejectReceiptInProgress;
            }

            if (isWindowOpen)
            {
                return OpenRequestAction.ActivateWindow;
            }
            if (isBusy || isOpenPending)
            {
                return OpenRequestAction.ActivateApplication;
            }
            return OpenRequestAction.Open;
        }
    }
}
