using System;
using System.Buffers;
using OscCore;
using OscCore.LowLevel;

namespace OscCore
{
    public interface IOscMessage
    {
        string Address { get; }
        int Count { get; }
        Uri Origin { get; }
        OscTimeTag? Timestamp { get; }
    }

    public struct OscArgument
    {
        /// <summary>
        /// For writing. The number of data bytes this argument occupies in the raw data buffer.
        /// For reading it is the byte position of the next argument in the raw data buffer.
        /// </summary>
        public int Position;
        /// <summary>
        /// True if argument is an array.
        /// </summary>
        public bool IsArray;
        /// <summary>
        /// The type of the element described by this argument.<br/>
        /// OscTokens are part of the OSC specification, they are
        /// constants that uniquely identify each OSC type.
        /// </summary>
        public OscToken Type;
        /// <summary>
        /// An array of OscArguments detailing the types of individual
        /// elements of the array if <see cref="IsArray"/> is set as <c>true</c>.
        /// </summary>
        public OscArgument[] Array;
    }
}
