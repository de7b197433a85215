using System;
using System.Linq;
using System.Net;
using ici;
using Xunit;

namespace Tests
{
    public class ClientNodeTests
    {
        [Fact]
        public void ClientNodeStartsOnlineAndKeepsTheSubscriptionRate()
        {
            Assert.Equal(NodeState.Online, IciClientNode.Instance.State);
            IciClientNode.Instance.SignalUpdateRate = 250;
            Assert.Equal(250u, IciClientNode.Instance.SignalUpdateRate);
        }
    }
}
