/*
 * An event payload that carries no data beyond its EventArgs base.
 */
using System;
using Meltavex.Utilities;


namespace Meltavex.Utilities
{
    public class UpdatedVersionEventArgs : EventArgs
    {
        public UpdatedVersionEventArgs() : base() {}
        
    }
}
