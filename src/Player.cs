/*
 * Declares a Player class whose only member is an empty constructor.
 */
namespace CydaRa.Core
{
	public class Player
	{
		public Player ()
		{
		}
	}
}
