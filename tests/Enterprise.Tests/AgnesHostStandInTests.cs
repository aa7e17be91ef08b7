using System;
using System.IO;
using System.Net;
using System.Text;
using eu.nets.AgnesHost;
using eu.nets.BlueAccess;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class AgnesHostStandInTests : EventQueue, IClassFixture<AgnesStandIns>
    {
        /// <summary>
        /// Other BlueEvents are discarded, and this loops until a matching one arrives.
        /// </summary>
        BlueEvent NextBlueEvent(BlueEvent.EventType type)
        {
            BlueEvent ev;
            do
                ev = Next<BlueEventArgs>().blueEvent;
            while (ev.eventType != type);
            return ev;
        }

        AgnesHost InitializedHost()
        {
            var host = Subscribe(new AgnesHost());
            Assert.True(host.InitAgnes("Agnes.ini"));
            Assert.True(host.InitBA());
            // The success event carries the backend's merchant JSON, which must parse as a
            // complete MerchantInformation.
            Assert.True(new MerchantInformation().Parse(Next<InitSuccessEventArgs>().json_reply));
            Assert.True(host.IsInitialized());
            return host;
        }

        [Fact]
        public void InitBaWithTheIniMerchantAndAgainAfterClose()
        {
            var host = InitializedHost();
            host.Close();
            Assert.False(host.IsInitialized());

            Assert.True(host.InitBA());
            Next<InitSuccessEventArgs>();
            host.blueaccess.GetVersion();
            Assert.Equal("BlueAccess stand-in 1.0", Encoding.ASCII.GetString(NextBlueEvent(BlueEvent.EventType.EV_VERSION).data));
            host.Close();
        }

        [Fact]
        public void InitBaWithABadUrlOrAWrongTokenFailsAndCanBeTriedAgain()
        {
            var host = Subscribe(new AgnesHost());
            // An empty merchant URL makes InitBA throw UriFormatException rather than return
            // false.
            host.InitAgnes("M1001", "T-5f3a9c1e", "", "/tmp/blueaccess-pos", "http://127.0.0.1:8089/payment");
            Assert.Throws<UriFormatException>(() => host.InitBA());

            host.InitAgnes("M1001", "wrong", "http://127.0.0.1:8089/merchant", "/tmp/blueaccess-pos", "http://127.0.0.1:8089/payment");
            Assert.True(host.InitBA());
            Assert.Equal(HttpStatusCode.Unauthorized, Next<InitFailureEventArgs>().HttpStatus);
            Assert.False(host.IsInitialized());

            host.InitAgnes("Agnes.ini"); // neither failure kept the host busy or the port open
            Assert.True(host.InitBA());
            Next<InitSuccessEventArgs>();
            host.Close();
        }

        [Fact]
        public void DongleFramesComeBackAsBlueEvents()
        {
            var host = InitializedHost();
            host.blueaccess.SetState(BlueAccessLibrary.State.STATE_READY);
            NextBlueEvent(BlueEvent.EventType.EV_START_SESSION_REQUEST);
            host.blueaccess.SendData(Encoding.UTF8.GetBytes("hi"));
            // SendData gets op 98, write complete, then its own payload back as op 101, the
            // phone's answer.
            NextBlueEvent(BlueEvent.EventType.EV_WRITE_COMPLETE);
            Assert.Equal("hi", Encoding.UTF8.GetString(NextBlueEvent(BlueEvent.EventType.EV_DATA).data));

            string longText = "{\"token\":\"" + new string('x', 70) + "\"}"; // arrives in 20-byte packets
            host.blueaccess.SendData(Encoding.UTF8.GetBytes(longText));
            Assert.Equal(longText, Encoding.UTF8.GetString(NextBlueEvent(BlueEvent.EventType.EV_DATA).data));
            byte[] frame = new byte[3 + 0x8000]; // written at the dongle's end: 32 KB of data, length high byte 0x80
            frame[0] = 101;
            frame[1] = 0x80;
            // Written straight into the dongle's end of the pty pair; the host must read the
            // length bytes 0x80 0x00 as 32768.
            File.WriteAllBytes("/tmp/blueaccess-dongle", frame);
            Assert.Equal(0x8000, NextBlueEvent(BlueEvent.EventType.EV_DATA).data.Length);
            host.blueaccess.SendCancel();
            NextBlueEvent(BlueEvent.EventType.EV_CANCELLED);
            host.blueaccess.SetColor(new BlueAccessLibrary.Color(0, 0, 50), BlueAccessLibrary.ColorEffect.EFFECT_PULSE, 2000);
            // SetColor is answered with the dongle's generic acknowledgement, EV_CONTINUE.
            NextBlueEvent(BlueEvent.EventType.EV_CONTINUE);
            host.Close();
        }

        [Fact]
        public void PaymentNeedsAPositiveWholeAmount()
        {
            var request = new PaymentRequest { TransactionID = "1", Amount = "250", CurrencyCode = "NOK", OrderNumber = "A-1", WalletProviderId = "w" };
            var host = InitializedHost();
            Assert.True(host.InvokePaymentAsync(request));
            var receipt = JObject.Parse(Next<PaymentSuccessEventArgs>().json_reply);
            // The receipt echoes amount and order number from the request's DataToSign.
            Assert.Equal(("250", "A-1", true), ((string)receipt["amount"], (string)receipt["orderNumber"], (bool)receipt["approved"]));

            request.Amount = "12.50";
            Assert.True(host.InvokePaymentAsync(request));
            Assert.Equal(HttpStatusCode.BadRequest, Next<PaymentFailureEventArgs>().HttpStatus);
            host.Close();
        }
    }
}
