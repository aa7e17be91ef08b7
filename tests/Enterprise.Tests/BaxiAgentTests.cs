using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using FENSAREX.BAXI;
using NetsClientMessageConverter;
using Xunit;

namespace Enterprise.Tests
{
    public class BaxiAgentTests : IClassFixture<AgentStandIn>
    {
        readonly AgentStandIn agent;
        readonly BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();

        public BaxiAgentTests(AgentStandIn agent)
        {
            this.agent = agent;
        }

        BaxiCtrl OpenCtrl()
        {
            var ctrl = new BaxiCtrl();
            ctrl.OnTerminalReady += (s, e) => events.Add(e);
            ctrl.OnDisplayText += (s, e) => events.Add(e);
            ctrl.OnPrintText += (s, e) => events.Add(e);
            ctrl.OnLocalMode += (s, e) => events.Add(e);
            ctrl.OnLastFinancialResult += (s, e) => events.Add(e);
            ctrl.OnError += (s, e) => events.Add(e);
            ctrl.OnTLDReceived += (s, e) => events.Add(e);
            ctrl.OnJsonReceived += (s, e) => events.Add(e);
            ctrl.OnStdRsp += (s, e) => events.Add(e);
            ctrl.OnBarcodeReader += (s, e) => events.Add(e);
            ctrl.OnActivateBTCompanion += (s, e) => events.Add(e);
            Open(ctrl);
            return ctrl;
        }

        void Open(BaxiCtrl ctrl)
        {
            Assert.Equal(1, ctrl.Open());
            Next<TerminalReadyEventArgs>();
            Assert.True(ctrl.IsOpen());
        }

        T Next<T>() where T : EventArgs
        {
            while (events.TryTake(out var e, 10000))
                if (e.GetType() == typeof(T))
                    return (T)e;
            throw new TimeoutException("no " + typeof(T).Name);
        }

        static string Log()
        {
            return File.ReadAllText("log/BaxiClient.ECR1.log");
        }

        [Fact]
        public void OpenSendsThePropertiesAndLoadsTheAgents()
        {
            var ctrl = new BaxiCtrl();
            ctrl.PrinterWidth = 42;
            ctrl.OnTerminalReady += (s, e) => events.Add(e);
            string old = Path.Combine("log", "BaxiClient.old.log");
            File.WriteAllText(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            Open(ctrl);

            Assert.True(agent.Printed("\"PrinterWidth\":42"));
            Assert.Contains("BaxiProperty.PrinterWidth           = 42", Log());
            Assert.Equal(("80000001", "Terminal1"), (ctrl.TerminalID, ctrl.ClientID));
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), ctrl.TerminalDeviceData_TLD, out byte[] version));
            Assert.Equal(ctrl.TerminalSwVersion, Encoding.ASCII.GetString(version));
            Assert.False(File.Exists(old));
            ctrl.Close();
            Assert.False(ctrl.IsOpen());
        }

        [Fact]
        public void TransferAmountIsApprovedForAPositiveAmountOnly()
        {
            var ctrl = OpenCtrl();
            Assert.Equal(1, ctrl.TransferAmount(new TransferAmountArgs { OperID = "1", Type1 = 48, Amount1 = 250 }));
            Assert.Equal("Amount 250", Next<DisplayTextEventArgs>().DisplayText);
            Assert.Contains("APPROVED", Next<PrintTextEventArgs>().PrintText);
            var approved = Next<LocalModeEventArgs>();
            Assert.Equal((0, 250), (approved.Result, approved.TotalAmount));

            ctrl.TransferAmount(new TransferAmountArgs { OperID = "1", Type1 = 48, Amount1 = 0 });
            Assert.Equal(2, Next<LocalModeEventArgs>().Result);
            ctrl.Close();
        }

        [Fact]
        public void AdministrationPrintsTheApprovedSinceTheLastOne()
        {
            var ctrl = OpenCtrl();
            var administration = new AdministrationArgs { OperID = "1", AdmCode = 12592 };
            ctrl.Administration(administration);
            Next<LocalModeEventArgs>();
            foreach (int amount in new[] { 100, 0, 250 })
            {
                ctrl.TransferAmount(new TransferAmountArgs { OperID = "1", Type1 = 48, Amount1 = amount });
                Next<LocalModeEventArgs>();
            }
            ctrl.Administration(administration);
            Assert.EndsWith("Transactions 2\nTotal 350", Next<PrintTextEventArgs>().PrintText);
            var done = Next<LocalModeEventArgs>();
            Assert.Equal((1, 350), (done.Result, done.TotalAmount));
            ctrl.Close();
        }

        [Fact]
        public void RequestsComeBackAsTheirEvents()
        {
            var ctrl = OpenCtrl();
            ctrl.SendTLD(new SendTldArgs { TldField = Encoding.ASCII.GetBytes("20010002ok") });
            var tld = Next<TLDReceivedArgs>();
            Assert.Equal(("2001", "20010002ok"), (tld.TldType, Encoding.ASCII.GetString(tld.TldData)));

            ctrl.SendJson(new SendJsonArgs { JsonData = "{\"request\":\"status\"}" });
            Assert.Equal("{\"request\":\"status\",\"result\":\"OK\"}", Next<JsonReceivedArgs>().JsonString);
            ctrl.SendJson(new SendJsonArgs { JsonData = "{status" });
            Assert.Equal(8021, Next<BaxiErrorEventArgs>().ErrorCode);

            ctrl.TransferCardData(new TransferCardDataArgs { TrackType = 2, TrackData = "1234567" });
            Assert.Equal("TransferCardData OK: track 2, 7 characters", Next<StdRspReceivedArgs>().Response);
            ctrl.BiBAdministration(new BiBAdministrationArgs { OperID = "1", AdmCode = 7 });
            Assert.Equal("BiBAdministration OK: 7", Next<StdRspReceivedArgs>().Response);
            ctrl.BiBTransaction(new BiBTransactionArgs { Amount = 90, TransactionData = "x" });
            Assert.Equal("BiBTransaction OK: amount 90, x", Next<StdRspReceivedArgs>().Response);
            ctrl.Close();
        }

        [Fact]
        public void CallsNeedAnOpenControl()
        {
            var ctrl = new BaxiCtrl();
            Assert.Equal(0, ctrl.SendJson(new SendJsonArgs { JsonData = "{}" }));
            Assert.NotEqual(0, ctrl.MethodRejectCode);

            ctrl = OpenCtrl();
            ctrl.Close();
            Assert.Equal(1, ctrl.SendJson(new SendJsonArgs { JsonData = "{}" }));
            Assert.Equal(8020, Next<BaxiErrorEventArgs>().ErrorCode);
        }

        [Fact]
        public void ReopenAfterATransactionGivesTheLastFinancialResult()
        {
            var ctrl = OpenCtrl();
            ctrl.TransferAmount(new TransferAmountArgs { OperID = "1", Type1 = 48, Amount1 = 75 });
            Next<LocalModeEventArgs>();
            ctrl.Close();
            Open(ctrl);
            Assert.Equal(75, Next<LastFinancialResultEventArgs>().TotalAmount);
            ctrl.Close();
        }

        [Fact]
        public void ConsoleLinesOfTheAgentBecomeEvents()
        {
            var ctrl = OpenCtrl();
            agent.Agent.StandardInput.WriteLine("barcode 7038010001234");
            Assert.Equal("7038010001234", Next<BarcodeReaderEventArgs>().BarcodeText);
            agent.Agent.StandardInput.WriteLine("companion 00:11:22:33:44:55");
            Assert.Equal("00:11:22:33:44:55", Next<ActivateBTCompanionEventArgs>().Address);
            ctrl.Close();
        }

        [Fact]
        public void TheControlConnectsAgainWhenTheAgentIsBack()
        {
            var ctrl = OpenCtrl();
            agent.Agent.Kill(true);
            agent.Agent.WaitForExit();
            Assert.True(SpinWait.SpinUntil(() => !ctrl.IsOpen(), 5000));
            int seen = Log().Length;
            agent.Restart();
            Assert.True(SpinWait.SpinUntil(() => Log().Substring(seen).Contains("Connection: Connected"), 5000));
            Open(ctrl);
            ctrl.Close();
        }
    }
}
