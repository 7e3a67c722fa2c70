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
			Assert.Equal(Environment.MachineName, info.ClientName);
			Assert.True(info.IsUnregistered);
			var version = typeof(WelviNia.Service.WelviNiaService).Assembly.GetName().Version!;
			var answered = PipeChannels.GetProductVersion();
			Assert.Equal((version.Major, version.Minor, version.Build), (answered.MajorVersion, answered.MinorVersion, answered.PatchVersion));
		}
		Assert.False(host.Service.IsStarted);
	}
}
