/*
 * Wraps any integer index into range before reading or writing the list; with five items, index 7
 * gives item 2 and index -1 gives item 4.
 */
using System.Collections.Generic;

namespace Triangulator
{
  internal class CyclicalList<T> : List<T>
  {
    public new T this[int index]
    {
      get
      {
        while (index < 0)
        {
          index = Count + index;
        }

        if (index >= Count)
        {
          index = index % Count;
        }

        return base[index];
      }
      set
      {
        while (index < 0)
        {
          index = Count + index;
        }

        if (index >= Count)
        {
          index = index % Count;
        }

        base[index] = value;
      }
    }

    public CyclicalList() { }
    public CyclicalList(IEnumerable<T> collection) : base(collection) { }

    public new void RemoveAt(int index)
    {
      // Looks up the item at the wrapped index, then removes it by value through List.Remove.
      Remove(this[index]);
    }
  }
}
