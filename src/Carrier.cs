using System;
using System.Xml;
using CydaRa.Tools;

namespace CydaRa.Core
{
	// A carrier walks an item from where it lies to the door of the nearest building of its destination
	public class Carrier : FSM
	{
		/// <summary>
		/// The carrier runs one job at a time; a job leaves Idle and ends in Idle.
		/// </summary>
		public enum States
		{
			Idle,
			ToItem,
			ToBuilding
		}

		// how long a request waits while the carrier is busy
		const int PutOffDelay = 1000;

		States state = States.Idle;
		ITask task;

		public States CurrentState
		{
			get
			{
				return state;
			}
		}

		public void Idle_OnCarry(PropertySet msg)
		{
			// The item's oid is kept so ToItem_OnStep can find the item again on arrival.
			thing["item"] = msg["item"];
			Walk(thing.Manager.GetThingProperties((int) msg["item"]));
			state = States.ToItem;
		}

		// asked while busy, it puts the request off
		public void OnCarry(PropertySet msg)
		{
			// This global handler runs only where a state has no Carry handler, so the request
			// keeps coming back every PutOffDelay ms until the carrier is Idle.
			thing.SendSelf(msg, PutOffDelay);
		}

		// at the item, it picks it up and walks to the building
		public void ToItem_OnStep(PropertySet msg)
		{
			// The walk's Step events are sent to this thing, so they arrive here first and are
			// passed on to the task.
			task.HandleMessage(msg);
			if (!task.IsFinished)
				return;

			PropertySet item = thing.Manager.GetThingProperties((int) thing["item"]);
			// A distance of int.MaxValue sets no range limit; the first building returned is used.
			Array buildings = thing.Manager.FindRange((int) thing["playerid"], (string) item["destination"], (int) thing["x"], (int) thing["y"], int.MaxValue);
			if (!IsAt(item) || buildings.Length == 0)
			{
				thing.Debug.WriteLine("Cannot carry item #" + item["oid"]);
				state = States.Idle;
				return;
			}
			// On PickedUp the item marks itself for deletion.
			ProgramExternalEvent("PickedUp", (int) item["oid"]);
			thing["load"] = item["type"];
			// The building's oid is kept so its door can be worked out again on arrival.
			thing["building"] = (int) buildings.GetValue(0);
			Walk(Building.DoorOf(thing.Manager.GetThingProperties((int) thing["building"]), thing.MapServer));
			state = States.ToBuilding;
		}

		// at the door, it delivers its load
		public void ToBuilding_OnStep(PropertySet msg)
		{
			task.HandleMessage(msg);
			if (!task.IsFinished)
				return;

			if (IsAt(Building.DoorOf(thing.Manager.GetThingProperties((int) thing["building"]), thing.MapServer)))
			{
				PropertySet ev = new PropertySet();
				ev["item"] = thing["load"];
				ProgramExternalEvent("Deliver", (int) thing["building"], ev);
			}
			else
			{
				thing.Debug.WriteLine("Cannot reach building #" + thing["building"]);
			}
			// The load is dropped even when the door was not reached.
			thing.Properties.Remove("load");
			state = States.Idle;
		}

		void Walk(PropertySet to)
		{
			task = thing.CreateTask(typeof(MoveTask).FullName);
			task.Start(to);
		}

		bool IsAt(PropertySet cell)
		{
			return (int) thing["x"] == (int) cell["x"] && (int) thing["y"] == (int) cell["y"];
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("state", state.ToString());
			if (task != null)
			{
				writer.WriteStartElement("task");
				task.WriteXml(writer);
				writer.WriteEndElement();
			}
		}

		public override void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			state = (States) Enum.Parse(typeof(States), reader.GetAttribute("state"));
			// A task element is there only when a task existed at save time.
			if (reader.ReadToFollowing("task"))
			{
				task = thing.CreateTask(typeof(MoveTask).FullName);
				task.ReadXml(reader.ReadSubtree());
			}
		}
	}
}
