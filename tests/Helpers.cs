/*
 * Test helpers: a polling wait, and a fixture that waits until the controller at a loopback
 * address has loaded its configuration and lists eleven devices, then disposes it and waits for
 * its main node to reach Deleted.
 */
using System;
using System.Net;
using System.Threading;
using ici;
using ici.ips;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        /// <summary>Polls the condition for up to ten seconds.</summary>
        public static bool For(Func<bool> condition, int ms = 10000)
        {
            // The count adds only sleep time, so slow checks stretch the real wait; the default
            // 10000 ms gives 200 polls.
            for (int waited = 0; waited < ms; waited += 50)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            // A final check catches a condition that turned true during the last sleep.
            return condition();
        }
    }

    /// <summary>Controller ips1 of tests/network.txt, connected with its devices and configuration.</summary>
    public sealed class Ips1 : IDisposable
    {
        public readonly IPS Ips = new IPS(IPAddress.Parse("127.0.0.11"));

        public Ips1()
        {
            Assert.True(Wait.For(() => Ips.MainNode.IsConfigLoaded && Ips.Devices.Length == 11));
        }

        public IciNode Node { get { return Ips.MainNode; } }

        public Device Device(string name) { return Ips.GetDevice(name); }

        public void Dispose()
        {
            Ips.Dispose();
            // Disposal fails the test if teardown doesn't finish within the wait.
            Assert.True(Wait.For(() => Ips.MainNode.State == NodeState.Deleted));
        }
    }
}
