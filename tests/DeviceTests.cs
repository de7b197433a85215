using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ABB.Robotics.Paint.Logging;
using ici;
using ici.ips;
using Xunit;

namespace Tests
{
    public class DeviceTests
    {
        [Fact]
        public void DevicesArriveAndAreFoundByNameAndType()
        {
            var created = new List<string>();
            OnDeviceCreateDelegate onCreate = d => { lock (created) created.Add(d.Name); };
            IciClientNode.Instance.OnDeviceCreate += onCreate;
            try
            {
                var ips4 = new IPS(IPAddress.Parse("127.0.0.14"));
                // Device creation is announced through OnDeviceCreate on the shared client, which
                // is why the handler is removed in finally.
                Assert.True(Wait.For(() => { lock (created) return created.Contains("Nozzle"); }));
                Assert.Equal("Nozzle", ips4.Devices.Single().Name);
                ips4.Dispose();
                using (var c = new Ips1())
                {
                    // Device names are matched without regard to case.
                    Assert.Equal("Pump1", c.Ips.GetDevice("PUMP1").Name);
                    Assert.Null(c.Ips.GetDevice("NoSuchDevice"));
                    // Asking for the type "pump" returns both Pump1 and Dosing.
                    Assert.Equal(new[] { "Pump1", "Dosing" }, c.Ips.GetDevicesOfType("pump").Select(d => d.Name));
                    Assert.Contains("SubPump", c.Ips.Devices.Select(d => d.Name));
                }
            }
            finally
            {
                IciClientNode.Instance.OnDeviceCreate -= onCreate;
            }
        }

        [Fact]
        public void SignalsAndParametersDescribeThemselves()
        {
            using (var c = new Ips1())
            {
                Device pump = c.Device("Pump1");
                // The signals come back in this fixed order, starting with Status, Enable, Connect
                // and Value.
                Assert.Equal(new[] { "Status", "Enable", "Connect", "Value", "Flow", "Pressure", "Elog" }, pump.Signals.Select(s => s.Name));
                Signal flow = pump.Signals.Single(s => s.Name == "Flow");
                Assert.Equal("ml/min", flow.Unit);
                Assert.Equal(typeof(float), flow.UnitType);
                Assert.Equal(typeof(bool), pump.Enable.UnitType);

                Parameter max = pump.Parameters.Single(p => p.Name == "MaxFlow");
                Assert.True(max.Settable);
                // The limits are boxed doubles, so they are compared against 400.0, 0.0 and 1000.0
                // rather than ints.
                Assert.Equal(new object[] { 400.0, 0.0, 1000.0 }, new[] { max.Info.Default, max.Info.MinValue, max.Info.MaxValue });
                Parameter serial = pump.Parameters.Single(p => p.Name == "Serial");
                Assert.False(serial.Settable);
                Assert.Equal(typeof(long), serial.UnitType);
                Assert.Equal(4711, serial.Value);
            }
        }

        [Fact]
        public void ValuesAreReadWrittenAndRefusedWhereNotSettable()
        {
            using (var c = new Ips1())
            {
                Device valve = c.Device("Valve1");
                Signal pos = valve.Signals.Single(s => s.Name == "Pos");
                Assert.Equal(0.75, pos.Value);
                pos.Value = 0.5;
                // The written value is read back after a sleep of just over a second instead of
                // being polled.
                Thread.Sleep(1100);
                Assert.Equal(0.5, pos.Value);
                // TrigSet writes a value along with a timestamp, and the result is checked the
                // same way.
                pos.TrigSet(0.25, DateTime.Now);
                Thread.Sleep(1100);
                Assert.Equal(0.25, pos.Value);

                Device pump = c.Device("Pump1");
                // Writing to a parameter that cannot be set throws, and the exception message
                // names the reason.
                Assert.Equal("Parameter is not Settable", Assert.ThrowsAny<Exception>(() => pump.Parameters.Single(p => p.Name == "Serial").Value = 1).Message);
                Assert.Equal("StatusSignal is not Settable", Assert.ThrowsAny<Exception>(() => pump.Status.Value = 1).Message);
            }
        }

        [Fact]
        public void SubscribersSeeTheControllersChanges()
        {
            using (var c = new Ips1())
            {
                Device pump = c.Device("Pump1");
                Signal pressure = pump.Signals.Single(s => s.Name == "Flow");
                var values = new List<object>();
                var bulk = new List<double>();
                // The handlers are attached to the Flow signal. ValueChanged delivers the single
                // new value, while ValueBulkChanged delivers a batch of changes.
                pressure.ValueChanged += s => { lock (values) values.Add(s.Value); };
                pressure.ValueBulkChanged += (s, changes) => { lock (bulk) bulk.AddRange(changes.Select(x => x.Value)); };
                usercmd.execute(c.Node, "flow on");
                Assert.True(Wait.For(() => { lock (bulk) return bulk.Contains(250); }));
                // The list holds boxed values compared with Equals, so the check needs the double
                // 250.0. In the bulk list above, the int 250 converts to a double.
                Assert.True(Wait.For(() => { lock (values) return values.Contains(250.0); }));

                Parameter max = pump.Parameters.Single(p => p.Name == "MaxFlow");
                max.Value = 600.0;
                Assert.True(Wait.For(() => 600.0.Equals(max.Value)));
            }
        }

        [Fact]
        public void StatusNamesWhatStopsADevice()
        {
            using (var c = new Ips1())
            {
                Assert.Equal(StatusCode.Ready, c.Device("Pump1").Status.Code);
                Assert.Equal("'Pump1' is working properly", c.Device("Pump1").StatusText);
                Assert.Equal("'Valve1' is disabled", c.Device("Valve1").StatusText);
                Assert.Equal("'Mixer' is not connected to required resources", c.Device("Mixer").StatusText);
                Assert.Equal("'Regulator' is operational but locked by 'Pump1'", c.Device("Regulator").StatusText);
                Assert.Equal(StatusCode.StoppedByChild, c.Device("Dosing").Status.Code);
                // A device stopped by a child names the connection, the child, and the child's own
                // reason.
                Assert.Equal("'Dosing' is stopped by 'Supply' : 'Mixer', because 'Mixer' is not connected to required resources", c.Device("Dosing").StatusText);
                Assert.Equal("'Alarmed' is stopped by alarm 'FlowHigh'", c.Device("Alarmed").StatusText);
                Device pump = c.Device("Pump1");
                // After the controller is disposed, the device reports Offline, and writes to it
                // fail with "Signal could not be set".
                c.Dispose();
                Assert.Equal(StatusCode.Offline, pump.Status.Code);
                Assert.Equal("Signal could not be set", Assert.ThrowsAny<Exception>(() => pump.Value.Value = 1.0).Message);
                // A new fixture is created and disposed right after the first one was disposed.
                using (new Ips1()) { }
            }
        }

        [Fact]
        public void ConnectionsNameParentChildrenAndSelectorOutputs()
        {
            using (var c = new Ips1())
            {
                Device pump = c.Device("Pump1");
                Assert.Null(pump.Parent);
                Assert.Same(pump, c.Device("Regulator").Parent);
                DeviceConnection[] children = pump.Children;
                Assert.Equal(new[] { "Supply", "Drain" }, children.Select(x => x.Name));
                Assert.Equal("Value", children[0].Signal.Name);
                // A connection can be cast to the device it leads to, so Supply resolves to Mixer.
                Assert.Same(c.Device("Mixer"), (Device)children[0]);
                // Each selector output carries a signal, and its value is shown next to the output
                // name.
                Assert.Equal(new[] { "Output1:11", "Output2:22" }, c.Device("Sel").Children.Select(x => x.Name + ":" + x.Signal.Value));
            }
        }

        [Fact]
        public void AnEventLogMessageSetsTheAlarmOfTheDeviceItNames()
        {
            using (var c = new Ips1())
            {
                Device pump = c.Device("Pump1");
                Assert.NotNull(pump.Signals);
                usercmd.execute(c.Node, "alarm");
                // The event-log entry from the "alarm" command has code 3207 and names Pump1/Flow,
                // so it becomes Pump1's alarm.
                Assert.True(Wait.For(() => pump.Alarm.Code == 3207));
                Assert.Equal(Log.Severity.Error, pump.Alarm.Severity);
                Assert.Equal("Flow", pump.Alarm.Signal.Name);
                Assert.Equal("Flow Error : LimitAlarmHi", pump.Alarm.Value);
                // A code that has no text is shown as "unknown code" with the number in brackets.
                Assert.Equal("unknown code (1)", ElogSignal.ElogText(1));
            }
        }

        [Fact]
        public void PurgerReadsThePurgeDeviceWhereThereIsOne()
        {
            using (var c = new Ips1())
            {
                Purger purger = c.Ips.Purger;
                Assert.Equal(Existing.True, purger.IsPurgeExisting);
                Assert.True(purger.Purged);
                Assert.Equal(PurgeState.Purging, purger.PurgeState);
                // ErrorCode, CfgTime and PurgeTimer read 0, 30 and 12.
                Assert.Equal(new[] { 0, 30, 12 }, new[] { purger.ErrorCode, purger.CfgTime, purger.PurgeTimer });
                Assert.True(purger.DualSensor);
                Assert.Equal(new[] { false, true, true }, new[] { purger.PurgeSensor1.Max, purger.PurgeSensor1.Min, purger.PurgeSensor1.Flow });
                Assert.Equal(Status.OK, purger.PurgeSensor1.Status);
                Assert.Equal(Status.NotOK, purger.PurgeSensor2.Status);
                var codes = new List<int>();
                purger.ErrorCodeChanged += v => { lock (codes) codes.Add(v); };
                // Setting ErrorCode raises ErrorCodeChanged with the new value.
                purger.ErrorCode = 5;
                Assert.True(Wait.For(() => { lock (codes) return codes.Contains(5); }));
            }
            var ips2 = new IPS(IPAddress.Parse("127.0.0.12"));
            try
            {
                Assert.Equal(Existing.False, ips2.Purger.IsPurgeExisting);
                // Without a purge device, the purge sensors are null.
                Assert.Null(ips2.Purger.PurgeSensor1);
            }
            finally
            {
                ips2.Dispose();
            }
        }
    }
}
