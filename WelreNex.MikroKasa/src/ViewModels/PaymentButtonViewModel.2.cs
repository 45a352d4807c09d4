using System.Windows.Input;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
	/// <summary>
	/// Datový model tlačítka ke spuštění vystavení účtenky s konkrétním způsobem úhrady.
	/// </summary>
	public sealed class PaymentButtonViewModel : ViewModelBase
	{
		/// <summary>
		/// Může se tímto způsobem vystavit i záporná účtenka?
		/// </summary>
		private readonly bool m_isRefundAllowed;

		/// <summary>
		/// Probíhá vystavení záporné účtenky?
		/// </summary>
		private bool m_isRefund;

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="info">Nastavení způsobu úhrady.</param>
		/// <param name="text">Text tlačítka.</param>
		/// <param name="command">Příkaz ke spuštění vystavení účtenky.</param>
		/// <param name="isRefund">Probíhá vystavení záporné účtenky?</param>
		public PaymentButtonViewModel(PaymentMethodInfo info, string text, ICommand command, bool isRefund = false)
		{
			// info is checked first because its members are read straight away.
			if (info == null) {
				throw new System.ArgumentNullException(nameof(info));
			}
			Method = info.Method;
			Text = text ?? throw new System.ArgumentNullException(nameof(text));
			ShortcutText = info.ShortcutText;
			Command = command ?? throw new System.ArgumentNullException(nameof(command));
			// Refund permission is fixed at construction. Only the refund flag changes afterwards,
			// through UpdateRefund.
			m_isRefundAllowed = info.IsRefundAllowed;
			m_isRefund = isRefund;
		}

		/// <summary>
		/// Způsob úhrady.
		/// </summary>
		public PaymentMethod Method
		{
			get;
		}

		/// <summary>
		/// Text tlačítka.
		/// </summary>
		public string Text
		{
			get;
		}

		/// <summary>
		/// Text klávesové zkratky tlačítka.
		/// </summary>
		public string ShortcutText
		{
			get;
		}

		/// <summary>
		/// Je tlačítko dostupné? Když probíhá vystavení vratky, nejsou dostupné způsoby úhrady,
		/// kterými se vratka vystavit nedá.
		/// </summary>
		public bool IsAvailable => m_isRefundAllowed || !m_isRefund;

		/// <summary>
		/// Text nápovědy tlačítka.
		/// </summary>
		public string ToolTip => IsAvailable
			? $"{Text} ({ShortcutText})"
			: $"{Text} ({ShortcutText}) – vratku (zápornou účtenku) tímto způsobem vystavit nelze";

		/// <summary>
		/// Příkaz ke spuštění vystavení účtenky.
		/// </summary>
		public ICommand Command
		{
			get;
		}

		/// <summary>
		/// Nastaví, zda probíhá vystavení záporné účtenky.
		/// </summary>
		/// <param name="isRefund">Probíhá vystavení záporné účtenky?</param>
		public void UpdateRefund(bool isRefund)
		{
			// Both IsAvailable and ToolTip derive from m_isRefund, so both are raised, and only
			// when the value actually changes.
			if (m_isRefund != isRefund) {
				m_isRefund = isRefund;
				OnPropertyChanged(nameof(IsAvailable));
				OnPropertyChanged(nameof(ToolTip));
			}
		}
	}
}
