/*
 * Presents an array as a read-only list through both the non-generic and generic collection
 * interfaces, all implemented explicitly, so they are reached only through an interface reference.
 * Reads, counts, searches, copies and enumeration go straight to the array. Every member that
 * would add, remove, clear or set an element throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Interop
{
    internal sealed class ReadOnlyArrayWrapper<T0> : ICollection, IEnumerable, IList, IReadOnlyCollection<T0>, IReadOnlyList<T0>, ICollection<T0>, IEnumerable<T0>, IList<T0>
    {
        /// <summary>
        /// Held by reference, not copied, so later changes the caller makes to the array show
        /// through this wrapper.
        /// </summary>
        private readonly T0[] _items;

        public ReadOnlyArrayWrapper(T0[] items) => _items = items;

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        int ICollection.Count => _items.Length;
        bool ICollection.IsSynchronized => false;
        /// <summary>
        /// The wrapper itself serves as the lock object, and IsSynchronized reports that access is
        /// not synchronized.
        /// </summary>
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        object IList.this[int index]
        {
            // The array checks the bounds, so an index outside 0 to Length minus one throws
            // IndexOutOfRangeException.
            get => _items[index];
            set => throw new NotSupportedException();
        }

        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;
        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        /// <summary>
        /// Searches use the array's own IList implementation and so its default equality for the
        /// element type.
        /// </summary>
        bool IList.Contains(object? value) => ((IList)_items).Contains(value);
        int IList.IndexOf(object? value) => ((IList)_items).IndexOf(value);
        void IList.Insert(int index, object? value) => throw new NotSupportedException();
        void IList.Remove(object? value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();

        IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => ((IEnumerable<T0>)_items).GetEnumerator();

        int IReadOnlyCollection<T0>.Count => _items.Length;
        T0 IReadOnlyList<T0>.this[int index] => _items[index];

        int ICollection<T0>.Count => _items.Length;
        bool ICollection<T0>.IsReadOnly => true;
        void ICollection<T0>.Add(T0 item) => throw new NotSupportedException();
        void ICollection<T0>.Clear() => throw new NotSupportedException();
        bool ICollection<T0>.Contains(T0 item) => ((ICollection<T0>)_items).Contains(item);
        void ICollection<T0>.CopyTo(T0[] array, int arrayIndex) => ((ICollection<T0>)_items).CopyTo(array, arrayIndex);
        bool ICollection<T0>.Remove(T0 item) => throw new NotSupportedException();

        T0 IList<T0>.this[int index]
        {
            get => _items[index];
            set => throw new NotSupportedException();
        }

        int IList<T0>.IndexOf(T0 item) => ((IList<T0>)_items).IndexOf(item);
        void IList<T0>.Insert(int index, T0 item) => throw new NotSupportedException();
        void IList<T0>.RemoveAt(int index) => throw new NotSupportedException();
    }
}
