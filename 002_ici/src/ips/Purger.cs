/*
 * Connects to the purge status device when the safety query reports a purge as present. It exposes
 * that device's signals as typed properties and change events, along with two PurgeSensor objects.
 * Construction waits for the main node to come online and then finds the device by name, either in
 * the current device list or from a device-created notification within 30 seconds. Only after that
 * does it resolve signals by name and build the sensors, which read Device themselves. If the
 * query returns anything but Existing.True, the constructor only logs, leaving Device, signals and
 * sensors null. Events hook the signal's ValueChanged on the first subscriber, unhook on the last,
 * and replay the current value to later ones.
 */
using System;
using System.Threading;

using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
    public class Purger
    {
        /// <summary>
        /// Matched case-insensitively against device names, both in the list and in create
        /// notifications.
        /// </summary>
        private const string DEVICE_NAME = "PurgeStatus";

        /// <summary>
        /// Created only when a purge exists. The create handler sets it to release the wait in
        /// InitDevice.
        /// </summary>
        private ManualResetEvent _deviceCreated;

        /// <summary>
        /// Each signal field is resolved by InitSignals from Device; any name not present leaves
        /// its field null.
        /// </summary>
        Signal _sigPurged;
        Signal _sigPurgeState;
        Signal _sigErrorCode;
        Signal _sigCfgTime;
        Signal _sigPurgeTimer;
        Signal _sigDualSensor;

        /// <summary>
        /// Source of the main node, the device list and the device-created event.
        /// </summary>
        private IPS _ips;

        public PurgeSensor PurgeSensor1
        {
            get;
            private set;
        }

        public PurgeSensor PurgeSensor2
        {
            get;
            private set;
        }

        event Handler<bool> _purgedChanged;
        event Handler<PurgeState> _purgeStateChanged;
        event Handler<int> _errorCodeChanged;
        event Handler<int> _cfgTimeChanged;
        event Handler<int> _purgeTimerChanged;
        event Handler<bool> _dualSensorChanged;

        /// <summary>
        /// Throws if no matching device is found. Exceptions raised while searching are logged
        /// inside InitDevice rather than rethrown, so they also end in this throw.
        /// </summary>
        public Purger(IPS ips)
        {
            _ips = ips;

            // Each read of IsPurgeExisting runs a new safety query, so the log line in the else
            // branch queries again.
            if (IsPurgeExisting == Existing.True)
            {
                _deviceCreated = new System.Threading.ManualResetEvent(false);

                this.InitDevice();
                if (this.Device == null)
                {
                    throw new Exception(DEVICE_NAME + " device not found");
                }
                // Signals and sensors depend on Device, so they are set up only after the null
                // check.
                this.InitSignals();

                // Indexes 1 and 2 select the per-sensor signal names inside PurgeSensor.
                this.PurgeSensor1 = new PurgeSensor(this, 1);
                this.PurgeSensor2 = new PurgeSensor(this, 2);
            }
            else
            {
                Log.Msg(Log.Severity.Informational, "No purge exists! IsPurgeExisting returned: " + IsPurgeExisting.ToString());
            }
        }

        /// <summary>
        /// Please see SIS task 264.1
        /// </summary>
        public Existing IsPurgeExisting
        {
            // Safety maps the command result: null gives True, the command's false result gives
            // False, and anything else is logged and gives Unknown.
            get
            {
                return Safety.IsPurgeExisting(_ips.MainNode);
            }
        }

        /// <summary>
        /// Set from InitDevice or from the create handler, possibly on another thread; PurgeSensor
        /// reads it to find its signals.
        /// </summary>
        internal Device Device
        {
            get;
            set;
        }

        /// <summary>
        /// Blocks the calling thread: the online poll has no time limit, and the device wait lasts
        /// up to 30 seconds.
        /// </summary>
        private void InitDevice()
        {
            try
            {
                // PurgeStatus existance check
                while (! _ips.MainNode.State.Equals(NodeState.Online))
                {
                    // Polls every 100 ms until the main node reports Online.
                    System.Threading.Thread.Sleep(100);
                }

                // Subscribed before the list is read, so that a device created meanwhile is seen.
                _ips.OnDeviceCreate += new OnDeviceCreateDelegate(_ips_OnDeviceCreate);
                // A device found here returns at once, and the finally block still removes the
                // subscription.
                var devices = _ips.Devices;
                if (devices != null && devices.Length > 0)
                {
                    foreach (var dev in devices)
                    {
                        if (dev.Name.Equals(DEVICE_NAME, StringComparison.OrdinalIgnoreCase))
                        {
                            this.Device = dev;
                            return;
                        }
                    }
                }

                if (this.Device == null)
                {
                    // The result of WaitOne is ignored. On a 30000 ms timeout Device stays null,
                    // which the constructor turns into an exception.
                    _deviceCreated.WaitOne(30000, false); // wait for device to be received
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // Runs on every exit path, including return and exception, so the handler stays
                // attached only for the duration of the search.
                _ips.OnDeviceCreate -= new OnDeviceCreateDelegate(_ips_OnDeviceCreate);
            }
        }

        /// <summary>
        /// Ignores other devices. For the purge device it records the device and releases the
        /// waiting constructor.
        /// </summary>
        void _ips_OnDeviceCreate(Device dev)
        {
            if (dev.Name.Equals(DEVICE_NAME, StringComparison.OrdinalIgnoreCase))
            {
                this.Device = dev;
                _deviceCreated.Set();
            }
        }

        /// <summary>
        /// The first handler only attaches the signal hook; later handlers also receive the current
        /// value immediately.
        /// </summary>
        public event Handler<bool> PurgedChanged
        {
            add
            {
                if (_purgedChanged == null)
                {
                    _purgedChanged += value;
                    _sigPurged.ValueChanged += new ChangedEventHandler<SignalBase>(_sigPurged_ValueChanged);
                }
                else
                {
                    _purgedChanged += value;
                    // Casts the raw signal value rather than going through the Purged property;
                    // both read the same signal.
                    value((bool)_sigPurged.Value);
                }
            }
            remove
            {
                _purgedChanged -= value;

                // When the last handler is removed, the signal hook is detached. A new delegate
                // for the same method matches the attached one.
                if(_purgedChanged == null)
                {
                    _sigPurged.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigPurged_ValueChanged);
                }
            }
        }

        public event Handler<PurgeState> PurgeStateChanged
        {
            add
            {
                if (_purgeStateChanged == null)
                {
                    _purgeStateChanged += value;
                    _sigPurgeState.ValueChanged += new ChangedEventHandler<SignalBase>(_sigPurgeState_ValueChanged);
                }
                else
                {
                    _purgeStateChanged += value;
                    // Unboxes the stored value as PurgeState; the setter stores it as int.
                    value((PurgeState)_sigPurgeState.Value);
                }
            }
            remove
            {
                _purgeStateChanged -= value;

                if (_purgeStateChanged == null)
                {
                    _sigPurgeState.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigPurgeState_ValueChanged);
                }
            }
        }

        public event Handler<int> ErrorCodeChanged
        {
            add
            {
                if (_errorCodeChanged == null)
                {
                    _errorCodeChanged += value;
                    _sigErrorCode.ValueChanged += new ChangedEventHandler<SignalBase>(_sigErrorCode_ValueChanged);
                }
                else
                {
                    _errorCodeChanged += value;
                    value(this.ErrorCode);
                }
            }
            remove
            {
                _errorCodeChanged -= value;
                if (_errorCodeChanged == null)
                {
                    _sigErrorCode.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigErrorCode_ValueChanged);
                }
            }
        }

        public event Handler<int> CfgTimeChanged
        {
            add
            {
                if (_cfgTimeChanged == null)
                {
                    _cfgTimeChanged += value;
                    _sigCfgTime.ValueChanged += new ChangedEventHandler<SignalBase>(_cfgTime_ValueChanged);
                }
                else
                {
                    _cfgTimeChanged += value;
                    value(this.CfgTime);
                }
            }
            remove
            {
                _cfgTimeChanged -= value;
                if (_cfgTimeChanged == null)
                {
                    _sigCfgTime.ValueChanged -= new ChangedEventHandler<SignalBase>(_cfgTime_ValueChanged);
                }
            }
        }

        public event Handler<int> PurgeTimerChanged
        {
            add
            {
                if (_purgeTimerChanged == null)
                {
                    _purgeTimerChanged += value;
                    _sigPurgeTimer.ValueChanged += new ChangedEventHandler<SignalBase>(_sigPurgeTimer_ValueChanged);
                }
                else
                {
                    _purgeTimerChanged += value;
                    value(this.PurgeTimer);
                }
            }
            remove
            {
                _purgeTimerChanged -= value;
                if (_purgeTimerChanged == null)
                {
                    _sigPurgeTimer.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigPurgeTimer_ValueChanged);
                }
            }
        }

        public event Handler<bool> DualSensorChanged
        {
            add
            {
                if (_dualSensorChanged == null)
                {
                    _dualSensorChanged += value;
                    _sigDualSensor.ValueChanged += new ChangedEventHandler<SignalBase>(_sigDualSensor_ValueChanged);
                }
                else
                {
                    _dualSensorChanged += value;
                    value(this.DualSensor);
                }
            }
            remove
            {
                _dualSensorChanged -= value;
                if (_dualSensorChanged == null)
                {
                    _sigDualSensor.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigDualSensor_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Each signal handler returns early on a null sender and otherwise unboxes the new value
        /// to the event's type.
        /// </summary>
        void _sigPurged_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_purgedChanged != null)
            {
                _purgedChanged((bool)sender.Value);
            }
        }

        void _sigPurgeState_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_purgeStateChanged != null)
            {
                // Reads from the field instead of sender; both refer to the purge state signal
                // this handler is attached to.
                _purgeStateChanged((PurgeState)_sigPurgeState.Value);
            }
        }

        void _sigErrorCode_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_errorCodeChanged != null)
            {
                _errorCodeChanged((int)sender.Value);
            }
        }

        void _cfgTime_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if(_cfgTimeChanged != null)
            {
                _cfgTimeChanged((int)sender.Value);
            }
        }

        void _sigPurgeTimer_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_purgeTimerChanged != null)
            {
                _purgeTimerChanged((int)sender.Value);
            }
        }

        void _sigDualSensor_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if(_dualSensorChanged != null)
            {
                _dualSensorChanged((bool)sender.Value);
            }
        }

        /// <summary>
        /// Single-argument form used by every event in this class, carrying the new value.
        /// </summary>
        public delegate void Handler<TValue>(TValue value);
        public delegate void Handler<TSender, TValue>(TSender sender, TValue value);

        /// <summary>
        /// Every property reads or writes its signal directly with no caching, and relies on
        /// InitSignals having found that signal.
        /// </summary>
        public bool Purged
        {
            get
            {
                return (bool)_sigPurged.Value;
            }
            private set
            {
                _sigPurged.Value = value;
            }
        }

        public PurgeState PurgeState
        {
            get
            {
                return (PurgeState)_sigPurgeState.Value;
            }
            private set
            {
                _sigPurgeState.Value = (int)value;
            }
        }

        /// <summary>
        /// ErrorCode, CfgTime and PurgeTimer have public setters that write through to the device
        /// signal; the other properties can be set only inside this class.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return (int)_sigErrorCode.Value;
            }
            set
            {
                _sigErrorCode.Value = value;
            }
        }

        public int CfgTime
        {
            get
            {
                return (int)_sigCfgTime.Value;
            }
            set
            {
                _sigCfgTime.Value = value;
            }
        }

        public int PurgeTimer
        {
            get
            {
                return (int)_sigPurgeTimer.Value;
            }
            set
            {
                _sigPurgeTimer.Value = value;
            }
        }

        public bool DualSensor
        {
            get
            {
                return (bool)_sigDualSensor.Value;
            }
            private set
            {
                _sigDualSensor.Value = value;
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive name match and ignores unknown names. A repeated name
        /// overwrites the earlier match, unlike PurgeSensor, which keeps the first.
        /// </summary>
        private void InitSignals()
        {
            foreach (var sig in Device.Signals)
            {
                switch(sig.Name)
                {
                    case "PURGED_OK":
                        _sigPurged = sig;
                        break;
                    case "PurgeState":
                        _sigPurgeState = sig;
                        break;
                    case "ErrorCode":
                        _sigErrorCode = sig;
                        break;
                    case "CfgTime":
                        _sigCfgTime = sig;
                        break;
                    case "PurgeTimer":
                        _sigPurgeTimer = sig;
                        break;
                    case "DUAL_SENSOR":
                        _sigDualSensor = sig;
                        break;
                }
            }
        }
    }
}
