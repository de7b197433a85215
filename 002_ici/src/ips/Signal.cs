/*
 * A DeviceValue reads and writes one indexed value through its owning device. Without a
 * subscription, it rereads a value older than one second when accessed. Signal adds subscription
 * through ValueChanged and ValueBulkChanged, timed writes, and a static map from node id and
 * handle to the subscribed signal, which FindSignal searches. The map entry is rebuilt each time
 * SubscribeActivated is set.
 */
using System;
using System.Collections.Generic;

using ABB.Robotics.Paint.Logging;

namespace ici.ips
{
    public class DeviceValue : SignalBase
    {
        internal const uint NoIndex = 0xFFFFFFFF;

        public readonly Device Owner;
        internal readonly uint Index;

        object m_value = null;

        protected DeviceValue(Device owner, string name, IpsUnit unit, uint index)
            : base(name, unit)
        {
            this.Owner = owner;
            this.Index = index;
        }

        protected override void InternalUpdate(object value)
        {
            m_value = value;
        }

        /// <summary>
        /// Index bit 0x80 marks a value that is not polled. ReadSignal runs only when there is no
        /// subscription, that bit is clear and Age exceeds one second. Otherwise the last stored
        /// value is returned, which is null before any update.
        /// </summary>
        public override object Value
        {
            get
            {
                if (SubscribeRequested || (Index & 0x80) != 0) { } // subscribed or non-polled signal
                else if (Age > TimeSpan.FromSeconds(1))
                {
                    double value = Owner.ReadSignal(Index);
                    base.InternalUpdate(value, DateTime.Now);
                }

                return m_value;
            }
            // Throws when Settable is false. Otherwise the write goes to the device; the stored
            // value is not changed here.
            set
            {
                if (Settable == false)
                {
                    throw new Exception(this.GetType().Name + " is not Settable");
                }
                Owner.WriteSignal(Index, value);
            }
        }
    }

    public class Signal : DeviceValue
    {
        internal Signal(Device owner, string name, IpsUnit unit, uint index) : base(owner, name, unit, index) { }

        //Filter
        public Filter Filter { get { return Filter.FindOrCreate(this); } }

        //Trig set
        public void TrigSet(object value, DateTime trig)
        {
            Owner.WriteSignal(Index, value, trig);
        }
        
        //Events
        public override event ChangedEventHandler<SignalBase> ValueChanged
        {
            // Adding a handler also asks the owner to subscribe this signal; removing one only
            // detaches the handler.
            add
            {
                base.ValueChanged += value;
                Owner.SubscribeSignal(this);
            }
            remove
            {
                base.ValueChanged -= value; // remove from ipsLib/Common/SignalBase unsubscribe in ipsLib/client/Signal
            }
        }

        event ChangedBulkEventHandler<Signal> _valueBulkChanged;
        public event ChangedBulkEventHandler<Signal> ValueBulkChanged
        {
            add
            {
                _valueBulkChanged += value;
                Owner.SubscribeSignal(this);
            }
            remove
            {
                _valueBulkChanged -= value; // remove from ipsLib/Common/SignalBase unsubscribe in ipsLib/client/Signal
            }
        }

        /// <summary>
        /// The last change in the list becomes the current value, and then bulk handlers receive
        /// the whole list. An empty list only notifies.
        /// </summary>
        internal void InternalBulkUpdate(IList<SignalChange> changes)
        {
            if (changes.Count > 0)
            {
                SignalChange change = changes[changes.Count - 1];
                base.InternalUpdate(change.Value, change.Timestamp);
            }

            if (_valueBulkChanged != null)
                _valueBulkChanged(this, changes);
        }

        internal bool SubscribeRequested { get { return base.SubscribeRequested || _valueBulkChanged != null; } }

        private bool _subscribe_activated = false;
        private long _key;
        internal bool SubscribeActivated
        {
            get
            {
                return _subscribe_activated;
            }
            set
            {
                _subscribe_activated = value;

                if ((Index & 0x80) == 0) // exclude non-polled signal
                {
                    UpdateHandleCache();
                }
            }
        }

        /// <summary>
        /// Removes any earlier entry first. It adds a new one only while subscribed, with a node id
        /// other than 0 or 255 and a non-zero device handle. Example: node id 3, device handle
        /// 0x100 and Index 5 give key (3 &lt;&lt; 16) | 0x105 = 0x30105.
        /// </summary>
        private void UpdateHandleCache()
        {
            try
            {
                lock (_signal_map)
                {
                    if (_key != 0)
                    {
                        _signal_map.Remove(_key);
                        _key = 0;
                    }

                    if (SubscribeActivated)
                    {
                        byte node_id = Owner.ipsHostNode.RootId;
                        ushort device_handle = Owner._handle;
                        if (node_id != 0 && node_id != 255 && device_handle != 0)
                        {
                            _key = ((long)node_id << 16) | (long)((uint)device_handle + Index);
                        }

                        if (_key != 0)
                        {
                            _signal_map.Add(_key, this);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        #region Static

        /// <summary>
        /// Builds the key the same way as UpdateHandleCache, so handle must be the device handle
        /// plus the signal index. Returns null when nothing is registered under that key.
        /// </summary>
        static internal Signal FindSignal(byte server, ushort handle)
        {
            long key = ((long)server << 16) | (long)handle;
            Signal ret = null;

            lock (_signal_map)
            {
                ret = _signal_map.ContainsKey(key) ? _signal_map[key] : null;
            }

            return ret;
        }

        static private Dictionary<long, Signal> _signal_map = new Dictionary<long, Signal>();
        #endregion

        /// <summary>
        /// Reads the device now, whatever the subscription state or age.
        /// </summary>
        internal void UpdateCurrentValue()
        {
            double value = Owner.ReadSignal(Index);
            base.InternalUpdate(value, DateTime.Now); // unit conversion, time stamp and subscribers
        }
    }
}
