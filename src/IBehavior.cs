/*
 * Contracts for XML-serializable behaviours that attach to a thing and handle message property
 * sets, and cancellable tasks.
 */
using System.Xml.Serialization;
using CydaRa.Tools;

namespace CydaRa.Core
{
	public interface IBehavior : IXmlSerializable
	{
		void Init(Thing t);
		void HandleMessage(PropertySet msg);
	}

	public interface ITask : IBehavior
	{
		bool IsFinished { get; }
		void Start(PropertySet order);
		void Cancel();
	}
}
