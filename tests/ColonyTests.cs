/*
 * Checks the loaded models and runs the sample colony end to end. The static constructor loads the
 * models once, and the colony tests load a save game through a Controller, poll the ThingManager
 * until a property appears and stop it in a finally block. FSMTests drive a two-state machine by
 * hand to pin down which handlers HandleMessage calls and in what order.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using CydaRa.Core;
using CydaRa.Tools;

namespace CydaRa.Tests
{
	public class ColonyTests
	{
		// the models, with their productions, load once in a program
		static ColonyTests()
		{
			Thing.LoadModels("models.xml");
		}

		static string[] Types = { "COAL", "IRON_ORE", "IRON_BAR", "HAMMER", "CARRIER", "TOWNCENTER", "WAREHOUSE", "COAL_MINE", "IRON_MINE", "IRON_SMELTER", "TOOLSMITH" };

		[Fact]
		public void ModelsNameABehaviorForEveryTypeAndTheProductions()
		{
			foreach (string type in Types)
			{
				// Each model's behavior must name a class that Plugin can create and that
				// implements IBehavior; a null from an unknown name fails the check as well.
				Assert.IsAssignableFrom<IBehavior>(Plugin.CreateInstance((string) Thing.GetModel(type)["behavior"]));
			}
			// Carrier walks an item to the nearest building of the item's destination type, so
			// this is what sends coal to the smelter in the colony test below.
			Assert.Equal("IRON_SMELTER", (string) Thing.GetModel("COAL")["destination"]);
			Assert.Equal("SmeltIron", (string) Thing.GetModel("IRON_SMELTER")["productions"]);
			Thing.ProductionDesc smelt = Thing.Productions["SmeltIron"];
			Assert.Equal(1, smelt.Ins["COAL"]);
			Assert.Equal(1, smelt.Ins["IRON_ORE"]);
			Assert.Equal(1, smelt.Outs["IRON_BAR"]);
			Assert.True(smelt.Delay > 0);
		}

		static PropertySet Find(ThingManager tm, string type)
		{
			// Player 1's things of that type, nearest to cell 0, 0 first, at any distance; Find
			// keeps the first one, or null when there are none.
			Array found = tm.FindRange(1, type, 0, 0, int.MaxValue);
			return (found.Length == 0) ? null : tm.GetThingProperties((int) found.GetValue(0));
		}

		// waits up to a minute for a thing of that type to have that property
		static PropertySet WaitFor(ThingManager tm, string type, string property)
		{
			for (int i = 0; i < 600; i++)
			{
				foreach (int oid in tm.FindRange(1, type, 0, 0, int.MaxValue))
				{
					PropertySet ps = tm.GetThingProperties(oid);
					// Presence is what counts, not value: a missing name reads as 0 without being
					// stored, so the smelter has COAL only once Building code writes it, and a
					// carrier has load only between pickup and delivery.
					if (ps.ContainsKey(property))
						return ps;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException(type + " never got " + property);
		}

		static ThingManager Load(Controller c, string file)
		{
			MapServer ms = null;
			ThingManager tm = null;
			c.LoadGame(file);
			c.GetReferences(ref ms, ref tm);
			return tm;
		}

		[Fact]
		public void SampleColonyCarriesTheMinesCoalToTheSmelter()
		{
			Controller c = new Controller();
			ThingManager tm = Load(c, "SaveGame/samplegame.xml");
			try
			{
				// a carrier asked for an item that is gone: its handler throws, and the game goes on
				PropertySet ev = new PropertySet();
				// If that carrier is busy, Carrier.OnCarry posts the same request back to itself
				// after a second, so the request is tried again until it reaches the carrier in
				// Idle.
				ev["oid"] = Find(tm, "CARRIER")["oid"];
				ev["message"] = "Carry";
				ev["item"] = 9999;
				Message m = new Message();
				m.QueueID = Internal.ThingManagerQueueID;
				m.Type = ThingManager.IndividualMessageType;
				m.Data = ev;
				MessageQueue.Post(m);

				WaitFor(tm, "IRON_SMELTER", "COAL");
			}
			finally
			{
				tm.Stop();
			}
		}

		[Fact]
		public void GameSavedWhileItRunsGoesOnWhenLoaded()
		{
			Controller c = new Controller();
			ThingManager tm = Load(c, "SaveGame/samplegame.xml");
			string file = System.IO.Path.GetTempFileName();
			try
			{
				// a carrier on its way with a load
				int oid = (int) WaitFor(tm, "CARRIER", "load")["oid"];
				// Stopped before the copy and the save, so that both show the carrier at the same
				// moment and the load and x compared after loading can match.
				tm.Stop();
				PropertySet carrier = tm.GetThingProperties(oid);
				c.SaveGame(file);
				tm = Load(c, file);

				PropertySet loaded = tm.GetThingProperties(oid);
				Assert.Equal((string) carrier["load"], (string) loaded["load"]);
				Assert.Equal((int) carrier["x"], (int) loaded["x"]);
				Assert.NotNull(Find(tm, "WAREHOUSE"));

				// it goes on to the building's door and delivers its load there
				for (int i = 0; i < 600 && tm.GetThingProperties(oid).ContainsKey("load"); i++)
				{
					Thread.Sleep(100);
				}
				loaded = tm.GetThingProperties(oid);
				PropertySet door = Building.DoorOf(tm.GetThingProperties((int) loaded["building"]), tm.MapServer);
				// Carrier drops load after its last step whether or not it stood at the door, so
				// the position asserts are what tell a delivery from a failed walk.
				Assert.False(loaded.ContainsKey("load"));
				Assert.Equal((int) door["x"], (int) loaded["x"]);
				Assert.Equal((int) door["y"], (int) loaded["y"]);
			}
			finally
			{
				tm.Stop();
				File.Delete(file);
			}
		}
	}

	public class FSMTests
	{
		class Switch : FSM
		{
			public enum States
			{
				Off,
				On
			}

			public States state;
			public string log = "";

			public States CurrentState
			{
				get
				{
					return state;
				}
			}

			public void Off_OnPush(PropertySet msg)
			{
				log += "Off_OnPush ";
				state = States.On;
			}

			public void OnPush(PropertySet msg)
			{
				log += "OnPush ";
			}

			public void Off_OnExit(PropertySet msg)
			{
				log += "Off_OnExit ";
			}

			public void On_OnEnter(PropertySet msg)
			{
				log += "On_OnEnter ";
			}

			public void OnUnknownEvent(PropertySet msg)
			{
				log += "Unknown ";
			}

			public void OnBreak(PropertySet msg)
			{
				throw new InvalidOperationException("broken");
			}
		}

		static PropertySet Event(string name)
		{
			PropertySet ps = new PropertySet();
			ps["message"] = name;
			return ps;
		}

		[Fact]
		public void StateHandlerFirstThenGlobalUnknownExitAndEnter()
		{
			Switch s = new Switch();
			s.HandleMessage(Event("Push"));
			// While Off, Off_OnPush wins over OnPush, and its change of state makes Off_OnExit and
			// then On_OnEnter run after it.
			Assert.Equal("Off_OnPush Off_OnExit On_OnEnter ", s.log);
			s.log = "";
			s.HandleMessage(Event("Push"));
			s.HandleMessage(Event("Pull"));
			// In On there is no On_OnPush, so OnPush runs; Pull has no handler at all, goes to
			// OnUnknownEvent and leaves the state as it was.
			Assert.Equal("OnPush Unknown ", s.log);
			Assert.Equal(Switch.States.On, s.state);
		}

		[Fact]
		public void HandlerThatThrowsIsNotSwallowed()
		{
			// Handlers are invoked through reflection, so the handler's own exception arrives
			// wrapped, and the test checks the inner one.
			Exception ex = Assert.Throws<TargetInvocationException>(delegate { new Switch().HandleMessage(Event("Break")); });
			Assert.IsType<InvalidOperationException>(ex.InnerException);
		}
	}
}
