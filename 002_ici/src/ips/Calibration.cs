/*
 * Keeps one Calibration per node, calibration id and device name. Entries are created on demand,
 * when the controller multicasts progress or when calibrations are listed. The multicast callback
 * updates the state, the percent done and a growing report, then raises OnProgress. Reading
 * arguments, starting, cancelling and fetching a report that was missed all use command 262 on the
 * calibration's node, with a leading byte that differs per operation.
 */
using System.Collections.Generic;
using System.Text;

namespace ici.ips
{
    public class Calibration
    {
        private struct mcast_data
        {
            public uint cal_id;

            public string device_name;

            public byte status;

            public float percent_done;

            public string report_text;
        }

        private static bool _initialized;

        /// <summary>
        /// Subscribes to multicast channel 2 once, on the first construction, and decodes each
        /// message into mcast_data.
        /// </summary>
        private static void mcast_init()
        {
            if (!_initialized)
            {
                cmd.misc_mcast_subscribe(
                    2,
                    typeof(mcast_data),
                    mcast_callback);
                _initialized = true;
            }
        }


        /// <summary>
        /// A match needs the same node reference and id, and compares the device name
        /// case-insensitively. Otherwise a new object is built, and its constructor registers it.
        /// </summary>
        internal static Calibration find_or_create(IciNode node, uint cal_id, string device_name)
        {
            foreach (Calibration cal in _calibrations)
            {
                if (ReferenceEquals(cal._node, node) &&
                    cal._cal_id == cal_id &&
                    string.Compare(cal._device_name,device_name,true) == 0)
                {
                    return cal;
                }
            }
            return new Calibration(node, cal_id, device_name);
        }

        /// <summary>
        /// Collects the matches first and removes them afterwards, because removing from a List
        /// while enumerating it throws. The Calibrator cache for the same nodes is cleared as well.
        /// </summary>
        internal static void DropNode(IciNode node)
        {
            List<Calibration> l = new List<Calibration>();
            foreach(Calibration c in _calibrations)
            {
                if (c._node.BelongsTo(node))
                {
                    l.Add(c);
                }
            }
            foreach(Calibration c in l)
            {
                _calibrations.Remove(c);
            }

            Calibrator.DropNode(node);
        }

        /// <summary>
        /// A calibration created by this message starts as Unknown, so a Ready message gives it a
        /// new empty report. Report text from later messages is appended until the state enters
        /// Ready again.
        /// </summary>
        private static void mcast_callback(IciNode server, object mcast)
        {
            mcast_data d = (mcast_data)mcast;

            Calibration c = find_or_create(server, d.cal_id, d.device_name);

            CalibrationState s = (CalibrationState)d.status;

            if (s == CalibrationState.Ready && c._state != CalibrationState.Ready)
            {
                // a new calib has been started --> clear report
                c._report = new StringBuilder();
            }
            c._state = s;

            c._progress = d.percent_done;

            // A report that was never read is left to be read whole from the controller.
            if (c._report != null)
            {
                c._report.Append(d.report_text);
            }

            if (OnProgress != null)
            {
                OnProgress(c);
            }
        }

        private Calibration(IciNode node, uint cal_id, string device_name)
        {
            mcast_init();

            _node = node;
            _cal_id = cal_id;
            _device_name = device_name;
            _state = CalibrationState.Unknown;
            _progress = 0;
            _calibrations.Add(this);
        }

        public static event ChangedEventHandler<Calibration> OnProgress;

        public static Calibration[] GetCalibrations(Device device)
        {
            List<Calibration> result = new List<Calibration>();
            foreach (Calibration c in _calibrations)
            {
                if (ReferenceEquals(c._node, device.HostNode)
                    && c._device_name == device.Name)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        public Device Device
        {
            get
            {
                return IciClientNode.Instance.GetDevice(_node, _device_name);
            }
        }

        public Calibrator Calibrator
        {
            get
            {
                return Calibrator.find_or_create(_node, _cal_id);
            }
        }

        public CalibrationState State
        {
            get { return _state; }
        }

        public float PercentDone
        {
            get { return _progress; }
        }

        /// <summary>
        /// The getter loads the stored report from the node when none is held, and returns empty
        /// text if that fails. The setter ignores the assigned value: outside Ready it drops the
        /// held text, so the next read fetches it again.
        /// </summary>
        public string Report
        {
            get
            {
                if (_report == null)
                {
                    _report = get_old_report();
                }
                return _report == null ? string.Empty : _report.ToString();
            }
            set
            {
                if (this.State != CalibrationState.Ready)
                {
                    _report = null;
                }
            }
        }

        /// <summary>
        /// Returns null when the command fails or the response is null, so a later read of Report
        /// tries again.
        /// </summary>
        private StringBuilder get_old_report()
        {
            object[] request = new object[] { (byte)5, this._cal_id, _device_name };
            object response = typeof(string);
            if (Calibrator.cmd_exec(_node, 262, request, ref response))
            {
                if (response != null)
                {
                    return new StringBuilder(response as string);
                }
            }
            return null;
        }


        /// <summary>
        /// Returns null when the command fails. A node that does not know the command also gives
        /// null, because cmd_exec clears the response in that case.
        /// </summary>
        public CalibrationArgument[] GetArguments()
        {
            CalibrationArgument[] ca = null;

            object[] request = new object[] { (byte)2, this._cal_id, _device_name };
            object response = typeof(CalibrationArgument[]);
            bool ok = Calibrator.cmd_exec(_node, 262, request, ref response);
            if (ok)
            {
                ca = response as CalibrationArgument[];
            }
            return ca;
        }

        /// <summary>
        /// Arguments follow the id and device name as separate float elements, for example {3, id,
        /// name, 1.5f, 20f}. Returns true when cmd.execute returns null.
        /// </summary>
        public bool Start(float[] arguments)
        {
            object[] request = new object[] { (byte)3, this._cal_id, this._device_name };
            if (arguments != null)
            {
                List<object> list = new List<object>(request);
                foreach (float fv in arguments)
                {
                    list.Add(fv);
                }
                request = list.ToArray();
            }
            return null == cmd.execute(_node, 262, request);
        }

        /// <summary>
        /// The target is given by device name only, without the calibration id.
        /// </summary>
        public bool Cancel()
        {
            object[] request = new object[] { (byte)4, this._device_name };
            return null == cmd.execute(_node, 262, request);
        }

        private IciNode _node;

        private uint _cal_id;

        private string _device_name;

        private CalibrationState _state;

        private float _progress;

        private StringBuilder _report;

        private static List<Calibration> _calibrations = new List<Calibration>();

    }
}
