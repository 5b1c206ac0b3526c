using System;
using CydaRa.Tools;

namespace CydaRa.Core
{
	// An item lies where it was made until a carrier of its player takes it away
	public class Item : FSM
	{
		public enum States
		{
			Lying
		}

		public States CurrentState
		{
			get
			{
				// The state never changes, so only the global On handlers apply.
				return States.Lying;
			}
		}

		// asks the nearest carrier to carry it
		public void OnCreated(PropertySet msg)
		{
			// int.MaxValue sets no range limit; the first carrier returned gets the request.
			Array carriers = thing.Manager.FindRange((int) thing["playerid"], "CARRIER", (int) thing["x"], (int) thing["y"], int.MaxValue);
			if (carriers.Length == 0)
			{
				thing.Debug.WriteLine("No carrier to carry it");
				return;
			}
			PropertySet ev = new PropertySet();
			ev["item"] = thing["oid"];
			ProgramExternalEvent("Carry", (int) carriers.GetValue(0), ev);
		}

		// a carrier took it: it leaves the game
		public void OnPickedUp(PropertySet msg)
		{
			// After this handler, updateIndex sees deleteme and removes the item from its index
			// and from the manager.
			thing["deleteme"] = 1;
		}
	}
}
