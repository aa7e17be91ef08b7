using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FENSAREX.BAXI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class BaxiCtrlTests
    {
        // Opens the control against a listener that plays the agent; gives the request it receives.
        static JObject OpenRequest(BaxiCtrl ctrl, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var open = Task.Run(ctrl.Open);
            using (var agent = listener.AcceptTcpClient())
            {
                var request = JObject.Parse(new StreamReader(agent.GetStream()).ReadLine());
                Assert.Equal(1, open.Result);
                ctrl.Close();
                listener.Stop();
                return request;
            }
        }

        [Fact]
        public void NewBaxiCtrlTakesServerEcrAndLogFolderFromBaxiClientXml()
        {
            var request = OpenRequest(new BaxiCtrl(), 6000);
            Assert.Equal(("Open", "ECR1"), ((string)request["Method"], (string)request["EcrID"]));
            Assert.Contains("BaxiClient.xml ****", File.ReadAllText("log/BaxiClient.ECR1.log"));
        }

        [Fact]
        public void InjectedSettingsOverrideTheDefaults()
        {
            var request = OpenRequest(new BaxiCtrl("127.0.0.1", "6011", "ECR9", "log9", ""), 6011);
            Assert.Equal("ECR9", (string)request["EcrID"]);
            Assert.Contains("Inject Settings", File.ReadAllText("log9/BaxiClient.ECR9.log"));
        }

        [Fact]
        public void OpenWithNoAgentRaises8010And8011()
        {
            var ctrl = new BaxiCtrl("127.0.0.1", "6019", "ECR8", "", "");
            var codes = new List<int>();
            ctrl.OnError += (s, e) => codes.Add(e.ErrorCode);
            Assert.Equal(0, ctrl.Open());
            Assert.Equal(new[] { 8010, 8011 }, codes);
            Assert.False(ctrl.IsOpen());
        }

        [Fact]
        public void GetTldTagReadsTagLengthData()
        {
            var ctrl = new BaxiCtrl("127.0.0.1", "6019", "ECR8", "", "");
            byte[] buffer = Encoding.ASCII.GetBytes("10010002ab10050005v1.2310090000");
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), buffer, out byte[] value));
            Assert.Equal("v1.23", Encoding.ASCII.GetString(value));
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1009"), buffer, out value));
            Assert.Empty(value);
            Assert.False(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("2000"), buffer, out value));
            Assert.False(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), Encoding.ASCII.GetBytes("10010002ab10050009v1.23"), out value));
        }
    }
}
