/*
 * Fixed message queue identifiers for the controller and the thing manager.
 */
using System.Xml.Serialization;

namespace CydaRa.Core
{
	public static class Internal
	{
		public const int ControllerQueueID = 1;
		public const int ThingManagerQueueID = 2;
	}
}
