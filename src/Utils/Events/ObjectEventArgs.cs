using System;

namespace DiagramCreator.Utils.Events
{
    /// <summary>
    /// Event data carrying one value of type T.
    /// </summary>
    public class ObjectEventArgs<T>:EventArgs
    {
        public T Argument { get; set; }
        /// <summary>
        /// Argument starts as default(T) until a caller sets it.
        /// </summary>
        public ObjectEventArgs()
        { }
    }
}
