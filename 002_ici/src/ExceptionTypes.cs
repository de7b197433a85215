/*
 * Declares two exception types, each with the three usual constructors.
 * IciSinglePointOfControlException derives directly from System.Exception rather than from
 * IciException, so a handler that catches IciException will not catch it.
 */
namespace ici
{
    #region ici.IciException
    public class IciException : System.Exception
    {
        public IciException() : base() { }
        public IciException(string message) : base(message) { }
        public IciException(string message, System.Exception inner) : base(message, inner) { }
    }
    #endregion
    #region ici.IciSinglePointOfControlException
    public class IciSinglePointOfControlException : System.Exception
    {
        public IciSinglePointOfControlException() : base() { }
        public IciSinglePointOfControlException(string message) : base(message) { }
        public IciSinglePointOfControlException(string message, System.Exception inner) : base(message, inner) { }
    }
    #endregion
}
