namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Rozhodnutí reakce na požadavek předaný druhou instancí.
    /// </summary>
    public static class OpenRequestHandling
    {
        /// <summary>
        /// Rozhodne, jak reagovat na požadavek podle stavu párovaného okna.
        /// </summary>
        /// <param name="isWindowOpen">Párované okno je otevřené.</param>
        /// <param name="isBusy">Párované okno právě provádí aktivní akci.</param>
        /// <param name="isOpenPending">Párované okno se právě otevírá.</param>
        /// <param name="isOtherSubject">Požadavek se týká jiného subjektu než okno.</param>
        /// <param name="hasReceiptItems">Požadavek obsahuje položky paragonu.</param>
        /// <returns>Zvolená reakce.</returns>
        public static OpenRequestAction Decide(bool isWindowOpen, bool isBusy, bool isOpenPending,
                                               bool isOtherSubject, bool hasReceiptItems)
        {
            if (isOtherSubject)
            {
                // The operands are plain bools, so | gives the same result as ||. Any of the three
                // window states rejects a request for another subject.
                if (isWindowOpen | isBusy | isOpenPending)
                {
                    return OpenRequestAction.RejectBusy;
                }
                else
                {
                    // Only with no paired-window activity does another subject proceed. Receipt
                    // items lead to a receipt, otherwise the receipt journal is shown.
                    return hasReceiptItems ? OpenRequestAction.PrepareReceipt
                                           : OpenRequestAction.ShowReceiptJournal;
                }
            }
            else if (isWindowOpen)
            {
                // For the same subject, an open window is activated even when isBusy or
                // isOpenPending is set.
                return OpenRequestAction.ActivateWindow;
            }
            else
            {
                // Same subject, window closed: busy or still opening rejects the request.
                return (isBusy | isOpenPending ) ? OpenRequestAction.RejectBusy : OpenRequestAction.UseCurrentSubject;
            }
        }
    }
}
