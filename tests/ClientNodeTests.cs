/*
 * Exercises the shared client node from xUnit: its state and update rate, connecting to and
 * disconnecting from nodes, node identity and network discovery, log and event-log delivery, free
 * lists and user commands. Most tests build their controller through the Ips1 fixture inside a
 * using block, so the controller is disposed even when an assertion fails. Network effects arrive
 * asynchronously, so results are polled with Wait.For, and each assertion fails if Wait.For
 * returns false. Handlers attached to the shared client are removed in finally blocks, because the
 * client outlives every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ABB.Robotics.Paint.Logging;
using ici;
using ici.Debug;
using ici.ips;
using Xunit;

namespace Tests
{
    public class ClientNodeTests
    {
        /// <summary>
        /// Every access returns the one IciClientNode.Instance, so the state set here is seen by
        /// all tests in the run.
        /// </summary>
        static IciClientNode Client { get { return IciClientNode.Instance; } }

        [Fact]
        public void ClientNodeStartsOnlineAndKeepsTheSubscriptionRate()
        {
            Assert.Equal(NodeState.Online, Client.State);
            // The rate set here is read back as an unsigned value, which is why the check uses
            // 250u.
            Client.SignalUpdateRate = 250;
            Assert.Equal(250u, Client.SignalUpdateRate);
        }

        [Fact]
        public void ConnectBringsTheNodeOnlineAndDisconnectDeletesIt()
        {
            var events = new List<Tuple<IciNode, NodeState>>();
            // Events are stored as tuples, and Tuple equality compares by component, so Contains
            // in the next lambda finds a node and state pair by value.
            OnStateChangeDelegate seen = (n, s, o) => { lock (events) events.Add(Tuple.Create(n, s)); };
            Func<IciNode, NodeState, bool> raised = (n, s) => { lock (events) return events.Contains(Tuple.Create(n, s)); };
            Client.OnStateChange += seen;
            try
            {
                IciNode node = Client.Connect(IPAddress.Parse("127.0.0.12"));
                Assert.True(Wait.For(() => raised(node, NodeState.Online)));
                // Connecting by address alone gives a node whose only port is eth1.
                Assert.Equal(new[] { "eth1" }, node.Ports.Select(p => p.PortName));
                Client.Disconnect(node);
                Assert.True(Wait.For(() => raised(node, NodeState.Deleted)));

                // Connecting through a named port makes that port the node's HostPort.
                node = Client.Connect("eth0", "127.0.0.12");
                Assert.Equal("eth0", node.HostPort.PortName);
                Assert.True(Wait.For(() => raised(node, NodeState.Online)));
                Client.Disconnect(node);
                Assert.True(Wait.For(() => raised(node, NodeState.Deleted)));
            }
            finally
            {
                Client.OnStateChange -= seen;
            }
        }

        [Fact]
        public void IpsComesOnlineAndIsDeletedWhenDisposed()
        {
            var states = new List<NodeState>();
            var ips = new IPS(IPAddress.Parse("127.0.0.13"));
            Assert.True(Wait.For(() => ips.MainNode.State == NodeState.Online));
            ips.OnStateChange += (n, s, o) => { lock (states) states.Add(s); };
            try
            {
                usercmd.execute(ips.MainNode, "reboot");
                // The && order matters, because Last() throws on an empty list and
                // Contains(Offline) is true only once something has been added. The check passes
                // only after the node has gone offline and its most recent reported state is
                // Online again.
                Assert.True(Wait.For(() => { lock (states) return states.Contains(NodeState.Offline) && states.Last() == NodeState.Online; }));
            }
            finally
            {
                ips.Dispose();
            }
            // The node is still reachable after Dispose, and its state must end at Deleted.
            Assert.True(Wait.For(() => ips.MainNode.State == NodeState.Deleted));
        }

        [Fact]
        public void AnAddressTheNetworkDoesNotHaveFailsToConnect()
        {
            Exception ex = Assert.ThrowsAny<Exception>(() => Client.Connect(IPAddress.Parse("127.0.0.99")));
            // The exception text puts a slash before the address that failed.
            Assert.Equal("connect failed : /127.0.0.99", ex.Message);
        }

        [Fact]
        public void ANodeTellsWhoItIs()
        {
            using (var c = new Ips1())
            {
                IciNode node = c.Node;
                Assert.Equal("127.0.0.11", node.Address);
                Assert.Equal("eth0:127.0.0.11", node.FullAddress);
                // For a node directly under the client, AddressPath equals FullAddress.
                Assert.Equal("eth0:127.0.0.11", node.AddressPath);
                Assert.Same(Client, node.ParentNode);
                Assert.Equal("127.0.0.1", node.HostPort.HostAddress);
                Assert.Equal(IPAddress.Parse("127.0.0.11"), c.Ips.Address);
                Assert.Equal("PaintApp", node.Application.Name);
                Assert.Equal(new Version(6, 2, 1, 0), node.Application.Version);
                Assert.Equal(new[] { "libips" }, node.Libraries.Select(l => l.Name));
                // The boot module is listed but has no version.
                Assert.Null(node.ModuleInfoList.Single(m => m.Name == "boot").Version);

                // The client's own module list starts with the application entry, followed by
                // ici.net.
                ModuleInfo[] own = Client.ModuleInfoList;
                Assert.Equal(ModuleInfo.InfoCategory.Application, own[0].Category);
                Assert.Equal("ici.net", own[1].Name);
            }
        }

        [Fact]
        public void WhoAndPortsShowTheNetwork()
        {
            using (var c = new Ips1())
            {
                // Who on the client returns every node on both Ethernet ports, in the order shown,
                // each as port:address.
                Assert.Equal(new[] { "eth0:127.0.0.11", "eth0:127.0.0.12", "eth1:127.0.0.13", "eth1:127.0.0.14" }, Client.Who().Select(n => n.AddressPath));
                Assert.Equal(new[] { "127.0.0.21" }, c.Node.Who().Select(n => n.Address));

                IciPort can = c.Node.AttachedPorts.Single();
                Assert.Equal("can0", can.PortName);
                Assert.Equal("CAN", can.NetworkType);
                // The CAN node behind the controller shows up asynchronously, so the test waits
                // for exactly one attached node to be online.
                Assert.True(Wait.For(() => can.AttachedNodes.Length == 1 && can.AttachedNodes[0].State == NodeState.Online));
                Assert.Equal("eth0:127.0.0.11/can0:127.0.0.21", can.AttachedNodes[0].AddressPath);
                Assert.Same(c.Node, can.AttachedNodes[0].ParentNode);
            }
        }

        [Fact]
        public void MessagesOfTheControllerReachTheClientAndItsIps()
        {
            var logs = new List<string>();
            var elogs = new List<string>();
            OnLogMessageDelegate onLog = (n, m) => { lock (logs) logs.Add(n.Address + " " + m.Severity + " " + m.Source + " " + m.Message); };
            OnElogMessageDelegate onElog = (n, m) => { lock (elogs) elogs.Add(n.Address + " " + m.Severity + " " + m); };
            Client.OnLogMessage += onLog;
            Client.OnElogMessage += onElog;
            try
            {
                var ipsLogs = new List<string>();
                using (var c = new Ips1())
                {
                    c.Ips.OnLogMessage += (n, m) => { lock (ipsLogs) ipsLogs.Add(m.Severity + " " + m.Message); };
                    c.Ips.OnElogMessage += (n, m) => { lock (ipsLogs) ipsLogs.Add(m.ToString()); };
                    usercmd.execute(c.Node, "alarm");
                    // The "alarm" command makes the controller send one event-log entry and one
                    // log line, and both must reach the IPS-level handlers.
                    Assert.True(Wait.For(() => { lock (ipsLogs) return ipsLogs.Contains("[unit:18], [code:3207], [Pump1/Flow]") && ipsLogs.Contains("Error Flow alarm"); }));
                }
                // These start-up messages from the controller reach the client-level handlers as
                // well. They are checked after the fixture is disposed, so a message that has
                // already arrived stays in the list.
                Assert.True(Wait.For(() => { lock (logs) return logs.Contains("127.0.0.11 Notice PaintApp Controller started"); }));
                Assert.True(Wait.For(() => { lock (elogs) return elogs.Contains("127.0.0.11 Notice [unit:5], [code:100], [7], [1.5], [boot]"); }));

                MsgType msg = new MsgType { timestamp = DateTime.Now, severity = Log.Severity.Warning, source = "test", message = "first\nsecond" };
                LogMessage.Distribute(msg);
                // The message is "first\nsecond", but the expected entry ends in "first", so only
                // the text before the newline is in Message.
                Assert.True(Wait.For(() => { lock (logs) return logs.Contains(Client.Address + " Warning test first"); }));
            }
            finally
            {
                Client.OnLogMessage -= onLog;
                Client.OnElogMessage -= onElog;
            }
        }

        [Fact]
        public void FreeListsOfANode()
        {
            using (var c = new Ips1())
            {
                FreeListInfo[] lists = FreeListInfo.GetFrom(c.Node);
                Assert.Equal(new[] { "msgbuf", "sigbuf" }, lists.Select(l => l.ListName));
                // The first list, msgbuf, reports 17 used, and the second, sigbuf, reports a size
                // of 512.
                Assert.Equal(17u, lists[0].UsedSize);
                Assert.Equal(512u, lists[1].ListSize);
            }
        }

        [Fact]
        public void UserCommandsReturnTheReplyOrTheError()
        {
            using (var c = new Ips1())
            {
                usercmd.response ok = usercmd.execute(c.Node, "version");
                Assert.Equal("PaintApp 6.2", ok.reply);
                Assert.Equal(0, ok.result);

                usercmd.response unknown = usercmd.execute(c.Node, "no such command");
                Assert.Equal(-1, unknown.result);
                // An unknown command gives result -1, and the reply holds the cmd_not_found text
                // instead of a reply from the controller.
                Assert.Equal(IciCommand.cmd_not_found, unknown.reply);
            }
        }

        /// <summary>
        /// This has the reply and result fields of a command response plus one field more, so
        /// decoding a reply into it fails.
        /// </summary>
        struct reply_too_short { public string reply; public int result; public int extra; }

        [Fact]
        public void CommandErrorsComeBackAsText()
        {
            using (var c = new Ips1())
            {
                object rsp = typeof(reply_too_short);
                // On a decode failure, execute returns the error text and leaves rsp holding the
                // type that was passed in.
                Assert.Equal("response decode failed", IciCommand.execute(c.Node, 257, new object[] { (byte)3, "version" }, ref rsp));
                Assert.Equal(typeof(reply_too_short), rsp);

                // Passing a long where the command expects a byte and a string is rejected as
                // illegal request args.
                Assert.Equal("illegal request args", IciCommand.execute(c.Node, 257, new object[] { 3L }));
                Assert.Equal(IciCommand.false_return, IciCommand.execute(IciClientNode.Instance, 264, (byte)1));

                object names = typeof(string[]);
                // A null return means success, and the reply type in names is replaced by the
                // decoded string array.
                Assert.Null(IciCommand.execute(c.Node, 257, new object[] { (byte)1, "pump" }, ref names));
                Assert.Equal(new[] { "Pump1", "Dosing" }, (string[])names);
            }
        }
    }
}
