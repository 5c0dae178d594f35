using System;

namespace DiagramCreator.Utils.Events
{
    /// <summary>
    /// Generic parameter named Type shadows System.Type inside this class.
    /// </summary>
    public class ObjectEventArgs<Type>:EventArgs
    {
        public Type Argument { get; set; }
        /// <summary>
        /// Argument starts as default(Type) until a caller sets it.
        /// </summary>
        public ObjectEventArgs()
        { }
    }
}
