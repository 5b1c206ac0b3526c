/*
 * Holds a square map of cells that wraps at every edge, generates random terrain for it, answers
 * land and occupancy queries, finds paths, and saves or loads itself as XML. Generate (or ReadXml)
 * must run before any other query, since the cell array is unset until then. Generate adds random
 * raised or sunken cones to a temporary height grid, rescales it to 0..maxHeight, and buckets each
 * height into a heightFactor that GetLand reads back as a LandType. GetPath searches over the six
 * neighbours given by GetNeighborX/GetNeighborY, and IsWalkable rejects cells marked by Occupy or
 * lying on snow or water.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace CydaRa.Core
{
	public class MapServer : IXmlSerializable
	{
		/// <summary>
		/// GetLand matches heightFactor against these numeric values, so 0 to 3 must stay aligned
		/// with the buckets set in Generate: water lowest, then grass, mountain, snow.
		/// </summary>
		public enum LandType : uint
		{
			Water = 0,
			Snow = 3,
			Grass = 1,
			Mountain = 2
		}

		public enum PathMode : uint
		{
			Normal = 0
		}

		/// <summary>
		/// Per GetNeighborX/Y the offsets in (x, y) are UpperLeft (-1,-1), UpperRight (0,-1), Right
		/// (+1,0), LowerRight (+1,+1), LowerLeft (0,+1), Left (-1,0).
		/// </summary>
		public enum Direction : int {
			Right = 2,
			LowerLeft = 4,
			Left = 5,
			UpperLeft = 0,
			UpperRight = 1,
			LowerRight = 3
		}

		/// <summary>
		/// height ends in 0..maxHeight after generation; heightFactor is the 0..3 land bucket;
		/// occupied is 0 for a free cell, otherwise the occupant's id; landFactor is only copied to
		/// and from XML here.
		/// </summary>
		struct cell {
			public uint height;
			public uint heightFactor;
			public uint landFactor;
			public int occupied;
		}
		
		/// <summary>
		/// Indexed [x, y], both in 0..mapsize-1.
		/// </summary>
		cell[,] cellMap;
		uint mapsize;

		
		public MapServer ()
		{

		}

		public uint MapSize {
			get {
				return mapsize;
			}
		}
		
		/** Map Generation **/
		public void Generate(uint size, short maxHeight, short numberOfMountains)
		{
			Console.Write("Generating random map ...");

			mapsize = size;
			// Allocating cell structs and ints already yields zeros; the loops that follow only
			// make it explicit.
			cellMap = new cell[mapsize, mapsize];
			for (uint i = 0; i < mapsize; i++) {
				for (uint j = 0; j < mapsize; j++) {
					cellMap[i, j].occupied = 0;
				}
			}

			Console.Write (".");
			// Signed ints are used because subtracted cones can push heights below zero before
			// NormalizeMap shifts them up.
			int[,] heightMap = new int[mapsize, mapsize];
			for (uint i = 0; i < mapsize; i++) {
				for (uint j = 0; j < mapsize; j++) {
					heightMap[i, j] = 0;
				}
			}
		
			Console.Write (".");
			IncreaseMap(heightMap, maxHeight, numberOfMountains);

			Console.Write (".");
			NormalizeMap(heightMap, maxHeight);

			Console.Write (".");
			for (uint i = 0; i < mapsize; i++) {
				for (uint j = 0; j < mapsize; j++) {
               				cellMap[i, j].height = (uint)heightMap[i, j];
        			}
			}

			Console.Write (".");
			for (uint i = 0; i < mapsize; i++) {
				for (uint j = 0; j < mapsize; j++) {
					// Bucketing example with maxHeight 100: heights below 15 become 0 (water),
					// below 70 become 1 (grass), below 90 become 2 (mountain), and 90 to 100
					// become 3 (snow).
					if (cellMap[i, j].height < maxHeight * 0.15)
                        			cellMap[i, j].heightFactor = 0; 
					else if (cellMap[i, j].height < maxHeight * 0.7)
                        			cellMap[i, j].heightFactor = 1;
                			else if (cellMap[i, j].height < maxHeight * 0.9)
                        			cellMap[i, j].heightFactor = 2;
                			else 
                        			cellMap[i, j].heightFactor = 3; 
                		}
			}
			
			Console.WriteLine(" done");
		}

		/// <summary>
		/// Each mountain's height is maxHeight divided by (i/150)+1 with integer division, so
		/// mountains 0-149 get full height, 150-299 half, 300-449 a third; e.g. maxHeight 100 at
		/// i=300 gives 33.
		/// </summary>
		private void IncreaseMap(int[,] heightMap, short maxHeight, short numberOfMountains)
		{
        		int mountain_i, mountain_j, mountain_height;
		       	Random random = new Random();

		        for (short i = 0; i < numberOfMountains; i++) {
               			mountain_height = maxHeight / ((i/150)+1);
               			// Next(0,2) returns 0 or 1, so the factor is +1 or -1, picking a raised or
               			// sunken cone at random.
               			mountain_height *= 1-2*random.Next(0,2);   //substract the mountain if mountain_height<0
               			mountain_i = random.Next((int)mapsize);  //random i and j for the center of the mountain
               			mountain_j = random.Next((int)mapsize);
               			IncreaseCone(heightMap, mountain_i, mountain_j, mountain_height);
        		}
		
		}
	
		/// <summary>
		/// Adds a hexagonal pyramid of radius d=|max| centred on (row, col): each cell within d-1
		/// neighbour steps gets sign·(d − steps). For d=3 the first-index offsets -2..+2 get strips
		/// starting at col-2, col-2, col-2, col-1, col of lengths 3, 4, 5, 4, 3, peaking at 3 on
		/// the centre.
		/// </summary>
		private void IncreaseCone(int[,] heightMap, int row, int col, int max)
		{
        		int d = max < 0 ? - max : max;

        		// The upper half runs from d-1 rows above the centre down to the centre row, with
        		// strips all starting d-1 columns left and growing one plateau level per row.
        		int m = row + 1 - d;  /* row */
			int n = col + 1 - d;  /* column */
        		int line = 1;
			while(m <= row)
                	{
                        	IncreaseLine(heightMap, m, n, line, max);
                        	m++;
                        	line++;
                	}
                	// The lower half starts one column further right each row and shrinks back
                	// down to plateau 1.
                	m = row + 1;
              		n = col + 2 - d;
                	int line2 = d - 1;
                	while(line2 > 0)
                	{
                        	IncreaseLine(heightMap, m, n, line2, max);
                        	n++;
                        	line2--;
                        	m++;
                	}

		}
	
		/// <summary>
		/// Adds along one row, starting at col, a rising ramp 1..line-1, then |max|+1-line cells of
		/// value line, then a falling ramp line-1..1, all times the sign of max; a strip spans
		/// |max|+line-1 cells.
		/// </summary>
		private void IncreaseLine(int[,] heightMap, int row, int col, int line, int max)
		{
        		int abs_max = max < 0 ? - max : max;
        		int sign = max < 0 ? - 1 : 1;

        		/* going left, (line-1)/line */

        		int n = col;

        		for(int col2 = 1; col2 < line; col2++)
        		{
                		// Adding 3·mapsize before the modulo wraps negative indices into range,
                		// which holds for offsets down to -3·mapsize.
                		heightMap[(row + 3*mapsize) % mapsize, (n + 3*mapsize) % mapsize]+= col2 * sign;
                		n++;
        		}

        		for(int col2 = 0; col2 < abs_max + 1 - line; col2++)
        		{
                		heightMap[(row + 3*mapsize) % mapsize, (n + 3*mapsize) % mapsize]+= line * sign;
                		n++;
        		}

        		for(int col2 = line - 1; col2 > 0; col2--)
        		{
                		heightMap[(row + 3*mapsize) % mapsize, (n + 3*mapsize) % mapsize]+= col2 * sign;
                		n++;
        		}
		}

		/// <summary>
		/// Linearly rescales so the lowest value becomes 0 and the highest maxHeight, truncating;
		/// e.g. min -20, max 80, maxHeight 100: 30 shifts to 50 and maps to 100·50/100 = 50.
		/// </summary>
		private void NormalizeMap(int[,] heightMap, short maxHeight)
		{
        		int max = int.MinValue;
        		int min = int.MaxValue;

        		foreach (int elem in heightMap)
        		{
                		max = (elem <= max) ? max : elem;
                		min = (elem >= min) ? min : elem;
        		}
        		max -= min;
        		for (uint i = 0; i < mapsize; i++) {
				for (uint j = 0; j < mapsize; j++) {
                			heightMap[i, j]-= min;
                			heightMap[i, j] = (int)((float)maxHeight * heightMap[i, j] / max);
				}
        		}

		}
		
		/// <summary>
		/// A heightFactor outside 0..3 falls through the switch and reads as Snow.
		/// </summary>
		public LandType GetLand(uint x, uint y)
		{
			LandType lt = LandType.Snow;
			switch (cellMap[x,y].heightFactor) {
				case (uint)LandType.Water:
					lt = LandType.Water;
					break;
				case (uint)LandType.Grass:
					lt = LandType.Grass;
					break;
				case (uint)LandType.Mountain:
					lt = LandType.Mountain;
					break;
				case (uint)LandType.Snow:
					lt = LandType.Snow;
					break;
			}
			return lt;
		}
		
		/** Map navigation **/
		public uint GetNeighborX(uint x, Direction d)
		{
			uint res = x;

			switch (d)
			{
				case Direction.UpperLeft:
					res = (x != 0) ? x - 1 : (x + MapSize) - 1;
					break;

				case Direction.Right:
					res = x + 1;
					if (res == MapSize)
						res = 0;
					break;

				case Direction.LowerRight:
					res = x + 1;
					if (res == MapSize)
						res = 0;
					break;

				case Direction.Left:
					res = (x != 0) ? x - 1 : (x + MapSize) - 1;
					break;
			}
			return res;
		}

		/// <summary>
		/// Upper directions step y down and lower directions step y up, with the same wrap as
		/// GetNeighborX; Left and Right return y unchanged.
		/// </summary>
		public uint GetNeighborY(uint y,Direction d)
		{
			uint res = y;

			switch (d)
			{
				case Direction.UpperLeft:
					res = (y != 0) ? y - 1 : (y + MapSize) - 1;
					break;

				case Direction.UpperRight:
					res = (y != 0) ? y - 1 : (y + MapSize) - 1;
					break;

				case Direction.LowerRight:
					res = y + 1;
					if (res == MapSize)
						res = 0;
					break;

				case Direction.LowerLeft:
					res = y + 1;
					if (res == MapSize)
						res = 0;
					break;
			}
			return res;
		}

		/// <summary>
		/// A search node: cost is the step count from the start, heuristic is fixed at construction
		/// toward the destination, and prev links back toward the start for rebuilding the path.
		/// </summary>
		private class PathNode {
			public uint cx, cy;
			public PathNode prev;

			double heuristic = 0;
			double cost = 0;

			public PathNode(uint x, uint y, double c, uint dx, uint dy)
			{
				cx = x;
				cy = y;
				cost = c;
				heuristic = ComputeHeuristic(x, y, dx, dy);
			}

			public double Heuristic { get { return heuristic; } }
			public double Cost { get { return cost; } }
			public double TotalCost { get { return heuristic + cost; } }
			
			public override string ToString()
			{
				return "cx:"+cx+",cy:"+cy+",cost:"+cost+",heu:"+heuristic; 
			}		
		}

		/// <summary>
		/// Orders nodes by TotalCost ascending, with nulls first.
		/// </summary>
		private class CostComparer : IComparer {
			public int Compare(object x, object y)
			{
				PathNode xn = (PathNode) x;
				PathNode yn = (PathNode) y;
				
				if (xn == null) {
					if (yn == null)
						return 0;
					return -1;
				}
				if (yn == null)
					return 1;
				
				if (xn.TotalCost < yn.TotalCost)
					return -1;
				
				if (xn.TotalCost == yn.TotalCost)
					return 0;
				
				return 1;
			}
		}
		
		/// <summary>
		/// Orders by cx then cy, so sets built with it treat two nodes on the same cell as equal
		/// whatever their costs.
		/// </summary>
		private class PositionComparer : IComparer {
			public int Compare(object x, object y)
			{
				PathNode xn = (PathNode) x;
				PathNode yn = (PathNode) y;
				
				if (xn == null) {
					if (yn == null)
						return 0;
					return -1;
				}
				if (yn == null)
					return 1;

				if (xn.cx < yn.cx)
					return -1;
				if (xn.cx > yn.cx)
					return 1;
				if (xn.cy < yn.cy)
					return -1;
				if (xn.cy > yn.cy)
					return 1;
				return 0;
			}
		}		
		
		public static double ComputeHeuristic(uint sx, uint sy, uint dx, uint dy)
		{
			// Each unsigned difference wraps when negative, so each of the two pairs yields the
			// true gap and a huge value; the result is the smaller of the x and y gaps, ignoring
			// map wrap. Example: (2,7) to (5,3) gives min(3,4) = 3.
			return Math.Min(Math.Min(Math.Abs((long)(sx - dx)), Math.Abs((long)(sy - dy))), Math.Min(Math.Abs((long)(dx - sx)), Math.Abs((long)(dy - sy))));
		}


		/// <summary>
		/// Grass and mountain cells are walkable when free; occupied, snow and water cells are not.
		/// </summary>
		public bool IsWalkable(uint x, uint y)
		{
			cell c = cellMap[x, y];
			
			// it it's occupied
			if (c.occupied != 0)
				return false;
			
			// if it's snow or water
			LandType l = GetLand(x, y);
			if (l == LandType.Snow || l == LandType.Water)
				return false;
				
			// otherwise it's ok !
			return true;
		}
		
		/// <summary>
		/// A* search returning a linked list from the start cell to the destination, with only the
		/// last element flagged AtDestination. It returns null when start equals destination or
		/// when the open set empties first. The start cell is never tested with IsWalkable, but the
		/// destination must pass it, so an occupied destination gives null.
		/// </summary>
		public Path GetPath(uint sx, uint sy, uint dx, uint dy)
		{
			if (sx == dx && sy == dy)
				return null;

			Path path = null;
			
			CydaRa.Tools.SortedSet open   = new CydaRa.Tools.SortedSet(new PositionComparer());
			CydaRa.Tools.SortedSet closed = new CydaRa.Tools.SortedSet(new PositionComparer());

			PathNode pn = new PathNode(sx, sy, 0, dx, dy);
			pn.cx = sx;
			pn.cy = sy;
			open.Add(pn);
			PathNode n = pn;
			
			while (open.Count != 0)
			{
				// Builds a cost-ordered view of the open set on each iteration and expands its
				// first element, the lowest TotalCost.
				CydaRa.Tools.SortedMultiSet ptn = new CydaRa.Tools.SortedMultiSet(open, new CostComparer());
				n = (PathNode) ptn[0]; // first thing in open
				if (n.cx == dx && n.cy == dy)
					break;

				List<PathNode> neigh = new List<PathNode>();

				// check for the six neighbor cells
				uint cx = GetNeighborX(n.cx, Direction.UpperLeft), cy = GetNeighborY(n.cy, Direction.UpperLeft);
				if (IsWalkable(cx, cy))
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));

				cx = GetNeighborX(n.cx, Direction.UpperRight); cy = GetNeighborY(n.cy, Direction.UpperRight);
				if (IsWalkable(cx, cy)) 
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));

				cx = GetNeighborX(n.cx, Direction.Right); cy = GetNeighborY(n.cy, Direction.Right);
				if (IsWalkable(cx, cy))
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));
	
				cx = GetNeighborX(n.cx, Direction.LowerRight); cy = GetNeighborY(n.cy, Direction.LowerRight);
				if (IsWalkable(cx, cy))
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));
			
				cx = GetNeighborX(n.cx, Direction.LowerLeft); cy = GetNeighborY(n.cy, Direction.LowerLeft);
				if (IsWalkable(cx, cy))
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));
				
				cx = GetNeighborX(n.cx, Direction.Left); cy = GetNeighborY(n.cy, Direction.Left);
				if (IsWalkable(cx, cy))
					neigh.Add(new PathNode(cx, cy, n.Cost + 1, dx, dy));

				foreach (PathNode pnn in neigh)
				{
					// Nodes already expanded are skipped; a cell already in open is replaced only
					// when reached more cheaply, and since the heuristic depends only on position
					// this compares step counts.
					if (closed.Contains(pnn))
						continue;
						
					else if (open.Contains(pnn))
					{
						int i = open.IndexOf(pnn);
						PathNode ppn = (PathNode) open[i];
						if (ppn.TotalCost > pnn.TotalCost)
						{
							open.RemoveAt(i);
							pnn.prev = n;
							open.Add(pnn);
						}							
					}
					else 
					{
						pnn.prev = n;
						open.Add(pnn);
					}						
				}
				
				// at the end, remove the node and add it to the closed set
				open.Remove(n);
				closed.Add(n);
			}
			
			// If the loop ended by emptying open, n is the last expanded node, not the
			// destination, and path stays null.
			if (n.cx == dx && n.cy == dy)
			{
				bool dest = true;
				// Walking prev from the destination back to the start and prepending each cell
				// yields the list in start-to-destination order.
				do {
					Path t = path;
					path = new Path();
					path.x = n.cx;
					path.y = n.cy;
					path.AtDestination = dest;
					if (dest)
						dest = false;
					path.next = t;
					n = n.prev;
				} while (n != null);
			}
			
			return path;
		}


		/// <summary>
		/// Id 0 is refused because 0 marks a free cell.
		/// </summary>
		public void Occupy(int oid, uint x, uint y)
		{
			if (oid == 0)
				throw new ApplicationException("Oid should not be zero");

			cellMap[x, y].occupied = oid;
		}

		/// <summary>
		/// Clears the cell whatever id occupies it; oid is not checked.
		/// </summary>
		public void Leave(int oid, uint x, uint y)
		{
			cellMap[x, y].occupied = 0;
		}

		public bool IsOccupied(uint x, uint y)
		{
			return (cellMap[x, y].occupied != 0);
		}


	#region Saving/Loading
		/// <summary>
		/// Writes a "map" element with a size attribute and one "cell" child per cell, carrying its
		/// coordinates and all four fields, occupancy included.
		/// </summary>
		public void WriteXml (XmlWriter writer) {
			writer.WriteStartElement("map");
			writer.WriteAttributeString("size", Convert.ToString(mapsize));
			for (int i=0; i<mapsize; i++)
				for (int j=0; j<mapsize; j++) {
					writer.WriteStartElement("cell");
					writer.WriteAttributeString("x", Convert.ToString(i));
					writer.WriteAttributeString("y", Convert.ToString(j));
					writer.WriteAttributeString("height", Convert.ToString(cellMap[i,j].height));
					writer.WriteAttributeString("heightFactor", Convert.ToString(cellMap[i,j].heightFactor));
					writer.WriteAttributeString("landFactor", Convert.ToString(cellMap[i,j].landFactor));
					writer.WriteAttributeString("occupied", Convert.ToString(cellMap[i,j].occupied));
					writer.WriteEndElement();
				}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reallocates a zeroed grid from the size attribute and fills each listed cell, so
		/// unlisted cells stay zero and coordinates at or above size throw on indexing.
		/// </summary>
		public void ReadXml (XmlReader reader) {
			reader.ReadToFollowing("map");
			mapsize = Convert.ToUInt32(reader.GetAttribute("size"));
			cellMap = new cell[mapsize, mapsize];
			while (reader.ReadToFollowing("cell")) {
				uint i = Convert.ToUInt32(reader.GetAttribute("x"));
				uint j = Convert.ToUInt32(reader.GetAttribute("y"));
				cellMap[i,j].height = Convert.ToUInt32(reader.GetAttribute("height"));
				cellMap[i,j].heightFactor = Convert.ToUInt32(reader.GetAttribute("heightFactor"));
				cellMap[i,j].landFactor = Convert.ToUInt32(reader.GetAttribute("landFactor"));
				cellMap[i,j].occupied = Convert.ToInt32(reader.GetAttribute("occupied"));
			}
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}		
	#endregion
	}
}
