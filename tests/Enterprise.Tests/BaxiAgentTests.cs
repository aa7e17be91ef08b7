using System;
using System.IO;
using System.Text;
using System.Threading;
using FENSAREX.BAXI;
using NetsClientMessageConverter;
using Xunit;

namespace Enterprise.Tests
{
    public class BaxiAgentTests : EventQueue, IClassFixture<AgentStandIn>
    {
        readonly AgentStandIn agent;

        public BaxiAgentTests(AgentStandIn agent)
        {
            this.agent = agent;
        }

        BaxiCtrl OpenCtrl()
        {
            var ctrl = Subscribe(new BaxiCtrl());
            Open(ctrl);
            return ctrl;
        }

        void Open(BaxiCtrl ctrl)
        {
            // 1 means the Open line was sent; waiting for TerminalReady ensures the
            // LoadBaxiProperties line just before it, which sets the open state, has been handled.
            Assert.Equal(1, ctrl.Open());
            Next<TerminalReadyEventArgs>();
            Assert.True(ctrl.IsOpen());
        }

        static string Log()
        {
            return File.ReadAllText("log/BaxiClient.ECR1.log");
        }

        static string OldLog(string dir, string name)
        {
            string old = Path.Combine(dir, name);
            File.WriteAllText(old, "");
            // Backdated 31 days so it counts as obsolete when Open cleans the log folder.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            return old;
        }

        static int Pay(BaxiCtrl ctrl, int amount)
        {
            return ctrl.TransferAmount(new TransferAmountArgs { OperID = "1", Type1 = 48, Amount1 = amount });
        }

        [Fact]
        public void OpenSendsThePropertiesAndLoadsTheAgents()
        {
            var ctrl = Subscribe(new BaxiCtrl());
            ctrl.PrinterWidth = 42;
            string old = OldLog("log", "BaxiClient.ECR1.old.log");
            Open(ctrl);

            Assert.True(agent.Printed("\"EcrID\":\"ECR1\""));
            Assert.True(agent.Printed("\"PrinterWidth\":42"));
            Assert.Contains("BaxiClient.xml ****", Log());
            Assert.Contains("BaxiProperty.PrinterWidth           = 42", Log());
            Assert.Equal(("80000001", "Terminal1"), (ctrl.TerminalID, ctrl.ClientID));
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), ctrl.TerminalDeviceData_TLD, out byte[] version));
            Assert.Equal(ctrl.TerminalSwVersion, Encoding.ASCII.GetString(version));
            Assert.False(File.Exists(old));
            ctrl.Close();
            Assert.False(ctrl.IsOpen());
            // Only log text written after Close is searched, so the Disconnected line must come
            // from Dispose.
            int seen = Log().Length;
            ctrl.Dispose();
            // Status is logged from the socket's own thread, so the test polls for up to five
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => Log().Substring(seen).Contains("Connection: Disconnected"), 5000));
        }

        [Fact]
        public void InjectedSettingsOverrideTheFile()
        {
            // Address, port, ECR ID, log folder and client ID, as the asserts below show.
            var ctrl = Subscribe(new BaxiCtrl("127.0.0.1", "6000", "ECR9", "log9", "POS7"));
            BaxiAgentService.Log.Logger.LogName = "Till"; // the POS's own log name: old logs under it go
            string old = OldLog("log9", "Till.old.log");
            Open(ctrl);
            Assert.False(File.Exists(old));
            // EcrID and ClientID sit side by side because the request object orders them so.
            Assert.True(agent.Printed("\"EcrID\":\"ECR9\",\"ClientID\":\"POS7\""));
            Assert.Equal("POS7", ctrl.ClientID);
            Assert.Contains("Inject Settings", File.ReadAllText("log9/BaxiClient.ECR9.log"));
            ctrl.Close();
        }

        [Fact]
        public void TransferAmountIsApprovedForAPositiveAmountAndReopenGivesItBack()
        {
            var ctrl = OpenCtrl();
            Assert.Equal(1, Pay(ctrl, 250));
            Assert.Equal("Amount 250", Next<DisplayTextEventArgs>().DisplayText);
            Assert.Contains("APPROVED", Next<PrintTextEventArgs>().PrintText);
            var approved = Next<LocalModeEventArgs>();
            Assert.Equal((0, 250), (approved.Result, approved.TotalAmount));
            ctrl.Close();
            Open(ctrl);
            Assert.Equal(250, Next<LastFinancialResultEventArgs>().TotalAmount);

            // A zero amount is rejected with Result 2 and replaces the stored last result.
            Pay(ctrl, 0);
            Assert.Equal(2, Next<LocalModeEventArgs>().Result);
            ctrl.Close();
        }

        [Fact]
        public void AdministrationPrintsTheApprovedSinceTheLastOne()
        {
            var ctrl = OpenCtrl();
            var administration = new AdministrationArgs { OperID = "1", AdmCode = 12592 };
            // The first administration clears counters left on the shared ECR1 by other tests.
            ctrl.Administration(administration);
            Next<LocalModeEventArgs>();
            foreach (int amount in new[] { 100, 0, 250 })
            {
                Pay(ctrl, amount);
                Next<LocalModeEventArgs>();
            }
            ctrl.Administration(administration);
            // Of 100, 0 and 250 only the two positive amounts count: 2 transactions, total 350.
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
            // Malformed JSON comes back as error 8021 instead of JsonReceived.
            Assert.Equal(8021, Next<BaxiErrorEventArgs>().ErrorCode);

            ctrl.TransferCardData(new TransferCardDataArgs { TrackType = 2, TrackData = "1234567" });
            Assert.Contains("\"TrackData\":\"1234567\"", Next<StdRspReceivedArgs>().Response);
            ctrl.BiBAdministration(new BiBAdministrationArgs { OperID = "1", AdmCode = 7 });
            Assert.Contains("\"AdmCode\":7", Next<StdRspReceivedArgs>().Response);
            ctrl.BiBTransaction(new BiBTransactionArgs { Amount = 90, TransactionData = "x" });
            Assert.Contains("\"Amount\":90", Next<StdRspReceivedArgs>().Response);
            ctrl.Close();
        }

        [Fact]
        public void CallsNeedAnOpenControl()
        {
            var ctrl = new BaxiCtrl();
            // 0 means the line could not be sent, and the reject code records it.
            Assert.Equal(0, ctrl.SendJson(new SendJsonArgs { JsonData = "{}" }));
            Assert.NotEqual(0, ctrl.MethodRejectCode);

            ctrl = OpenCtrl();
            ctrl.Close();
            Assert.Equal(1, ctrl.SendJson(new SendJsonArgs { JsonData = "{}" }));
            Assert.Equal(8020, Next<BaxiErrorEventArgs>().ErrorCode);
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
            // Killing the process drops the connection, and the status change clears IsOpen.
            agent.Agent.Kill(true);
            agent.Agent.WaitForExit();
            Assert.True(SpinWait.SpinUntil(() => !ctrl.IsOpen(), 5000));
            int seen = Log().Length;
            agent.Restart();
            // The socket retries each second while reconnecting is on; a new connection does not
            // reopen the control, so Open is called again.
            Assert.True(SpinWait.SpinUntil(() => Log().Substring(seen).Contains("Connection: Connected"), 5000));
            Open(ctrl);
            ctrl.Close();
        }
    }
}
