/*
 * Wraps Thread.Sleep behind a static helper for blocking waits.
 */
using System.Threading;

namespace EvleRio.Network
{
	public static class Utils
	{
		public static void ThreadSleep(int milliseconds)
		{
			Thread.Sleep(milliseconds);
		}
	}
}
