using System;
using System.Reflection;
using System.Xml.Serialization;
using CydaRa.Tools;

namespace CydaRa.Core
{
	/// <summary>
	/// The handler for a message is looked up as State_OnMessage, then OnMessage, then
	/// State_OnUnknownEvent, then OnUnknownEvent. After a state change, Old_OnExit and then
	/// New_OnEnter run with the same message.
	/// </summary>
	public abstract class FSM : BehaviorBase, IBehavior, IXmlSerializable
	{
		protected FSM ()
		{
		}

		public override void Init(Thing t)
		{
			base.Init(t);
		}
		
		// Handling methods
		public virtual void HandleMessage(PropertySet msg)
		{
			// Maps message + state to a method call
			Type type = this.GetType ();
			
			// The property is found by reflection, so it must be public.
			PropertyInfo state = type.GetProperty ("CurrentState");
			
			if (state == null)
			{
				Exception ex = new ApplicationException ("Read-only CurrentState property must be defined by FSMs");
				Console.WriteLine (ex);
				throw ex;
			}
			
			// The state is unboxed as int, so every FSM state enum must have int as its underlying
			// type.
			String stname = Enum.GetName(state.GetValue (this, null).GetType (), (int)state.GetValue (this, null));
			string messageName = (string)msg["message"];
			
			// GetMethod finds only public members, so handlers must be public and not overloaded.
			MethodInfo mi = type.GetMethod (stname + "_On" + messageName);
			if (mi == null) // Check for a global handling routine
			{
				mi = type.GetMethod ("On" + messageName);
				if (mi == null)
				{
					mi = type.GetMethod (stname + "_OnUnknownEvent");
					if (mi == null)
					{
						mi = type.GetMethod("OnUnknownEvent");
					}
					if (mi == null)
					{
						thing.Debug.WriteLine("No handler (" + GetType() + "." + stname + "_On" + messageName + ")");
						return;
					}
				}
			}
			
			// call the method
			try
			{
				// Invoke wraps a handler's exception in a TargetInvocationException. It is
				// rethrown, and Exit and Enter are then skipped.
				mi.Invoke (this, new object[]{msg});
			} catch (Exception ex) {
				Console.WriteLine("Unhandled exception : {0}", ex);
				throw;
			}
			
			// Call Exit and Enter methods if necessary
			String newst = Enum.GetName(state.GetValue (this, null).GetType (), (int)state.GetValue (this, null));
			
			if (newst != stname)
			{
				// call old OnExit
				mi = type.GetMethod (stname + "_OnExit");
				if (mi != null)
				{
					mi.Invoke (this, new object[]{msg});
				}
				// call new OnEnter
				mi = type.GetMethod (newst + "_OnEnter");
				if (mi != null)
				{
					// If Enter changes the state again, no further Exit or Enter runs for that
					// change.
					mi.Invoke (this, new object[]{msg});
				}
			}
		}
		
		// For fsm-events to be posted to itself having ms delay
		protected void ProgramEvent(Enum evid, int delay, PropertySet ev)
		{
			// The passed set is changed in place: type and message are overwritten.
			ev["type"] = "fsm-event";
			ev["message"] = Enum.GetName(evid.GetType(), evid);
			thing.SendSelf(ev, delay);
		}
		
		// For fsm-events to be posted to itself having ms delay
		protected void ProgramEvent(Enum evid, int delay)
		{
			PropertySet ps = new PropertySet();
			ps["type"] = "fsm-event";
			ps["message"] = Enum.GetName(evid.GetType(), evid);
			thing.SendSelf(ps, delay);
		}
		
		// For fsm-events to be posted to itself
		protected void ProgramEvent(Enum evid, PropertySet ev)
		{
			ev["type"] = "fsm-event";
			ev["message"] = Enum.GetName(evid.GetType(), evid);
			thing.SendSelf(ev);
		}
		
		// For fsm-events to be posted to itself
		protected void ProgramEvent(Enum evid)
		{
			PropertySet ps = new PropertySet();
			ps["type"] = "fsm-event";
			ps["message"] = Enum.GetName(evid.GetType(), evid);
			thing.SendSelf(ps);
		}
		
		// for fsm-external-event to be posetd to another object having ms delay
		protected void ProgramExternalEvent(string evid, int oid, int delay, PropertySet ev)
		{
			ev["type"] = "fsm-external-event";
			ev["message"] = evid;
			// Any oid already in ev is overwritten with the target's oid.
			ev["oid"] = oid;
			thing.Send(ev, delay);
		}
		protected void ProgramExternalEvent(string evid, int oid, int delay)
		{
			PropertySet ps = new PropertySet();
			ps["type"] = "fsm-external-event";
			ps["message"] = evid;
			ps["oid"] = oid;
			thing.Send(ps, delay);
		}
		protected void ProgramExternalEvent(string evid, int oid, PropertySet ev)
		{
			ev["type"] = "fsm-external-event";
			ev["message"] = evid;
			ev["oid"] = oid;
			thing.Send(ev);
		}
		protected void ProgramExternalEvent(string evid, int oid)
		{
			PropertySet ps = new PropertySet();
			ps["type"] = "fsm-external-event";
			ps["message"] = evid;
			ps["oid"] = oid;
			thing.Send(ps);
		}
	}
}
