/*
 * A Signal subclass with no extra behavior; its constructor only forwards to Signal.
 */
namespace ici.ips
{
    #region ici.ips.DummySignal
    class DummySignal : Signal
    {
        public DummySignal(Device owner, string name, IpsUnit unit, uint index)
            : base(owner, name, unit, index)
        {
        }
    }
    #endregion
}
