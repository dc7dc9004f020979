/*
 * Presents one value as a read-only list whose count is always 1, through explicit implementations
 * of the non-generic and generic collection interfaces. Every indexer accepts only index 0 and
 * throws IndexOutOfRangeException for any other index. Searches compare against the value with
 * EqualityComparer<T0>.Default, so IndexOf yields 0 or -1. Enumeration goes through a nested
 * enumerator that yields the value once, and every mutating member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Interop
{
    internal sealed class SingleItemList<T0> : ICollection, IEnumerable, IList, IReadOnlyCollection<T0>, IReadOnlyList<T0>, ICollection<T0>, IEnumerable<T0>, IList<T0>
    {
        private readonly T0 _item;

        public SingleItemList(T0 item) => _item = item;

        IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(_item);

        int ICollection.Count => 1;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        /// <summary>
        /// Writes the value into the one slot at index; the target array's own checks apply to the
        /// index and the element type.
        /// </summary>
        void ICollection.CopyTo(Array array, int index) => array.SetValue(_item, index);

        object IList.this[int index]
        {
            get
            {
                if (index != 0)
                {
                    throw new IndexOutOfRangeException();
                }
                return _item;
            }
            set => throw new NotSupportedException();
        }

        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;
        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        /// <summary>
        /// Compares with the default equality comparer for T0; for example, a list holding 5
        /// answers true for 5 and false for 6.
        /// </summary>
        bool IList.Contains(object? value) => EqualityComparer<T0>.Default.Equals(_item, (T0)value!);
        int IList.IndexOf(object? value) => EqualityComparer<T0>.Default.Equals(_item, (T0)value!) ? 0 : -1;
        void IList.Insert(int index, object? value) => throw new NotSupportedException();
        void IList.Remove(object? value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();

        IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => new SingleItemEnumerator(_item);

        int IReadOnlyCollection<T0>.Count => 1;
        T0 IReadOnlyList<T0>.this[int index]
        {
            get
            {
                if (index != 0)
                {
                    throw new IndexOutOfRangeException();
                }
                return _item;
            }
        }

        int ICollection<T0>.Count => 1;
        bool ICollection<T0>.IsReadOnly => true;
        void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();
        void ICollection<T0>.Clear() => throw new NotSupportedException();
        bool ICollection<T0>.Contains(T0 item) => EqualityComparer<T0>.Default.Equals(_item, item);
        /// <summary>
        /// Copies the value into array at arrayIndex, filling exactly one slot.
        /// </summary>
        void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => array[arrayIndex] = _item;
        bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();

        T0 IList<T0>.this[int index]
        {
            get
            {
                if (index != 0)
                {
                    throw new IndexOutOfRangeException();
                }
                return _item;
            }
            set => throw new NotSupportedException();
        }

        int IList<T0>.IndexOf(T0 item) => EqualityComparer<T0>.Default.Equals(_item, item) ? 0 : -1;
        void IList<T0>.Insert(int index, T0 item) => throw new NotSupportedException();
        void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();

        /// <summary>
        /// Yields the value once. The first MoveNext returns true, and every later call returns
        /// false until Reset clears the flag. Current returns the value whatever state the
        /// enumerator is in.
        /// </summary>
        private sealed class SingleItemEnumerator : IDisposable, IEnumerator, IEnumerator<T0>
        {
            private readonly T0 _item;
            private bool _moved;

            public SingleItemEnumerator(T0 item) => _item = item;

            object IEnumerator.Current => _item;
            T0 IEnumerator<T0>.Current => _item;
            bool IEnumerator.MoveNext()
            {
                if (!_moved)
                {
                    // Sets the flag and returns true in one step, because the assignment
                    // expression takes the assigned value, true.
                    return _moved = true;
                }
                return false;
            }
            void IEnumerator.Reset() => _moved = false;
            /// <summary>
            /// Holds no resources, so disposing does nothing.
            /// </summary>
            void IDisposable.Dispose() { }
        }
    }
}
