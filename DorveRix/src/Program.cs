/*
 * Runs DorveRix under the service controller, or directly when the first argument is exactly
 * "console".
 */
using System.ServiceProcess;
using System.Threading;

namespace DalviLio
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "console")
			{
				new DorveRix().Start();
				// Blocks forever so Main never returns in console mode.
				Thread.Sleep(Timeout.Infinite);
			}
			else
			{
				ServiceBase.Run(new DorveRix());
			}
		}
	}
}
