/*
 * Wraps a list of SimpleItem-derived items and keeps each item's ItemIndex equal to its position.
 * After every insert, remove and move, the shifted items are renumbered. Update and Draw forward
 * to each item in list order. Exceptions from bad indexes are swallowed: lookups return null and
 * edits are skipped.
 */
using System;
using System.Collections.Generic;

namespace Quail2D
{
    public class EncapsulateSimpleList<T> where T : SimpleItem
    {
        //A simple list of SimpleItems.
        protected List<T> ItemList = new List<T>();

        public List<T> Items { get { return ItemList; } }
        public T this[int Index] { get { return GetItem(Index); } }
        public int NumberOfItems { get { return GetNumberOfItems(); } }

        public T GetItem(int Index)
        {
            try
            {
                return ItemList[Index];
            }
            catch
            {
                return null;
            }
        }
        public int GetNumberOfItems()
        {
            return ItemList.Count;
        }
        public void InsertBefore(T Item, int InsertBeforeIndex)
        {
            try
            {
                // Insert runs first, so an out-of-range index throws before any numbering changes.
                // Each item after the new one moves up by one.
                ItemList.Insert(InsertBeforeIndex, Item);
                Item.ItemIndex = InsertBeforeIndex;
                Item.Attach(this);
                for (int i = InsertBeforeIndex + 1; i < ItemList.Count; i++)
                    ItemList[i].ItemIndex++;
            }
            catch
            {
            }
        }
        public void InsertAfter(T Item, int InsertAfterIndex)
        {
            // An InsertAfterIndex of -1 inserts at the front.
            InsertBefore(Item, InsertAfterIndex + 1);
        }
        public void Add(T Item)
        {
            InsertBefore(Item, NumberOfItems);
        }
        public void Remove(int Index)
        {
            try
            {
                ItemList.RemoveAt(Index);
                // Items after the removed one each move down by one; an out-of-range index throws
                // before anything changes.
                for (int i = Index; i < ItemList.Count; i++)
                    ItemList[i].ItemIndex--;
            }
            catch
            {
            }
        }
        public void MoveItem(int OldIndex, int NewIndex)
        {
            try
            {
                // Inserting before removing keeps both indexes valid. Moving 1 to 3 in A,B,C,D,E
                // inserts B at 4 and removes the old B at 1; B is then set to 3, and C and D are
                // renumbered down to 1 and 2.
                ItemList.Insert(OldIndex < NewIndex ? NewIndex + 1 : NewIndex, ItemList[OldIndex]);
                ItemList.RemoveAt(OldIndex < NewIndex ? OldIndex : OldIndex + 1);
                ItemList[NewIndex].ItemIndex = NewIndex;
                if (OldIndex > NewIndex)
                {
                    for (int i = NewIndex + 1; i <= OldIndex; i++)
                        ItemList[i].ItemIndex++;
                }
                else
                {
                    for (int i = OldIndex; i < NewIndex; i++)
                        ItemList[i].ItemIndex--;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Items must not add or remove list entries from their Update or Draw, since changing a
        /// List during foreach throws.
        /// </summary>
        public virtual void Update()
        {
            foreach (T Item in ItemList)
            {
                Item.Update();
            }
        }
        public virtual void Draw(cTransform Transform)
        {
            foreach (T Item in ItemList)
            {
                Item.Draw(Transform);
            }
        }
    }
}
