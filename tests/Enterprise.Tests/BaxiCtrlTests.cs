/*
 * Checks BaxiCtrl without a live connection: what Open reports when nothing listens on its port,
 * and how GetTLDTag finds a value in a buffer of tag, length and data fields.
 */
using System.Collections.Generic;
using System.Text;
using FENSAREX.BAXI;
using Xunit;

namespace Enterprise.Tests
{
    public class BaxiCtrlTests
    {
        [Fact]
        public void OpenWithNoAgentRaises8010And8011()
        {
            // Nothing is expected to listen on port 6019, so Open must fail.
            var ctrl = new BaxiCtrl("127.0.0.1", "6019", "ECR8", "", "");
            var codes = new List<int>();
            ctrl.OnError += (s, e) => codes.Add(e.ErrorCode);
            // Open returns 0 on failure, and both error codes arrive in order through OnError
            // before it returns.
            Assert.Equal(0, ctrl.Open());
            Assert.Equal(new[] { 8010, 8011 }, codes);
            Assert.False(ctrl.IsOpen());
        }

        [Fact]
        public void GetTldTagReadsTagLengthData()
        {
            var ctrl = new BaxiCtrl("127.0.0.1", "6019", "ECR8", "", "");
            // Each field is a 4-digit ASCII tag, a 4-digit ASCII length, then that many data
            // bytes: 1001 with "ab", 1005 with "v1.23", 1009 with nothing.
            byte[] buffer = Encoding.ASCII.GetBytes("10010002ab10050005v1.2310090000");
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), buffer, out byte[] value));
            Assert.Equal("v1.23", Encoding.ASCII.GetString(value));
            Assert.True(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1009"), buffer, out value));
            Assert.Empty(value);
            Assert.False(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("2000"), buffer, out value));
            // Tag 1005 declares 9 data bytes, but only 5 remain, so the lookup fails.
            Assert.False(ctrl.GetTLDTag(Encoding.ASCII.GetBytes("1005"), Encoding.ASCII.GetBytes("10010002ab10050009v1.23"), out value));
        }
    }
}
