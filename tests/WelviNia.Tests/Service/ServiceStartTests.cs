/*
 * Starts the service with no token and checks that its pipe answers with the machine name, an
 * unregistered state and the assembly version. It then pauses and continues the service with
 * process signals, checks that the scheduler runs again, and checks that disposing the host stops
 * the service.
 */
using System.Diagnostics;
using Quartz.Impl;
using WelviNia.Defs.Communication;
using WelviNia.Tests.Fixtures;
using WelviNia.Web.Client;
using Xunit;

namespace WelviNia.Tests.Service;

[Collection("SettingsFolder")]
public class ServiceStartTests
{
	[Fact]
	public void StartsAnswersThePipeAndStopsOnRequest()
	{
		TokenStorage.Delete();
		var host = new ServiceHost();
		using (host)
		{
			var info = PipeChannels.GetComputerIdentificator();
			// While unregistered, the service names itself after the machine.
			Assert.Equal(Environment.MachineName, info.ClientName);
			Assert.True(info.IsUnregistered);
			var version = typeof(WelviNia.Service.WelviNiaService).Assembly.GetName().Version!;
			var answered = PipeChannels.GetProductVersion();
			// Only major, minor and build are compared, since the answer has no revision.
			Assert.Equal((version.Major, version.Minor, version.Build), (answered.MajorVersion, answered.MinorVersion, answered.PatchVersion));

			// Paused and continued as the control manager does it: the scheduler runs again.
			Signal("TSTP");
			Wait.For(() => !host.Service.IsStarted, "the service did not pause", 30);
			Signal("CONT");
			Wait.For(() => host.Service.IsStarted, "the service did not continue", 30);
			Assert.True(new StdSchedulerFactory().GetScheduler().Result.IsStarted);
			Assert.True(PipeChannels.GetComputerIdentificator().IsUnregistered);
		}
		Assert.False(host.Service.IsStarted);
	}

	/// <summary>
	/// Runs kill to send the named signal to this test process and waits for kill to exit.
	/// </summary>
	static void Signal(string name) => Process.Start("kill", ["-" + name, Environment.ProcessId.ToString()])!.WaitForExit();
}
