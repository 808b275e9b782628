/*
 * A growable array whose backing array and Count are public, so its items can be read straight
 * from myInnerArray up to Count.
 */
namespace Common
{
    using System;

    public class ListArray<T>
    {
        public int Count;
        public T[] myInnerArray = new T[7];
        public int Capacity = 7;

        public void Add(T item)
        {
            if (Count == Capacity)
            {
                // Grows to 1.8 times the capacity plus one, truncated: 7 to 13 to 24. After
                // Optimize on an empty list the capacity is 0 and the array null, so the next Add
                // grows it to 1 and skips the copy.
                Capacity = (int)(Capacity * 1.8f + 1);
                T[] newArray = new T[Capacity];
                if (myInnerArray != null)
                {
                    myInnerArray.CopyTo(newArray, 0);
                }
                myInnerArray = newArray;
            }
            myInnerArray[Count++] = item;
        }

        public T this[int index]
        {
            // Indices are checked against the array length, not against Count.
            get { return myInnerArray[index]; }
            set { myInnerArray[index] = value; }
        }

        public void Optimize()
        {
            Capacity = Count;
            if (Capacity == 0)
            {
                myInnerArray = null;
                return;
            }

            T[] newArray = new T[Capacity];
            Array.Copy(myInnerArray, newArray, Count);
            myInnerArray = newArray;
        }

        public void Clear()
        {
            // Old items stay referenced in the array until they are overwritten.
            Count = 0;
        }
    }
}
