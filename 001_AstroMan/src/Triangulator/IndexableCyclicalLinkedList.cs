/*
 * Wraps a linked list so that integer positions resolve cyclically to nodes, with each lookup
 * walking forward from the first node.
 */
using System;
using System.Collections.Generic;

namespace Triangulator {
    class IndexableCyclicalLinkedList<T> : LinkedList<T> {

        public LinkedListNode<T> this[int index] {
            get {
                // Negative indices count back from the end, so with Count 5, -1 becomes 4.
                while (index < 0) {
                    index = Count + index;
                }
                // Indices past the end wrap around, so 7 becomes 2 when Count is 5.
                if (index >= Count) {
                    index %= Count;
                }

                LinkedListNode<T> ret = First;
                for (int i = 0; i < index; ++i) {
                    ret = ret.Next;
                }
                return ret;
            }
        }

        public void RemoveAt(int index) {
            this.Remove(this[index]);
        }

        public int IndexOf(T item) {
            for (int i = 0; i < Count; ++i) {
                if (this[i].Value.Equals(item)) {
                    return i;
                }
            }
            return -1;
        }

    }
}
