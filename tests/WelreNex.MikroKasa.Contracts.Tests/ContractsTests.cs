/*
 * Tests two behaviours of the contract types. First, the factory methods of SendResult and
 * DeliveryRequest keep a response only for a delivered result and turn a blank error text into a
 * default message. Second, Copy on delivery data builds new lists, leaves out null entries and
 * copies the entries themselves.
 */
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;
using Xunit;

namespace WelreNex.MikroKasa.Contracts.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void SendResultAndDeliveryRequestKeepResponseOnlyWhenDeliveredAndNormaliseErrors()
        {
            // A whitespace-only third argument is expected to come back as a null Warning, so a
            // blank warning counts as none.
            SendResult delivered = SendResult.Delivered("fik", null, "  ");
            Assert.Equal("fik", delivered.Response);
            Assert.Null(delivered.ErrorMessage);
            Assert.Null(delivered.Warning);

            // A single-space error text is expected to become the default "Neznámá chyba.", while
            // the warning passes through unchanged.
            SendResult temporary = SendResult.TemporaryError(" ", null, "varování");
            Assert.Equal("Neznámá chyba.", temporary.ErrorMessage);
            Assert.Equal("varování", temporary.Warning);

            DeliveryRequest blocked = DeliveryRequest.ActionRequired(DeliveryTarget.PrireTra, "");
            Assert.Equal(DeliveryStatus.ActionRequired, blocked.Status);
            Assert.Equal("Neznámá chyba.", blocked.LastError);
        }

        [Fact]
        public void DeliveryDataCopiesShareNoListsAndDropNullEntries()
        {
            // Each list carries a null entry, and the attempt has null Warnings, so the copy is
            // checked for dropping nulls and for turning a missing warning list into an empty one.
            EetDeliveryData eet = new EetDeliveryData
            {
                Warnings = new List<EetWarningData> { new EetWarningData { Code = 1, Text = "a" }, null },
                Attempts = new List<EetAttemptData> { new EetAttemptData { Warnings = null }, null }
            };
            EetDeliveryData eetCopy = eet.Copy();
            Assert.Single(eetCopy.Warnings);
            // NotSame shows that the entries are copied, not shared between the original and the
            // copy.
            Assert.NotSame(eet.Warnings[0], eetCopy.Warnings[0]);
            Assert.Single(eetCopy.Attempts);
            Assert.Empty(eetCopy.Attempts[0].Warnings);

            PrireTraDeliveryData prireTra = new PrireTraDeliveryData { Attempts = new List<PrireTraAttemptData> { new PrireTraAttemptData(), null } };
            PrireTraDeliveryData prireTraCopy = prireTra.Copy();
            Assert.Single(prireTraCopy.Attempts);
            Assert.NotSame(prireTra.Attempts[0], prireTraCopy.Attempts[0]);
        }
    }
}
