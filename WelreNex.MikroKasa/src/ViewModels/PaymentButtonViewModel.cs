using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using System;
using System.Windows.Input;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Tlačítko průchodu pokladnou podle formy úhrady a režimu účtenky
    /// </summary>
    public sealed class PaymentButtonViewModel : ViewModelBase
    {
        /// <summary>
        /// Zda je forma úhrady povolená i pro zápornou účtenku
        /// </summary>
        private readonly bool m_isRefundAllowed;

        /// <summary>
        /// Zda je rozpracovaná účtenka vratkou (se zápornou celkovou cenou)
        /// </summary>
        private bool m_isRefund;

        /// <summary>
        /// Konstruktor nového viewmodelu
        /// </summary>
        /// <param name="info">Informace o formě úhrady</param>
        /// <param name="text">Zobrazovaný text</param>
        /// <param name="command">Příkaz pro průchod pokladnou</param>
        /// <param name="isRefund">Zda je rozpracovaná účtenka vratkou (se zápornou celkovou cenou)</param>
        public PaymentButtonViewModel(PaymentMethodInfo info, string text, ICommand command, bool isRefund = false)
        {
            // Method, ShortcutText and the refund permission all come from info, so it is checked
            // before any of them is read.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            Method = info.Method;
            Text = text ?? throw new ArgumentNullException(nameof(text));
            ShortcutText = info.ShortcutText;
            Command = command ?? throw new ArgumentNullException(nameof(command));
            // Whether refunds are allowed is fixed per payment method. Only the refund flag of the
            // receipt changes later, through UpdateRefund.
            m_isRefundAllowed = info.IsRefundAllowed;
            m_isRefund = isRefund;
        }

        /// <summary>
        /// Forma úhrady
        /// </summary>
        public PaymentMethod Method { get; }

        /// <summary>
        /// Zobrazovaný text
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Zkrácený text klávesové zkratky
        /// </summary>
        public string ShortcutText { get; }

        /// <summary>
        /// Zda je forma úhrady aktuálně přípustná
        /// </summary>
        public bool IsAvailable => m_isRefundAllowed || !m_isRefund;

        /// <summary>
        /// Nápověda k tlačítku (včetně důvodu nedostupnosti)
        /// </summary>
        public string ToolTip => IsAvailable
            ? Text + " (" + ShortcutText + ")"
            : Text + " (" + ShortcutText + ") – vratku (zápornou účtenku) tímto způsobem vystavit nelze";

        /// <summary>
        /// Příkaz pro průchod pokladnou
        /// </summary>
        public ICommand Command { get; }

        /// <summary>
        /// Aktualizuje dostupnost tlačítka při změně rozpracované účtenky
        /// </summary>
        /// <param name="isRefund">Zda je rozpracovaná účtenka vratkou (se zápornou celkovou cenou)</param>
        public void UpdateRefund(bool isRefund)
        {
            // An unchanged flag raises no notifications, so repeated calls during receipt edits
            // are cheap.
            if (m_isRefund == isRefund)
            {
                return;
            }
            m_isRefund = isRefund;
            // ToolTip depends on IsAvailable, so both are announced together.
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(ToolTip));
        }
    }
}
