/*
 * Sends one fixed sample receipt through PrireTraReceiptSender to an in-process PrireTraService
 * and checks how each outcome maps to a SendResult status, error text and the attempt log in
 * PrireTraDeliveryData. The service is started with a fixed API key and is stopped in Dispose.
 * xUnit creates a new class instance for each test, so each test gets its own service. A separate
 * PrireTraClient reads or deletes drafts on the same service to check what the server holds. The
 * last test calls PrireTraDraftMapper directly, without any HTTP traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.PrireTra.Api;
using WelreNex.MikroKasa.Stubs;
using Xunit;

namespace WelreNex.MikroKasa.PrireTra.Tests
{
    public sealed class PrireTraTests : IDisposable
    {
        /// <summary>
        /// The only key the service accepts; any other key is expected to come back as HTTP 401.
        /// </summary>
        private const string KEY = "tajny-klic";
        /// <summary>
        /// Started on port 0, so tests always take the real address from m_service.Url rather than
        /// building one.
        /// </summary>
        private readonly PrireTraService m_service = PrireTraService.Start(0, KEY);

        public void Dispose()
        {
            m_service.Stop();
        }

        private static ReceiptData CreateReceipt()
        {
            // The numbers add up. The item is 2 × 60.3 = 120.6, split into 99.67 base plus 20.93
            // VAT. RoundingAmount 0.4 brings it to TotalAmount 121, which the single card payment
            // covers. The mapper test relies on this rounding becoming a second draft item.
            return new ReceiptData
            {
                Id = Guid.NewGuid(), Number = "2024-0001", IssuedAt = new DateTime(2024, 3, 1, 10, 30, 15, 500, DateTimeKind.Utc),
                RevenueType = "Goods", Source = ReceiptSource.CommandLine, TotalAmount = 121m, RoundingAmount = 0.4m,
                Items = { new ReceiptItemData { Name = "Káva", Quantity = 2, UnitPrice = 60.3m, Total = 120.6m, BaseAmount = 99.67m, VatAmount = 20.93m, VatRate = VatRateCode.Basic, VatPercent = 21 } },
                VatTotals = { new VatTotalData { VatRate = VatRateCode.Basic, Percent = 21, Amount = 120.6m, BaseAmount = 99.67m, VatAmount = 20.93m } },
                Payments = { new PaymentData { Method = PaymentMethod.Card, Amount = 121m } }
            };
        }

        /// <summary>
        /// Each call builds a new sender and a receipt with a new Guid. Passing the data from an
        /// earlier send continues that delivery. url redirects to another server, and mapDraft lets
        /// a test alter the draft before it is sent.
        /// </summary>
        private SendResult Send(string key, PrireTraDeliveryData data = null, string url = null, Func<ReceiptData, PrireTraSenderConfiguration, CreateDuelAccountingDraft> mapDraft = null)
        {
            PrireTraSenderConfiguration configuration = new PrireTraSenderConfiguration { ServerUrl = url ?? m_service.Url, ApiKey = key };
            // With Data null the record is a fresh delivery. With earlier PrireTraDeliveryData,
            // the new attempts are appended to that log.
            return new PrireTraReceiptSender(mapDraft: mapDraft).Send(CreateReceipt(), new DeliveryRecord { Data = data }, configuration, CancellationToken.None);
        }

        [Fact]
        public async Task Send_CreatesAndCompletesDraft()
        {
            SendResult result = Send(KEY);

            Assert.Equal(SendStatus.Delivered, result.Status);
            PrireTraDeliveryData data = (PrireTraDeliveryData)result.Data;
            // Response carries the created draft's id in "D" format, which is the same value as
            // DraftId.
            Assert.Equal(data.DraftId.Value.ToString("D"), result.Response);
            Assert.True(data.IsCompleted);
            // A successful first send makes exactly two requests: create the draft, then complete
            // it.
            Assert.Equal(new[] { PrireTraStep.Create, PrireTraStep.Complete }, data.Attempts.Select(a => a.Step));
            PrireTraResponse<DuelAccountingDraft> draft = await new PrireTraClient(m_service.Url, null).GetDraftAsync(KEY, data.DraftId.Value, CancellationToken.None);
            Assert.True(draft.Value.IsCompleted);
        }

        [Fact]
        public async Task Send_DeletedDraft_404CreatesNewDraft()
        {
            PrireTraDeliveryData first = (PrireTraDeliveryData)Send(KEY).Data;
            // Deleting the draft on the server leaves the client's stored DraftId pointing at
            // nothing.
            Assert.True((await new PrireTraClient(m_service.Url, null).DeleteDraftAsync(KEY, first.DraftId.Value, CancellationToken.None)).IsSuccess);

            SendResult result = Send(KEY, first);

            Assert.Equal(SendStatus.Delivered, result.Status);
            PrireTraDeliveryData data = (PrireTraDeliveryData)result.Data;
            Assert.NotEqual(first.DraftId, data.DraftId);
            Assert.Equal(data.DraftId.Value.ToString("D"), result.Response);
            // Skip(2) drops the first send's Create and Complete. The resend then logs NotFound
            // for the deleted draft, followed by a successful create and complete of a new draft.
            Assert.Equal(new[] { PrireTraAttemptResult.NotFound, PrireTraAttemptResult.Succeeded, PrireTraAttemptResult.Succeeded }, data.Attempts.Skip(2).Select(a => a.Result));
        }

        [Fact]
        public void Send_Failures_MapToResults()
        {
            SendResult wrongKey = Send("spatny-klic");
            // A rejected key is expected to need user action rather than a retry.
            Assert.Equal(SendStatus.ActionRequired, wrongKey.Status);
            Assert.Contains("HTTP 401", wrongKey.ErrorMessage);

            SendResult invalid = Send(KEY, mapDraft: (receipt, configuration) =>
            {
                CreateDuelAccountingDraft draft = PrireTraDraftMapper.Map(receipt, configuration);
                // Removing the issue date and using a VAT rate code the server does not know makes
                // the server reject the draft.
                draft.DateOfIssue = null;
                draft.Items[0].VatRateType = "HIGH";
                return draft;
            });
            Assert.Equal(SendStatus.PermanentError, invalid.Status);
            Assert.Contains("HTTP 400", invalid.ErrorMessage);
            // The error text includes the field name reported by the server, not only the status
            // code.
            Assert.Contains("dateOfIssue: ", invalid.ErrorMessage);
            // Only the create step is attempted; after a rejection no completion is tried.
            Assert.Equal(PrireTraAttemptResult.Rejected, ((PrireTraDeliveryData)invalid.Data).Attempts.Single().Result);

            PrireTraService stopped = PrireTraService.Start(0, KEY);
            // A service that was started and stopped gives an address where nothing listens.
            stopped.Stop();
            SendResult noServer = Send(KEY, url: stopped.Url);
            Assert.Equal(SendStatus.TemporaryError, noServer.Status);
            PrireTraAttemptData attempt = ((PrireTraDeliveryData)noServer.Data).Attempts.Single();
            Assert.Equal(PrireTraAttemptResult.NetworkFailure, attempt.Result);
            // No HTTP status is recorded for a connection failure, and the error is treated as
            // temporary.
            Assert.Null(attempt.HttpStatus);
        }

        [Fact]
        public async Task DefaultClient_UsesUrlFromEnvironment()
        {
            // The parameterless PrireTraClient constructor is expected to take its server address
            // from this environment variable.
            Environment.SetEnvironmentVariable(PrireTraClient.SERVER_URL_VARIABLE, m_service.Url);
            try
            {
                Assert.Equal(200, (await new PrireTraClient().ListDraftsAsync(KEY, 1, CancellationToken.None)).StatusCode);
                PrireTraResponse denied = await new PrireTraClient().ListDraftsAsync("spatny-klic", 1, CancellationToken.None);
                Assert.Equal(401, denied.StatusCode);
            }
            finally
            {
                // Cleared in finally so that later tests in the process do not inherit the
                // address.
                Environment.SetEnvironmentVariable(PrireTraClient.SERVER_URL_VARIABLE, null);
            }
        }

        [Fact]
        public void Map_UsesNameMapsAndCodes()
        {
            PrireTraSenderConfiguration configuration = new PrireTraSenderConfiguration
            {
                RevenueTypeNames = new Dictionary<string, string> { ["Goods"] = "Prodej zboží" },
                SourceNames = new Dictionary<ReceiptSource, string> { [ReceiptSource.CommandLine] = "Příkazová řádka" },
                PaymentMethodNames = new Dictionary<PaymentMethod, string> { [PaymentMethod.Card] = "Platba kartou" }
            };

            CreateDuelAccountingDraft draft = PrireTraDraftMapper.Map(CreateReceipt(), configuration);
            // Description joins the receipt number with the mapped revenue type name. FreeTextA, B
            // and C take the revenue type, source and payment names. The payment amount is
            // formatted with two decimals and a dot.
            Assert.Equal(new[] { "Účtenka 2024-0001 – Prodej zboží", "Prodej zboží", "Příkazová řádka", "Platba kartou 121.00" }, new[] { draft.Description, draft.FreeTextA, draft.FreeTextB, draft.FreeTextC });
            // The 500 ms of IssuedAt are dropped: 10:30:15.500 UTC becomes "2024-03-01T10:30:15Z".
            Assert.Equal("2024-03-01T10:30:15Z", draft.DateOfIssue);
            Assert.Equal(PrireTraEnums.TypeCash.Income, draft.TypeCash);
            // The second item is the 0.4 rounding, which carries the Empty VAT rate type.
            Assert.Equal(new[] { PrireTraEnums.VatRateType.Basic, PrireTraEnums.VatRateType.Empty }, draft.Items.Select(i => i.VatRateType));
            Assert.Equal(0.4m, draft.Items[1].Total);
            // The standard base comes from the Basic VAT total of 99.67. With no reduced-rate
            // total, the reduced base stays null instead of zero.
            Assert.Equal(99.67m, draft.VatTable.TaxStandardBase);
            Assert.Null(draft.VatTable.TaxReducedBase);

            CreateDuelAccountingDraft unnamed = PrireTraDraftMapper.Map(CreateReceipt(), new PrireTraSenderConfiguration());
            // Without name maps, the raw revenue type string and the enum names are used as they
            // stand.
            Assert.Equal(new[] { "Goods", "CommandLine", "Card 121.00" }, new[] { unnamed.FreeTextA, unnamed.FreeTextB, unnamed.FreeTextC });
        }
    }
}
