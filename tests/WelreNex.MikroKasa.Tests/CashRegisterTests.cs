/*
 * Tests the cash register and cash closing view models against a real SQLite receipt journal kept
 * in a temporary directory of its own. A scripted IDialogService fake answers by method name. It
 * takes movement inputs from a queue, answers confirmations from a flag, collects error texts, and
 * lets a test fill the closing dialog through a callback. xUnit builds a new instance for each
 * test, so every test starts with an empty directory, journal and queue, and Dispose deletes the
 * directory afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.Storage.Sqlite;
using WelreNex.MikroKasa.ViewModels;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    public sealed class CashRegisterTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format has no hyphens, so each instance gets a distinct folder and
        /// parallel tests never share a journal file.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "mk-cash-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteReceiptJournal m_journal;
        private readonly SubjectContext m_subject;
        /// <summary>
        /// Tests enqueue one input for each Deposit or Withdraw command they execute. If the queue
        /// is empty when the dialog fake dequeues, it throws InvalidOperationException.
        /// </summary>
        private readonly Queue<CashMovementInput> m_inputs = new Queue<CashMovementInput>();
        private readonly List<string> m_errors = new List<string>();
        /// <summary>
        /// Returned for every Confirm call. It starts true, and a test sets it to false to decline
        /// a prompt.
        /// </summary>
        private bool m_confirm = true;
        /// <summary>
        /// Must be set before any command opens the closing dialog, because ShowCashClosing invokes
        /// it without a null check.
        /// </summary>
        private Action<CashClosingViewModel> m_fillClosing;
        private readonly IDialogService m_dialogs;
        /// <summary>
        /// Reports an empty unsent-delivery list and answers null for any other call.
        /// </summary>
        private readonly IDeliveryService m_delivery = Fake<IDeliveryService>.Create(
            (name, args) => name == "GetUnsentDeliveries" ? new List<UnsentDelivery>() : null);

        public CashRegisterTests()
        {
            Directory.CreateDirectory(m_dir);
            // The journal gets a fixed clock, so stored timestamps do not depend on when the test
            // runs.
            m_journal = new SqliteReceiptJournal(Path.Combine(m_dir, SqliteReceiptJournal.FileName), () => new DateTime(2024, 3, 1, 10, 0, 0));
            m_subject = new SubjectContext("s1", m_dir, new PreferencesPersistor(Path.Combine(m_dir, "mikroKASA.preference")), m_journal);
            m_dialogs = Fake<IDialogService>.Create((name, args) =>
            {
                switch (name)
                {
                    case "PromptCashMovement": return m_inputs.Dequeue();
                    case "Confirm": return m_confirm;
                    case "ShowError": m_errors.Add((string)args[0]); return null;
                    case "ShowCashClosing":
                        var closing = (CashClosingViewModel)args[0];
                        m_fillClosing(closing);
                        // The closing dialog counts as accepted only when the fill callback left a
                        // Result on the view model.
                        return closing.Result != null;
                    default: return null;
                }
            });
        }

        public void Dispose()
        {
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Saves a receipt paid entirely by one method. A negative amount is counted as a refund in
        /// the previews below.
        /// </summary>
        private void Receipt(decimal amount, PaymentMethod method)
        {
            m_journal.Save(new ReceiptData
            {
                Id = Guid.NewGuid(), Number = "R" + amount, IssuedAt = new DateTime(2024, 3, 1), RevenueType = "Prodej", TotalAmount = amount,
                Payments = { new PaymentData { Method = method, Amount = amount } }
            }, null);
        }

        /// <summary>
        /// Reads the journal as it is at call time, so it must be created after the test data is
        /// written.
        /// </summary>
        private CashClosingViewModel Preview() => CashClosingViewModel.CreatePreview(m_subject, m_dialogs, m_delivery);

        [Fact]
        public void DepositAndWithdrawalAreSavedAndShownInCashState()
        {
            // The copy-to-clipboard callback is ignored here.
            var register = new CashRegisterViewModel(m_subject, m_dialogs, m_delivery, _ => { });
            m_inputs.Enqueue(new CashMovementInput(1000m, "Počáteční hotovost"));
            register.DepositCommand.Execute(null);
            m_inputs.Enqueue(new CashMovementInput(300m, null));
            register.WithdrawCommand.Execute(null);
            // Above the balance and not confirmed, or zero: nothing is written.
            m_confirm = false;
            m_inputs.Enqueue(new CashMovementInput(5000m, null));
            register.WithdrawCommand.Execute(null);
            m_inputs.Enqueue(new CashMovementInput(0m, null));
            register.DepositCommand.Execute(null);

            // Only the zero deposit produces an error text. The declined withdrawal of 5000 writes
            // nothing and reports nothing.
            Assert.Equal(new[] { "Částka nesmí být nulová." }, m_errors);
            Assert.Equal(1000m, register.DepositsAmount);
            Assert.Equal(-300m, register.WithdrawalsAmount);
            // The balance is 1000 deposited minus 300 withdrawn, which gives 700.
            Assert.Equal(700m, register.Balance);
            Assert.Equal(CashRegisterViewModel.GetStateText(m_journal.GetCashState()), register.StateText);
            // Movements are listed newest first, and withdrawals are stored as negative amounts.
            Assert.Equal(new[] { -300m, 1000m }, register.Movements.Select(movement => movement.Amount));
            Assert.Equal("Vklad", register.Movements[1].TypeText);
            Assert.Equal("Počáteční hotovost", register.Movements[1].Note);
        }

        [Fact]
        public void PreviewShowsReceiptsByPaymentMethod()
        {
            Receipt(500m, PaymentMethod.Cash);
            Receipt(-100m, PaymentMethod.Cash);
            Receipt(300m, PaymentMethod.Card);
            Receipt(200m, PaymentMethod.QrCode);
            m_journal.SaveCashMovement(new CashMovementData { Id = Guid.NewGuid(), Type = CashMovementType.Deposit, Amount = 1000m });

            var preview = Preview();

            Assert.Equal(1, preview.Number);
            // Only cash counts toward the expected amount: 500 - 100 + 1000 deposit = 1400.
            Assert.Equal(1400m, preview.ExpectedAmount);
            // The revenue covers all four receipts: 500 - 100 + 300 + 200 = 900, with one refund.
            Assert.Equal((4, 900m, 1), (preview.Revenue.ReceiptCount, preview.Revenue.TotalAmount, preview.Revenue.RefundCount));
            var rows = preview.PaymentRows;
            // Rows follow a fixed order of methods, not the order of amounts.
            Assert.Equal(new[] { "Hotově", "QR kódem", "Kartou", "Bez způsobu platby" }, rows.Select(row => row.Name));
            // Cash income is 500 sales plus the 1000 deposit. The expense is the 100 refund. There
            // is no closing amount until something is counted.
            Assert.Equal((1500m, 100m, (decimal?)null), (rows[0].IncomeAmount, rows[0].ExpenseAmount, rows[0].ClosingAmount));
            Assert.Equal(new[] { "Tržby (1)", "Vklady", "Vratky (1)", "Výběry" }, rows[0].Details.Select(detail => detail.Label));
            Assert.Equal((1, 200m), (rows[1].IncomeCount, rows[1].IncomeAmount));
            Assert.Equal((1, 300m), (rows[2].IncomeCount, rows[2].IncomeAmount));
        }

        [Fact]
        public void CountedAmountGivesShortageSurplusAndTransfer()
        {
            Receipt(500m, PaymentMethod.Cash);
            var preview = Preview();
            // With nothing counted there is no difference, and the preview is invalid.
            Assert.Equal(((decimal?)null, false), (preview.DifferenceAmount, preview.IsValid));

            // Counting 450 against an expected 500 gives -50, which adds a "Manko" expense detail.
            // Without a transfer the whole counted amount stays in the register.
            preview.CountedText = "450";
            Assert.Equal((-50m, "Manko"), (preview.DifferenceAmount.Value, preview.DifferenceLabel));
            Assert.Contains(preview.PaymentRows[0].Details, detail => detail.Label == "Manko" && detail.ExpenseAmount == 50m);
            Assert.Equal((0m, 450m), (preview.TransferAmount.Value, preview.ClosingAmount.Value));

            // A trailing " Kč" is accepted. Here 520 - 500 = 20 is a surplus.
            preview.CountedText = "520 Kč";
            Assert.Equal((20m, "Přebytek"), (preview.DifferenceAmount.Value, preview.DifferenceLabel));
            Assert.Contains(preview.PaymentRows[0].Details, detail => detail.Label == "Přebytek" && detail.IncomeAmount == 20m);

            preview.IsTransfer = true;
            // Keeping 600 when 520 was counted is rejected.
            preview.KeepText = "600";
            Assert.Equal((true, false), (preview.KeepError != null, preview.IsValid));
            // Keeping 120 of the 520 counted transfers the other 400.
            preview.KeepText = "120";
            Assert.Equal((400m, 120m), (preview.TransferAmount.Value, preview.ClosingAmount.Value));

            // Agree makes the counted amount equal to the expected amount, so the difference
            // becomes 0.
            preview.AgreeCommand.Execute(null);
            Assert.Equal(0m, preview.DifferenceAmount);
            preview.CountedText = "-5";
            Assert.Equal("Částka nesmí být záporná.", preview.CountedError);
        }

        [Fact]
        public void DenominationsSumIntoCountedAmount()
        {
            var preview = Preview();
            // The count is 2 × 1000 + 3 × 200 + 1 × 5 = 2605, and the sum is copied into the
            // counted amount.
            preview.Denominations.Single(row => row.Value == 1000m).CountText = "2";
            preview.Denominations.Single(row => row.Value == 200m).CountText = "3";
            preview.Denominations.Single(row => row.Value == 5m).CountText = "1";
            Assert.Equal(2605m, preview.DenominationsTotal);
            Assert.Equal(2605m, preview.CountedAmount);

            // A non-numeric count flags an error and invalidates the preview. Clearing the count
            // returns that row to zero, which gives 2600.
            preview.Denominations.Single(row => row.Value == 5m).CountText = "x";
            Assert.True(preview.HasDenominationError);
            Assert.False(preview.IsValid);
            preview.Denominations.Single(row => row.Value == 5m).CountText = "";
            Assert.Equal(2600m, preview.CountedAmount);

            // Typing a counted amount that differs from the denomination total flags a mismatch
            // instead of dropping the counts. The request then carries only the rows that have a
            // count.
            preview.CountedText = "2700";
            Assert.True(preview.HasDenominationMismatch);
            Assert.Equal(new[] { 1000m, 200m }, preview.CreateRequest().Denominations.Select(denomination => denomination.Value));
        }

        [Fact]
        public void ClosingIsSavedAndReadBack()
        {
            Receipt(1000m, PaymentMethod.Cash);
            string copied = null;
            var register = new CashRegisterViewModel(m_subject, m_dialogs, m_delivery, text => copied = text);
            // The counted amount is 500 + 2 × 200 + 4 × 20 = 980 against an expected 1000, a
            // difference of -20. Keeping 200 transfers 780.
            m_fillClosing = preview =>
            {
                preview.Denominations.Single(row => row.Value == 500m).CountText = "1";
                preview.Denominations.Single(row => row.Value == 200m).CountText = "2";
                preview.Denominations.Single(row => row.Value == 20m).CountText = "4";
                preview.IsTransfer = true;
                preview.KeepText = "200";
                preview.Note = " Směna 1 ";
                preview.CloseCommand.Execute(null);
            };
            // The dialog fake runs m_fillClosing, which executes the preview's CloseCommand.
            register.CloseCommand.Execute(null);

            // After saving, the register switches to the list tab at index 1.
            Assert.Equal(1, register.SelectedListTabIndex);
            var detail = register.ClosingDetail;
            Assert.Equal((980m, -20m, 780m, 200m), (detail.CountedAmount.Value, detail.DifferenceAmount.Value, detail.TransferAmount.Value, detail.ClosingAmount.Value));
            Assert.Equal("Směna 1", detail.Note);
            Assert.Equal(new[] { "1", "2", "4" }, detail.Denominations.Select(row => row.CountText));
            Assert.True(detail.IsCalculatorExpanded);
            // The amount kept at closing becomes the new opening amount and balance.
            Assert.Equal((200m, 200m), (register.OpeningAmount, register.Balance));
            // The closing is written as two movements, the -780 transfer and the -20 shortage,
            // listed newest first.
            Assert.Equal(new[] { -780m, -20m }, register.Movements.Select(movement => movement.Amount));
            register.CopyClosingCommand.Execute(null);
            Assert.Contains("Manko", copied);
        }

        [Fact]
        public void MovementDialogValidatesAmount()
        {
            var dialog = new CashMovementDialogViewModel(new CashMovementPrompt(CashMovementType.Withdrawal, "Výběr z pokladny", null));
            // An empty amount already has an error text, but the error is not shown before any
            // input.
            Assert.Equal(("Zadejte částku.", false, false), (dialog.AmountError, dialog.ShowAmountError, dialog.IsValid));
            dialog.AmountText = "abc";
            Assert.Equal(("Částka není číslo.", true), (dialog.AmountError, dialog.ShowAmountError));
            // A comma is the decimal separator, and three decimal places are rejected, so GetInput
            // returns null.
            dialog.AmountText = "1,005";
            Assert.False(dialog.IsValid);
            Assert.Null(dialog.GetInput());
            // The " Kč" suffix is stripped, and a blank note becomes null.
            dialog.AmountText = "150,50 Kč";
            dialog.Note = "  ";
            Assert.Equal((150.50m, (string)null), (dialog.GetInput().Amount, dialog.GetInput().Note));

            // A correction prompt with a preset amount is valid immediately and keeps its negative
            // value.
            var correction = new CashMovementDialogViewModel(new CashMovementPrompt(CashMovementType.Correction, "Korekce", null, -50m));
            Assert.True(correction.IsValid);
            Assert.Equal(-50m, correction.GetInput().Amount);
        }
    }
}
