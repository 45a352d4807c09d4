using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Contracts;
using Xunit;

namespace WelreNex.MikroKasa.Contracts.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void SendResultFactoriesKeepResponseOnlyWhenDeliveredAndNormaliseErrors()
        {
            SendResult delivered = SendResult.Delivered("fik", null, "  ");
            Assert.Equal(SendStatus.Delivered, delivered.Status);
            Assert.Equal("fik", delivered.Response);
            Assert.Null(delivered.ErrorMessage);
            Assert.Null(delivered.Warning);

            SendResult temporary = SendResult.TemporaryError(" ", null, "varování");
            Assert.Equal(SendStatus.TemporaryError, temporary.Status);
            Assert.Equal("Neznámá chyba.", temporary.ErrorMessage);
            Assert.Equal("varování", temporary.Warning);
            Assert.Equal("chyba", SendResult.PermanentError("chyba").ErrorMessage);
            Assert.Equal(SendStatus.ActionRequired, SendResult.ActionRequired(null).Status);
        }

        [Fact]
        public void DeliveryRequestsArePendingPerTargetAndActionRequiredKeepsReason()
        {
            DeliveryRequest[] requests = DeliveryRequest.For(DeliveryTarget.Eet, DeliveryTarget.PrireTra, DeliveryTarget.Eet);
            Assert.Equal(3, requests.Length);
            Assert.All(requests, r => Assert.Equal(DeliveryStatus.Pending, r.Status));
            Assert.Throws<ArgumentNullException>(() => DeliveryRequest.For(null));

            DeliveryRequest blocked = DeliveryRequest.ActionRequired(DeliveryTarget.PrireTra, "");
            Assert.Equal(DeliveryStatus.ActionRequired, blocked.Status);
            Assert.Equal("Neznámá chyba.", blocked.LastError);
        }

        [Fact]
        public void DeliveryDataCopiesShareNoListsAndDropNullEntries()
        {
            EetDeliveryData eet = new EetDeliveryData
            {
                Warnings = new List<EetWarningData> { new EetWarningData { Code = 1, Text = "a" }, null },
                Attempts = new List<EetAttemptData> { new EetAttemptData { Warnings = null }, null }
            };
            EetDeliveryData eetCopy = eet.Copy();
            Assert.Single(eetCopy.Warnings);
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
