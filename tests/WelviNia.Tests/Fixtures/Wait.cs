using Xunit;

namespace WelviNia.Tests.Fixtures;

static class Wait
{
	/// <summary>Polls until done holds; fails with the message once the seconds have passed.</summary>
	public static void For(Func<bool> done, string message = "timed out", int seconds = 60)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (!done())
		{
			Assert.True(DateTime.UtcNow < until, message);
			Thread.Sleep(50);
		}
	}
}
