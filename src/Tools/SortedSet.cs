using System;
using System.Collections;

namespace CydaRa.Tools
{
	// A set kept in its comparer's order, holding no two equal items
	public class SortedSet
	{
		ArrayList items = new ArrayList();
		IComparer comparer;

		public SortedSet(IComparer comparer)
		{
			this.comparer = comparer;
		}

		public int Count
		{
			get
			{
				return items.Count;
			}
		}

		public object this[int index]
		{
			get
			{
				return items[index];
			}
		}

		public int IndexOf(object o)
		{
			int i = items.BinarySearch(o, comparer);
			return (i < 0) ? -1 : i;
		}

		public bool Contains(object o)
		{
			return IndexOf(o) >= 0;
		}

		public void Add(object o)
		{
			int i = items.BinarySearch(o, comparer);
			if (i < 0)
				items.Insert(~i, o);
		}

		public void Remove(object o)
		{
			int i = IndexOf(o);
			if (i >= 0)
				items.RemoveAt(i);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}
	}

	// A copy of a SortedSet in another comparer's order, keeping equal items
	public class SortedMultiSet
	{
		ArrayList items;

		public SortedMultiSet(SortedSet set, IComparer comparer)
		{
			items = new ArrayList(set.Count);
			for (int i = 0; i < set.Count; i++)
				items.Add(set[i]);
			items.Sort(comparer);
		}

		public object this[int index]
		{
			get
			{
				return items[index];
			}
		}
	}
}
