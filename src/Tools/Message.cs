namespace CydaRa.Tools
{
	// A message for the queue QueueID; Data is a PropertySet for a thing, or an order
	public class Message
	{
		public int QueueID;
		public int Type;
		public object Data;
	}

	public static class Messages
	{
		public enum MessageTypes
		{
			// what things send, as the ThingManager handles it
			ToServer = CydaRa.Core.ThingManager.IndividualMessageType
		}
	}
}
