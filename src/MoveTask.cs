using System;
using System.Xml;
using CydaRa.Tools;

namespace CydaRa.Core
{
	// Walks its thing one cell a step along the map's path to the x, y of the order
	public class MoveTask : FSM, ITask
	{
		public enum States
		{
			Walking,
			Finished
		}

		public enum Events
		{
			Step
		}

		States state = States.Finished;
		Path path;

		public States CurrentState
		{
			get
			{
				return state;
			}
		}

		public bool IsFinished
		{
			get
			{
				return state == States.Finished;
			}
		}

		// one step every 1000 / speed ms
		int StepDelay
		{
			get
			{
				// speed must be a positive int: speed 4 gives 250 ms, any speed above 1000 gives 0
				// ms, and 0 divides by zero.
				return 1000 / (int) thing["speed"];
			}
		}

		// finished at once where it is there already or no path exists; a step comes all the same
		public void Start(PropertySet order)
		{
			path = thing.MapServer.GetPath((uint) (int) thing["x"], (uint) (int) thing["y"], (uint) (int) order["x"], (uint) (int) order["y"]);
			// The Step is posted even when the task is Finished, so the owner's step handler sees
			// IsFinished and goes on.
			state = (path == null) ? States.Finished : States.Walking;
			ProgramEvent(Events.Step, StepDelay);
		}

		public void Cancel()
		{
			state = States.Finished;
		}

		// the path begins on the thing's own cell
		public void Walking_OnStep(PropertySet msg)
		{
			path = path.next;
			thing["x"] = (int) path.x;
			thing["y"] = (int) path.y;
			if (path.AtDestination)
				state = States.Finished;
			else
				ProgramEvent(Events.Step, StepDelay);
		}

		// nothing left to walk
		public void Finished_OnStep(PropertySet msg)
		{
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteAttributeString("state", state.ToString());
			// The path is written only while Walking, and ReadXml reads it back only in that
			// state.
			if (state == States.Walking)
				path.WriteXml(writer);
		}

		public override void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			state = (States) Enum.Parse(typeof(States), reader.GetAttribute("state"));
			if (state == States.Walking)
			{
				path = new Path();
				path.ReadXml(reader);
			}
		}
	}
}
