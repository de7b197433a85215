/*
 * Models device signals and the linear curves (offset and factor pairs) held on ICI nodes.
 * SignalBase keeps a named value with a unit and a timestamp, and runs its ValueChanged handlers
 * each time InternalUpdate stores a new value. LinearCurveParam is such a signal; setting its
 * Value sends a request through the owning LinearCurve. LinearCurve keeps one static cache of
 * curves for all hosts: GetLinearCurves walks a node tree and reads each node's curves once, with
 * command 261 sub-command 0, after BootWatch reports that node's loading complete.
 * RemoveLinearCurves drops a node's entries so a later walk reads them again, and incoming updates
 * reach the parameters by node and curve name through LinearCurve.InternalUpdate.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace ici.ips
{

    /// <summary>
    /// A named link to a signal; Index is visible only inside this assembly.
    /// </summary>
    public class DeviceConnection
    {
        private Signal _signal;
        public readonly string Name;

        internal readonly int Index;

        public Signal Signal
        {
            get { return _signal; }
        }

        internal DeviceConnection(string name, int index, Signal signal)
        {
            this.Name = name;
            this.Index = index;
            _signal = signal;
        }

        /// <summary>
        /// Gives the device that owns the connection's signal, or null when either the connection
        /// or its signal is null, so the conversion itself does not throw on a missing link.
        /// </summary>
        public static implicit operator Device(DeviceConnection child)
        {
            if (child != null)
            {
                Signal sig = child.Signal;
                if (sig != null)
                {
                    return sig.Owner;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }


    public abstract class SignalBase
    {
        private ChangedEventHandler<SignalBase> m_value_changed;
        private DateTime m_timestamp = DateTime.Now;
        protected readonly IpsUnit m_unit;

        public readonly string Name;

        public abstract object Value
        {
            get;
            set;
        }

        protected abstract void InternalUpdate(object value);

        /// <summary>
        /// Adding a handler calls it at once with this signal, on the thread that subscribes, so a
        /// new subscriber sees the current value without waiting for an update; removing a handler
        /// calls nothing.
        /// </summary>
        public virtual event ChangedEventHandler<SignalBase> ValueChanged
        {
            add
            {
                m_value_changed += value;
                value(this);
            }
            remove
            {
                m_value_changed -= value;
            }
        }

        /// <summary>
        /// True while at least one ValueChanged handler is attached.
        /// </summary>
        protected bool SubscribeRequested
        {
            get { return m_value_changed != null; }
        }

        internal SignalBase(string name, IpsUnit unit)
        {
            this.Name = name;
            m_unit = unit;
        }

        /// <summary>
        /// The raw number goes through the unit's Convert before it is stored, so what subscribers
        /// read is the converted value.
        /// </summary>
        internal void InternalUpdate(double value, DateTime ts)
        {
            InternalUpdate(m_unit.Convert(value), ts);
        }

        /// <summary>
        /// The timestamp is set before the value is stored and before the handlers run, so a
        /// handler reads the new TimeStamp together with the new Value.
        /// </summary>
        protected void InternalUpdate(object value, DateTime ts)
        {
            m_timestamp = ts;
            InternalUpdate(value);
            if (m_value_changed != null)
            {
                m_value_changed(this);
            }
        }


        public override string ToString()
        {
            return Name;
        }


        public string Unit
        {
            get
            {
                if (m_unit == null)
                {
                    return null;
                }
                return m_unit.Text;
            }
        }


        /// <summary>
        /// Sorts the unit's type code into three types: bool for Boolean, long for every integer
        /// code from SByte to UInt64, and float for anything else, Double and Single included; null
        /// when there is no unit.
        /// </summary>
        public Type UnitType
        {
            get
            {
                Type ut = null;
                if (m_unit != null)
                {
                    switch (m_unit.UnitTypeCode)
                    {
                        case TypeCode.Boolean:
                            ut = typeof(bool);
                            break;
                        case TypeCode.Int32:
                        case TypeCode.UInt32:
                        case TypeCode.Int16:
                        case TypeCode.UInt16:
                        case TypeCode.Byte:
                        case TypeCode.SByte:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                            ut = typeof(long);
                            break;
                        default:
                            ut = typeof(float);
                            break;
                    }
                }

                return ut;
            }
        }


        public virtual bool Settable
        {
            get { return true; }
        }

        public DateTime TimeStamp
        {
            get { return m_timestamp; }
        }

        /// <summary>
        /// Measured against the local clock; until the first update the timestamp is the moment the
        /// signal was created.
        /// </summary>
        public TimeSpan Age
        {
            get { return DateTime.Now - TimeStamp; }
        }

    }


    public class LinearCurveParam : SignalBase
    {
        /// <summary>
        /// Index 0 names the offset and 1 the factor, the same numbers as OFFSET and FACTOR in
        /// LinearCurve.
        /// </summary>
        internal static string[] PAR_NAMES = new string[] { "Offset", "Factor" };

        public readonly LinearCurve Owner;

        private readonly int _index;

        private double _value;

        /// <summary>
        /// The unit comes from an explicit conversion of TypeCode.Double to IpsUnit.
        /// </summary>
        internal LinearCurveParam(LinearCurve owner, int index, double value)
            : base(PAR_NAMES[index], (IpsUnit)TypeCode.Double)
        {
            _index = index;
            _value = value;
            Owner = owner;
        }

        /// <summary>
        /// The value must be a boxed double, or the unboxing cast throws InvalidCastException.
        /// </summary>
        protected override void InternalUpdate(object value)
        {
            _value = (double)value;
        }

        public override object Value
        {
            get
            {
                return _value;
            }
            // Setting leaves _value as it is: the request goes to the node, and the stored value
            // only changes when an update comes back through LinearCurve.InternalUpdate. A failed
            // command throws.
            set
            {
                if (!Owner.SetLinearCurve(_index, value))
                {
                    throw new Exception("Signal could not be set");
                }
            }
        }

        /// <summary>
        /// Gives for example "Factor: 2", formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            string rc = null;

            if (Value != null)
            {
                rc = Name + ": " + Convert.ToString(Value);
            }

            return rc;
        }
    }


    public class LinearCurve
    {
        /// <summary>
        /// One cache for every host; _linearCurves also serves as the lock object. _iciNodes
        /// records the nodes whose curves were already read.
        /// </summary>
        private static List<LinearCurve> _linearCurves = new List<LinearCurve>();
        private static List<IciNode> _iciNodes = new List<IciNode>();
        private const int OFFSET = 0;
        private const int FACTOR = 1;

        private readonly IciNode _node;

        public LinearCurveParam Offset;

        public LinearCurveParam Factor;
        public String Name { get; private set; }

        /// <summary>
        /// A curve is added only when none with the same node (by reference) and the same name is
        /// cached, so reading a node again keeps the existing objects and their subscribers.
        /// </summary>
        private static void FindOrCreate(IciNode node, LinearCurveData spec)
        {

            foreach (LinearCurve c in _linearCurves)
            {
                if (object.ReferenceEquals(c._node, node) && c.Name == spec.curve_name)
                {
                    return;
                }
            }

            _linearCurves.Add(new LinearCurve(node, spec));
        }

        /// <summary>
        /// The node is recorded as read only when the command succeeded; after a failure it is
        /// tried again on the next walk.
        /// </summary>
        private static void SearchNode(IciNode node)
        {

            LinearCurveData[] lcd = LinearCurveData.getfrom(node);
            if (lcd != null)
            {
                foreach (LinearCurveData spec in lcd)
                {
                    FindOrCreate(node, spec);
                }
                _iciNodes.Add(node);
            }
        }

        /// <summary>
        /// Reads a node only when it isn't recorded yet and its boot state exists with
        /// load_complete set; others are tried on a later call. With recursive set, every node on
        /// every attached port is walked, whether or not this node was read.
        /// </summary>
        private static void SearchNode(IciNode node, Boolean recursive)
        {
            if (!_iciNodes.Contains(node))
            {
                config_info ci = BootWatch.GetState(node);

                if (ci != null && ci.load_complete)
                {
                    SearchNode(node);
                }
            }
            if (recursive)
            {
                foreach (IciPort p in node.AttachedPorts)
                {
                    foreach (IciNode n in p.AttachedNodes)
                    {
                        SearchNode(n, true);
                    }
                }
            }
        }


        /// <summary>
        /// The walk and the copy run under one lock. The array holds the whole cache, so curves of
        /// nodes outside host's tree are included.
        /// </summary>
        public static LinearCurve[] GetLinearCurves(IciNode host)
        {
            LinearCurve[] lcArray;

            lock (_linearCurves)
            {
                SearchNode(host, true);
                lcArray = _linearCurves.ToArray();
            }

            return lcArray;
        }

        /// <summary>
        /// Takes the first name that matches ignoring case, searched over the whole cache, which
        /// can hold curves of other hosts; null when none matches.
        /// </summary>
        public static LinearCurve GetLinearCurve(IciNode host, string name)
        {
            foreach (LinearCurve lc in LinearCurve.GetLinearCurves(host))
            {
                if (lc.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return lc;
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing for a node never read; otherwise drops its curves and its record, so the
        /// next GetLinearCurves reads the node anew.
        /// </summary>
        internal static void RemoveLinearCurves(IciNode node)
        {
            lock (_linearCurves)
            {
                if (_iciNodes.Contains(node))
                {
                    List<LinearCurve> found = new List<LinearCurve>();
                    foreach (LinearCurve lc in _linearCurves)
                    {
                        if (object.ReferenceEquals(lc._node, node))
                        {
                            found.Add(lc);
                        }
                    }
                    foreach (LinearCurve lc in found)
                    {
                        _linearCurves.Remove(lc);
                    }
                    _iciNodes.Remove(node);
                }
            }
        }

        private struct LinearCurveData
        {
            public string curve_name;

            public double offset;

            public double factor;

            public string device_name;

            /// <summary>
            /// Passing the array type in response asks execute to decode the reply as that type;
            /// each element is read as curve_name, offset, factor and device_name in declared
            /// order. Null on an error message or when the result isn't that array.
            /// </summary>
            internal static LinearCurveData[] getfrom(IciNode node)
            {
                object response = typeof(LinearCurveData[]);
                string errm = cmd.execute(node, 261, (byte)0, ref response);
                if (errm != null)
                {
                    return null;
                }
                return response as LinearCurveData[];
            }
        }

        /// <summary>
        /// Matching uses the node reference and the exact, case-sensitive name; parameter 0 updates
        /// Offset, 1 updates Factor, any other number is ignored, and only the first match is
        /// handled. ValueChanged handlers run while the cache lock is held.
        /// </summary>
        internal static void InternalUpdate(IciNode node, string curveName, int parameterNumber, double value, DateTime dateTime)
        {
            lock(_linearCurves)
            {
                foreach (LinearCurve lc in _linearCurves)
                {
                    if (object.ReferenceEquals(lc._node, node) && lc.Name == curveName)
                    {
                        if (parameterNumber == OFFSET)
                        {
                            lc.Offset.InternalUpdate(value, dateTime);
                        }
                        else if (parameterNumber == FACTOR)
                        {
                            lc.Factor.InternalUpdate(value, dateTime);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Private, so curves are made only by FindOrCreate.
        /// </summary>
        private LinearCurve(IciNode node, LinearCurveData spec)
        {
            _node = node;
            Name = spec.curve_name;
            Offset = new LinearCurveParam(this, OFFSET, spec.offset);
            Factor = new LinearCurveParam(this, FACTOR, spec.factor);

        }

        public override string ToString()
        {
            return Name;
        }

        internal bool SetLinearCurve(int index, object value)
        {
            object[] request = new object[] { (byte)1, Name, index, Convert.ToDouble(value) };
            return (null == cmd.execute(_node, 261, request));
        }

    }

}
