using Fenvovan.LORRERIX.Installers.Common.Helpers;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class RabbitMqHelperTests
    {
        [Fact]
        public void TestWholeLogsIntoTheBroker()
        {
            Assert.Equal("OK", RabbitMqHelper.TestWhole("127.0.0.1", "collectorClient", "<RABBIT_MQ_PASSWORD>").ErrorLevel);

            var refused = RabbitMqHelper.TestWhole("127.0.0.1", "collectorClient", "wrong");
            Assert.Equal("ERROR", refused.ErrorLevel);
            Assert.Contains("ACCESS_REFUSED", refused.ShortMessage);
        }
    }
}
