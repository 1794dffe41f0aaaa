/*
 * An explicit fixture whose one test sleeps sixty seconds; it runs only when chosen directly.
 */
using System.Threading;
using NUnit.Framework;

namespace Sample.Tests.Slow
{
	[TestFixture, Explicit("Runs for a minute; run it on its own to try the abort command")]
	public class SlowTests
	{
		[Test]
		public void RunsForAMinute()
		{
			Thread.Sleep(60000);
		}
	}
}
