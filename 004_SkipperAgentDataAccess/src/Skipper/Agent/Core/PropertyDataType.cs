/*
 * Declares the data types a stored property value can take, including JSON.
 */
using System;

namespace Skipper.Agent.Core
{
    public enum PropertyDataType
    {
        String = 0,
        Boolean = 1,
        Int32 = 2,
        Int64 = 3,
        Json = 4
    }
}
