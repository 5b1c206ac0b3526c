using System;
using System.Collections.Generic;

namespace CydaRa.Tools
{
	// The cells of things by oid, on a hexagonal map that wraps at its edges;
	// a size of 0 (the map is not read yet) does not wrap
	public class SpaceIndex
	{
		int width;
		int height;
		Dictionary<int, int[]> cells = new Dictionary<int, int[]>();

		public SpaceIndex(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public void Add(int oid, int x, int y)
		{
			cells.Add(oid, new int[] { x, y });
		}

		public void Move(int oid, int x, int y)
		{
			cells[oid] = new int[] { x, y };
		}

		public void Remove(int oid)
		{
			cells.Remove(oid);
		}

		public bool Contains(int oid)
		{
			return cells.ContainsKey(oid);
		}

		// the oids within maxdist steps of x, y, nearest first
		public Array FindRange(int x, int y, int maxdist)
		{
			List<int> found = new List<int>();
			List<int> dists = new List<int>();
			foreach (KeyValuePair<int, int[]> kv in cells)
			{
				int d = Distance(x, y, kv.Value[0], kv.Value[1]);
				if (d > maxdist)
					continue;
				int i = dists.Count;
				while (i > 0 && dists[i - 1] > d)
					i--;
				dists.Insert(i, d);
				found.Insert(i, kv.Key);
			}
			return found.ToArray();
		}

		// steps between two cells; the six neighbours of x, y are x+-1, y; x, y+-1; x+1, y+1 and x-1, y-1
		int Distance(int x1, int y1, int x2, int y2)
		{
			int best = int.MaxValue;
			foreach (int dx in Offsets(x2 - x1, width))
			{
				foreach (int dy in Offsets(y2 - y1, height))
				{
					int d = (dx * dy > 0) ? Math.Max(Math.Abs(dx), Math.Abs(dy)) : Math.Abs(dx) + Math.Abs(dy);
					best = Math.Min(best, d);
				}
			}
			return best;
		}

		// the ways to go d cells along a side of that size
		static int[] Offsets(int d, int size)
		{
			if (size == 0)
				return new int[] { d };
			d = ((d % size) + size) % size;
			return new int[] { d, d - size };
		}
	}
}
