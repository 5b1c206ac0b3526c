/*
 * Builds a Controller and starts the game; arguments are ignored.
 */
using Gdk;
using CydaRa.Tools;


namespace CydaRa.Core
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			Controller c = new Controller();
			c.StartGame();
		}
	}
}
