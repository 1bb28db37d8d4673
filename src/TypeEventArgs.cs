/*
 * Event data carrying one Type, fixed at construction.
 */
using System;

namespace Zalsabex.ObjectLounge
{
    public class TypeEventArgs :EventArgs
    {
        public TypeEventArgs (Type type)
	    {
            Type = type;
	    }

        public Type Type { get; private set; }

    }
}
