/*
 * Items live in a fixed array with a start index and a count, and logical index i maps to slot
 * (start + i) % capacity, so the front can move in either direction without copying. For example,
 * with capacity 3, pushing a, b and c leaves start at 0 with c in front and a at the back. A
 * fourth push d moves start to slot 2 and overwrites a, leaving front d and back b. With a
 * capacity of zero, PushFront divides by zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CalnoNor
{
    /// <summary>
    /// Fixed-capacity ring buffer. Index 0 is the front (the newest item after PushFront); pushing
    /// onto a full buffer drops the item at the other end.
    /// </summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] buffer;
        private int start;
        private int size;

        public CircularBuffer(int capacity)
        {
            buffer = new T[capacity];
        }

        public int Capacity => buffer.Length;
        public int Size => size;

        public T this[int index]
        {
            get
            {
                // Checked against size, not capacity, so slots that are allocated but unused
                // cannot be read or written.
                if (index < 0 || index >= size)
                    throw new IndexOutOfRangeException($"Index {index} is outside a buffer of size {size}");
                return buffer[(start + index) % buffer.Length];
            }
            set
            {
                if (index < 0 || index >= size)
                    throw new IndexOutOfRangeException($"Index {index} is outside a buffer of size {size}");
                buffer[(start + index) % buffer.Length] = value;
            }
        }

        public T Front() => this[0];
        public T Back() => this[size - 1];

        public void PushFront(T item)
        {
            // Adding the length before subtracting keeps the value non-negative, because C#'s %
            // keeps the sign of the left operand. From start 0 with capacity 3, this gives 2.
            start = (start + buffer.Length - 1) % buffer.Length;
            buffer[start] = item;
            if (size < buffer.Length)
                size++;
        }

        public void PopFront()
        {
            if (size == 0)
                throw new InvalidOperationException("Cannot pop from an empty buffer");
            // Resetting the vacated slot to default means the buffer no longer holds a reference
            // to the removed item.
            buffer[start] = default;
            start = (start + 1) % buffer.Length;
            size--;
        }

        public void PopBack()
        {
            if (size == 0)
                throw new InvalidOperationException("Cannot pop from an empty buffer");
            // Size is decremented first, so (start + size) then addresses the last item.
            size--;
            buffer[(start + size) % buffer.Length] = default;
        }

        public void Clear()
        {
            Array.Clear(buffer);
            start = 0;
            size = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Items are yielded from front to back. A change to the buffer during enumeration is
            // not detected.
            for (int i = 0; i < size; i++)
                yield return buffer[(start + i) % buffer.Length];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
