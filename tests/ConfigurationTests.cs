using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ici;
using ici.ips;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void FiltersListTheirSignalAndFactorsAndTakeNewFactors()
        {
            using (var c = new Ips1())
            {
                Filter[] filters = Filter.GetFilters(c.Node);
                // Filter2 has no coefficient name, so its middle field is empty.
                Assert.Equal(new[] { "Filter1:Coeff1:Pump1/Flow", "Filter2::Valve1/Pos" }, filters.Select(f => f.Name + ":" + f.CoeffName + ":" + f.UserPath));
                Signal flow = c.Device("Pump1").Signals.Single(s => s.Name == "Flow");
                Assert.Same(flow, filters[0].Signal);
                // A filter and its signal point at each other, and both links resolve to the same
                // objects.
                Assert.Same(filters[0], flow.Filter);
                Assert.Equal(new[] { "K0=0.5", "K1=1.5", "K2=0.25" }, filters[0].Factors.Select(f => f.Name + "=" + f.Value));
                Assert.Empty(filters[1].Factors);

                Factor k2 = filters[0].Factors[2];
                k2.Value = 0.75f;
                // The new factor value is polled for rather than expected at once.
                Assert.True(Wait.For(() => 0.75f.Equals(k2.Value)));
            }
        }

        [Fact]
        public void LinearCurvesAreFoundAndTakeNewValues()
        {
            using (var c = new Ips1())
            {
                Assert.Equal(new[] { "Curve1 Offset: 0.5 Factor: 2", "Curve2 Offset: 0 Factor: 1" },
                    LinearCurve.GetLinearCurves(c.Node).Select(l => l.Name + " " + l.Offset + " " + l.Factor));
                // The lookup ignores case, so "CURVE2" finds Curve2.
                LinearCurve curve = LinearCurve.GetLinearCurve(c.Node, "CURVE2");
                curve.Offset.Value = 3.5;
                Assert.True(Wait.For(() => 3.5.Equals(curve.Offset.Value)));
                curve.Factor.Value = 4;
                Assert.True(Wait.For(() => 4.0.Equals(curve.Factor.Value)));
                Assert.Null(LinearCurve.GetLinearCurve(c.Node, "Curve9"));
            }
        }

        [Fact]
        public void XYCurvesLoadAndFollowTheControllersMulticasts()
        {
            var changed = new List<string>();
            ChangedEventHandler<XYCurve> onChange = x => { lock (changed) changed.Add(x.CurveNo + ":" + string.Join(",", x.Points)); };
            XYCurve.CurveChanged += onChange;
            try
            {
                using (var c = new Ips1())
                {
                    Device pump = c.Ips.GetXYCurveDevices().Single();
                    Assert.Equal("Pump1", pump.Name);
                    XYCurve first = pump.Curves[0];
                    Assert.Equal(new[] { 1f, 2f, 3f }, first.Points);
                    // Each element is compared with Equals, so the float fields must match boxed
                    // floats and CurveNo must match the int 0.
                    Assert.Equal(new object[] { 0f, 10f, 5f, 0 }, new object[] { first.MinX, first.MaxX, first.Step, first.CurveNo });
                    // Multicasts from the controller change curve 0 to 5,6,7,8 and curve 1 to
                    // 9,8,7. Each change raises CurveChanged.
                    Assert.True(Wait.For(() => { lock (changed) return changed.Contains("0:5,6,7,8") && changed.Contains("1:9,8,7"); }));
                    // After the multicast, the curve range reads 20 instead of 10.
                    Assert.Equal(20f, pump.Curves[0].MaxX);
                }
            }
            finally
            {
                XYCurve.CurveChanged -= onChange;
            }
        }

        [Fact]
        public void CalibrationsRunReportAndCancel()
        {
            using (var c = new Ips1())
            {
                Calibrator[] calibrators = c.Ips.Calibrators;
                Assert.Equal(new[] { "FlowCal", "PressCal" }, calibrators.Select(x => x.Name));
                // One calibrator can cover several devices. FlowCal applies to Pump1 and Valve1,
                // and PressCal applies only to Pump1.
                Assert.Equal(new[] { "Pump1", "Valve1" }, calibrators[0].GetCalibrations(c.Node).Select(x => x.Device.Name));
                Assert.Equal(new[] { "Pump1" }, calibrators[1].GetCalibrations(c.Node).Select(x => x.Device.Name));
                Device pump = c.Device("Pump1");
                Assert.Equal(new[] { "FlowCal", "PressCal" }, pump.Calibrations.Select(x => x.Calibrator.Name));
                Calibration cal = Calibration.GetCalibrations(pump).Single(x => x.Calibrator.Name == "FlowCal");
                Assert.Equal(new[] { "Flow : 400 [ml/min]", "Pressure : 2.5 [bar]" }, cal.GetArguments().Select(a => a.ToString()));

                var progress = new List<string>();
                ChangedEventHandler<Calibration> onProgress = x => { lock (progress) progress.Add(x.State + " " + x.PercentDone); };
                Calibration.OnProgress += onProgress;
                try
                {
                    // The two values given match the two arguments listed above.
                    Assert.True(cal.Start(new float[] { 500, 3 }));
                    Assert.True(Wait.For(() => cal.State == CalibrationState.Success));
                    Assert.Equal("started; done", cal.Report);
                    Assert.True(cal.Cancel());
                    Assert.True(Wait.For(() => cal.State == CalibrationState.Error));
                    // After Cancel, the state is Error and the progress reads 30.
                    Assert.Equal(30f, cal.PercentDone);
                    // The progress handler records each step as state and percent, in the order
                    // the steps arrived.
                    lock (progress)
                        Assert.Equal(new[] { "Calibrating 50", "Success 100", "Error 30" }, progress);
                }
                finally
                {
                    Calibration.OnProgress -= onProgress;
                }
                Calibration idle = c.Device("Valve1").Calibrations.Single();
                Assert.Equal(CalibrationState.Unknown, idle.State);
                // Progress of a calibration whose report was never read: the report comes whole from the controller.
                Assert.True(idle.Cancel());
                Assert.True(Wait.For(() => idle.State == CalibrationState.Error));
                Assert.Equal("last run: ok", idle.Report);
            }
        }

        [Fact]
        public void FilePathsOfControllerAndDevice()
        {
            using (var c = new Ips1())
            {
                Assert.Equal("/ips/index", c.Ips.PathToIndexFiles);
                Assert.Equal("/ips/dev/pump1", c.Device("Pump1").Path);
                // A device without a file path returns null.
                Assert.Null(c.Device("Mixer").Path);
            }
        }

        [Fact]
        public void BootWatchReportsConfigurationLoadingUntilComplete()
        {
            var seen = new List<string>();
            // The callback receives the node and its previous state, and the test records only the
            // node's address.
            var watch = new BootWatch(IciClientNode.Instance, (node, old) => { lock (seen) seen.Add(node.Address); });
            try
            {
                using (var c = new Ips1())
                {
                    Assert.True(c.Node.IsConfigLoaded);
                    // The boot state reports 120 configuration items in total.
                    Assert.Equal(120u, BootWatch.GetState(c.Node).items_total);
                    Assert.True(BootWatch.WaitForConfigComplete(c.Device("Pump1"), 100));
                    Assert.True(Wait.For(() => { lock (seen) return seen.Contains("127.0.0.11"); }));
                }
                var ips2 = new IPS(IPAddress.Parse("127.0.0.12"));
                try
                {
                    // GetState can return null before the first boot report, so the null check
                    // comes first. The second controller stays waiting for "io-board".
                    Assert.True(Wait.For(() => BootWatch.GetState(ips2.MainNode) != null && BootWatch.GetState(ips2.MainNode).curfile_waiting4 == "io-board"));
                    Assert.False(ips2.MainNode.IsConfigLoaded);
                    // While its configuration is incomplete, the controller lists no calibrators.
                    Assert.Empty(ips2.Calibrators);
                    Assert.True(Wait.For(() => ips2.GetDevice("Pump1") != null));
                    // Waiting 200 for the configuration returns false because loading never
                    // finishes.
                    Assert.False(BootWatch.WaitForConfigComplete(ips2.GetDevice("Pump1"), 200));
                    // No filter may link to a signal owned by the half-loaded controller.
                    Assert.Null(Filter.GetFilters(ips2.MainNode).FirstOrDefault(f => f.Signal != null && f.Signal.Owner.HostNode == ips2.MainNode));
                }
                finally
                {
                    ips2.Dispose();
                }
            }
            finally
            {
                // The watch is disposed in finally so its callback stops after the test.
                watch.Dispose();
            }
        }
    }
}
