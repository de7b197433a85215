/*
 * Exposes one purge sensor's four device signals as typed properties and change events. The
 * signals are found by names built from the sensor's index on the parent purger's device. The
 * constructor stores the purger and index and then resolves the signals, so the purger must
 * already hold its Device. Each public event forwards the matching signal's ValueChanged only
 * while it has subscribers. The first add hooks the signal, removing the last handler unhooks it,
 * and every add after the first immediately calls the new handler with the current value. The
 * status signal holds a bool that becomes Status.OK or Status.NotOK both when read and when
 * forwarded.
 */
using System;

namespace ici.ips
{
    public class PurgeSensor
    {
        /// <summary>
        /// Owner whose Device supplies the signal list searched in InitSignals.
        /// </summary>
        Purger _purger;

        /// <summary>
        /// Each signal field is resolved once by InitSignals and stays null if no signal with the
        /// expected name exists.
        /// </summary>
        Signal _sigMax;
        Signal _sigMin;
        Signal _sigFlow;
        Signal _sigStatus;

        /// <summary>
        /// Purger builds sensors with index 1 and 2, and does so only after its own Device and
        /// signals are set.
        /// </summary>
        public PurgeSensor(Purger purger, int index)
        {
            _purger = purger;
            this.Index = index;

            // Must come after Index is assigned, since the searched names are built from it.
            this.InitSignals();
        }

        public int Index
        {
            get;
            private set;
        }

        /// <summary>
        /// Private backing delegates. Null means no subscriber, and the public accessors test
        /// exactly that to decide whether the signal hook is attached.
        /// </summary>
        event Handler<bool> _maxChanged;
        event Handler<bool> _minChanged;
        event Handler<bool> _flowChanged;
        event Handler<Status> _statusChanged;

        public event Handler<bool> MaxChanged
        {
            add
            {
                // On the first subscriber only the signal hook is attached, and this handler is
                // not called with the current value, unlike later ones.
                if (_maxChanged == null)
                {
                    _maxChanged += value;
                    _sigMax.ValueChanged += new ChangedEventHandler<SignalBase>(_sigMax_ValueChanged);
                }
                else
                {
                    _maxChanged += value;
                    // A later subscriber gets the current value at once instead of waiting for the
                    // next change.
                    value(this.Max);
                }
            }
            remove
            {
                // Removal matches delegates by target and method, so the new delegate below
                // detaches the one attached on the first add.
                _maxChanged -= value;
                if (_maxChanged == null)
                {
                    _sigMax.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigMax_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Drops notifications without a sender. Otherwise it unboxes the signal value as bool and
        /// passes it on, which relies on the signal holding a bool.
        /// </summary>
        void _sigMax_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_maxChanged != null)
            {
                _maxChanged((bool)sender.Value);
            }
        }

        public event Handler<bool> MinChanged
        {
            add
            {
                if (_minChanged == null)
                {
                    _minChanged += value;
                    _sigMin.ValueChanged += new ChangedEventHandler<SignalBase>(_sigMin_ValueChanged);
                }
                else
                {
                    _minChanged += value;
                    value(this.Min);
                }
            }
            remove
            {
                _minChanged -= value;
                if (_minChanged == null)
                {
                    _sigMin.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigMin_ValueChanged);
                }
            }
        }

        void _sigMin_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_minChanged != null)
            {
                _minChanged((bool)sender.Value);
            }
        }

        public event Handler<bool> FlowChanged
        {
            add
            {
                if (_flowChanged == null)
                {
                    _flowChanged += value;
                    _sigFlow.ValueChanged += new ChangedEventHandler<SignalBase>(_sigFlow_ValueChanged);
                }
                else
                {
                    _flowChanged += value;
                    value(this.Flow);
                }
            }
            remove
            {
                _flowChanged -= value;
                if (_flowChanged == null)
                {
                    _sigFlow.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigFlow_ValueChanged);
                }
            }
        }

        void _sigFlow_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_flowChanged != null)
            {
                _flowChanged((bool)sender.Value);
            }
        }

        public event Handler<Status> StatusChanged
        {
            add
            {
                if (_statusChanged == null)
                {
                    _statusChanged += value;
                    _sigStatus.ValueChanged += new ChangedEventHandler<SignalBase>(_sigStatus_ValueChanged);
                }
                else
                {
                    _statusChanged += value;
                    value(this.Status);
                }
            }
            remove
            {
                _statusChanged -= value;
                if (_statusChanged == null)
                {
                    _sigStatus.ValueChanged -= new ChangedEventHandler<SignalBase>(_sigStatus_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Nested delegate, separate from Purger.Handler; its single argument carries the new value
        /// despite the type parameter name.
        /// </summary>
        public delegate void Handler<TSender>(TSender sender);

        /// <summary>
        /// Maps the bool signal value: true becomes Status.OK and false becomes Status.NotOK.
        /// </summary>
        void _sigStatus_ValueChanged(SignalBase sender)
        {
            if (sender == null) { return; }

            if (_statusChanged != null)
            {
                if ((bool)sender.Value)
                {
                    _statusChanged(Status.OK);
                }
                else
                {
                    _statusChanged(Status.NotOK);
                }
            }
        }

        /// <summary>
        /// Reads straight from the signal on each access; nothing is cached in this class.
        /// </summary>
        public bool Max
        {
            get
            {
                return (bool)_sigMax.Value;
            }
            private set
            {
                _sigMax.Value = value;
            }
        }

        public bool Min
        {
            get
            {
                return (bool)_sigMin.Value;
            }
            private set
            {
                _sigMin.Value = value;
            }
        }

        public bool Flow
        {
            get
            {
                return (bool)_sigFlow.Value;
            }
            private set
            {
                _sigFlow.Value = value;
            }
        }

        public Status Status
        {
            get
            {
                if ((bool)_sigStatus.Value) { return Status.OK; }
                else { return Status.NotOK; }
            }
            private set
            {
                // Any value other than Status.OK is stored as false.
                _sigStatus.Value = (value == Status.OK);
            }
        }

        /// <summary>
        /// Scans every device signal once. With index 2 the names sought are 2P1MAX, 2P2MIN,
        /// 2P3FLOW and Purge_sensor2_ok.
        /// </summary>
        private void InitSignals()
        {
            foreach (var sig in _purger.Device.Signals)
            {
                // The null check keeps the first match if a name repeats, and continue skips the
                // remaining comparisons for a signal already taken.
                if (_sigMax == null)
                {
                    if (sig.Name.Equals(string.Format("{0}P1MAX", Index.ToString())))
                    {
                        _sigMax = sig;
                        continue;
                    }
                }

                if (_sigMin == null)
                {
                    if (sig.Name.Equals(string.Format("{0}P2MIN", Index.ToString())))
                    {
                        _sigMin = sig;
                        continue;
                    }
                }

                if (_sigFlow == null)
                {
                    if (sig.Name.Equals(string.Format("{0}P3FLOW", Index.ToString())))
                    {
                        _sigFlow = sig;
                        continue;
                    }
                }

                if (_sigStatus == null)
                {
                    if (sig.Name.Equals(string.Format("Purge_sensor{0}_ok", Index.ToString())))
                    {
                        _sigStatus = sig;
                        continue;
                    }
                }
            }
        }
    }
}
