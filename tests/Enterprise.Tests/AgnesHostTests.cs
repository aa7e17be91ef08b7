using System;
using System.IO;
using System.Text;
using eu.nets.AgnesHost;
using eu.nets.BlueAccess;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class AgnesHostTests
    {
        [Fact]
        public void NewAgnesHostTakesAgnesIniAndLogsUpToItsTraceLevel()
        {
            var host = new AgnesHost();
            // Timeouts come as strings from Agnes.ini in the test's working folder.
            Assert.Equal("30", host.DeviceTimeout);
            Assert.Equal("120", host.AlternativePaymentTimeout);

            BlueEvent error = null;
            host.BlueEventHandler += (s, e) => error = e.blueEvent;
            Assert.False(host.InvokePaymentAsync(new PaymentRequest()));   // LOG_TRACE
            host.InitAgnes("M1", "T1", "http://127.0.0.1:1/merchant", "/tmp/no-such-port", "http://127.0.0.1:1/payment");
            Assert.False(host.InitBA());                                     // LOG_DEBUG
            Assert.Equal(BlueEvent.EventType.EV_ERROR, error.eventType);

            var now = DateTime.Now;
            string logFile = Path.Combine("log", $"agneslog_{now.Year}_{now.Month:D2}_{now.Day:D2}.log");
            // Named from prefix and today's date with zero-padded month and day; the trace-level
            // message must be in it while the BlueAccess event line must not.
            string log = File.ReadAllText(logFile);
            Assert.Contains("InvokePaymentAsync IsBusy or !InitOK", log);
            Assert.DoesNotContain("BlueAccess event recieved", log);

            string home = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                // TraceLevel is not a number, so the host uses its default level; log is now a
                // folder under the temporary one, and logFile resolves there too.
                File.WriteAllText("Agnes.ini", "[AgnesLog]\nLogFilePrefix=agneslog\nLogFilePath=log\nTraceLevel=two\n");
                Assert.False(new AgnesHost().InvokePaymentAsync(new PaymentRequest())); // logged at the default level
                Assert.Contains("InvokePaymentAsync IsBusy or !InitOK", File.ReadAllText(logFile));

                Directory.Delete(Directory.GetCurrentDirectory(), true); // a folder removed under it: Agnes.ini can't be read
                // With no readable ini, DeviceTimeout is null rather than a default.
                Assert.Null(new AgnesHost().DeviceTimeout);
            }
            finally
            {
                // Runs even when an assert fails, so later tests still find Agnes.ini and log.
                Directory.SetCurrentDirectory(home);
            }
        }

        /// <summary>
        /// Holds every field Parse needs, with issuers as an object keyed by name.
        /// </summary>
        const string Merchant = "{\"name\":\"Kiosk\",\"logo\":\"k.png\",\"chain\":\"K\",\"parentCompany\":\"KG\",\"gln\":\"7080001\",\"issuers\":{\"visa\":true}}";

        [Fact]
        public void MerchantInformationParseNeedsEveryField()
        {
            var info = new MerchantInformation();
            Assert.True(info.Parse(Merchant));
            Assert.Equal(("Kiosk", "k.png", "K", "KG", "7080001"), (info.Name, info.Logo, info.Chain, info.ParentCompany, info.Gln));
            Assert.True((bool)info.Issuers["visa"]);

            // Renaming gln leaves one field missing, which alone makes Parse return false.
            Assert.False(new MerchantInformation().Parse(Merchant.Replace("\"gln\"", "\"glm\"")));
        }

        [Fact]
        public void PaymentRequestToJsonPutsFieldsWhereTheBackendReadsThem()
        {
            var request = new PaymentRequest { MerchantID = "M1", Token = "T1", TransactionID = "7", Amount = "100",
                CurrencyCode = "NOK", OrderNumber = "A-1", cryptogramKeyIndex = "3", cryptogramData = "C" };
            var json = JObject.Parse(request.ToJSON());
            Assert.Equal(JObject.Parse("{\"MerchantId\":\"M1\",\"Token\":\"T1\",\"TransactionID\":\"3\",\"CryptogramData\":\"C\","
                + "\"DataToSign\":{\"Index\":\"7\",\"Amount\":\"100\",\"Currency\":\"NOK\",\"OrderNumber\":\"A-1\"}}"), json, JToken.EqualityComparer);
        }

        /// <summary>
        /// Op 101 with data is EV_DATA but an error without it, 102 is an error, and 55 means
        /// cancelled like 100; error strings must name the op code.
        /// </summary>
        [Theory]
        [InlineData(97, null, BlueEvent.EventType.EV_CONTINUE)]
        [InlineData(98, null, BlueEvent.EventType.EV_WRITE_COMPLETE)]
        [InlineData(99, "1.2", BlueEvent.EventType.EV_VERSION)]
        [InlineData(100, null, BlueEvent.EventType.EV_CANCELLED)]
        [InlineData(55, null, BlueEvent.EventType.EV_CANCELLED)]
        [InlineData(101, "hi", BlueEvent.EventType.EV_DATA)]
        [InlineData(101, null, BlueEvent.EventType.EV_ERROR)]
        [InlineData(102, null, BlueEvent.EventType.EV_ERROR)]
        [InlineData(103, null, BlueEvent.EventType.EV_START_SESSION_REQUEST)]
        [InlineData(104, "r", BlueEvent.EventType.EV_END_SESSION_REQUEST)]
        public void BlueEventCreateMapsOpCodes(byte command, string payload, BlueEvent.EventType expected)
        {
            // Ops without payload get a null stream rather than an empty one.
            var ev = BlueEvent.Create(command, payload == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(payload)));
            Assert.Equal(expected, ev.eventType);
            if (payload != null)
                Assert.Equal(payload, Encoding.UTF8.GetString(ev.data));
            if (expected == BlueEvent.EventType.EV_ERROR)
                Assert.Contains(command.ToString(), ev.errorstring);
        }
    }
}
