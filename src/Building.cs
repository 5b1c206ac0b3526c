using System;
using System.Xml;
using CydaRa.Tools;

namespace CydaRa.Core
{
	// A building occupies its cell, stocks what carriers deliver and runs its productions
	public class Building : FSM
	{
		/// <summary>
		/// The values are taken from Thing.State, so a Building state and the matching Thing state
		/// share the same number.
		/// </summary>
		public enum States
		{
			Idle = Thing.State.Idle,
			Busy = Thing.State.Busy
		}

		public enum Events
		{
			Produced
		}

		// the door is the neighbour cell in this direction
		public const MapServer.Direction Door = MapServer.Direction.LowerRight;

		States state = States.Idle;

		public States CurrentState
		{
			get
			{
				return state;
			}
		}

		// the door of a building, as x and y
		public static PropertySet DoorOf(PropertySet building, MapServer ms)
		{
			PropertySet door = new PropertySet();
			// Coordinates are stored boxed as int and must be unboxed as int before the conversion
			// to uint; a direct (uint) cast of the boxed value would throw InvalidCastException.
			door["x"] = (int) ms.GetNeighborX((uint) (int) building["x"], Door);
			door["y"] = (int) ms.GetNeighborY((uint) (int) building["y"], Door);
			return door;
		}

		/// <summary>
		/// The cell is occupied before the first production is tried.
		/// </summary>
		public void OnCreated(PropertySet msg)
		{
			thing.MapServer.Occupy((int) thing["oid"], (uint) (int) thing["x"], (uint) (int) thing["y"]);
			StartProduction();
		}

		// the stock is a count per item type, under the type's name
		public void OnDeliver(PropertySet msg)
		{
			string item = (string) msg["item"];
			// The count for this item type must already be stored as an int.
			thing[item] = (int) thing[item] + 1;
			// A delivery that arrives while Busy is only stocked; Idle_OnEnter tries again once
			// the running production ends.
			if (state == States.Idle)
				StartProduction();
		}

		// the outputs are put on the door
		public void Busy_OnProduced(PropertySet msg)
		{
			Thing.ProductionDesc pd = Thing.Productions[(string) msg["production"]];
			foreach (string type in pd.Outs.Keys)
			{
				for (int i = 0; i < pd.Outs[type]; i++)
				{
					PropertySet props = DoorOf(thing.Properties, thing.MapServer);
					props["playerid"] = thing["playerid"];
					thing.Manager.CreateObject(type, props);
				}
			}
			// The move back to Idle makes FSM.HandleMessage call Idle_OnEnter, which starts the
			// next production straight away.
			state = States.Idle;
		}

		// ready for the next one
		public void Idle_OnEnter(PropertySet msg)
		{
			// This runs only on a change into Idle, so OnDeliver starts production itself when the
			// building is already Idle.
			StartProduction();
		}

		// starts the production of highest priority whose uses are in stock
		void StartProduction()
		{
			// An empty list would split into one empty name, so it is treated as producing
			// nothing.
			if ((string) thing["productions"] == "")
				return;

			Thing.ProductionDesc best = null;
			foreach (string name in ((string) thing["productions"]).Split(','))
			{
				Thing.ProductionDesc pd = Thing.Productions[name];
				bool inStock = true;
				foreach (string type in pd.Ins.Keys)
				{
					if ((int) thing[type] < pd.Ins[type])
						inStock = false;
				}
				// The comparison is strict, so on equal priority the production listed first wins.
				if (inStock && (best == null || pd.Priority > best.Priority))
					best = pd;
			}
			if (best == null)
				return;

			// Uses are taken out when a production starts, not when it ends, so the next start
			// cannot count the same stock twice.
			foreach (string type in best.Ins.Keys)
			{
				thing[type] = (int) thing[type] - best.Ins[type];
			}
			state = States.Busy;
			PropertySet ev = new PropertySet();
			ev["production"] = best.Name;
			// Produced comes back after best.Delay ms and carries the name, which Busy_OnProduced
			// looks up again.
			ProgramEvent(Events.Produced, best.Delay, ev);
		}

		/// <summary>
		/// Only the state is written here; the stock counts are thing properties.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("state", state.ToString());
		}

		public override void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			// Enum.Parse throws when the attribute is missing or names no state.
			state = (States) Enum.Parse(typeof(States), reader.GetAttribute("state"));
		}
	}
}
