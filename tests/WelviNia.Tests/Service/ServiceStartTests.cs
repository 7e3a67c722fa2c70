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
			Assert.True(PipeChannels.GetProductVersion().MajorVersion >= 0);
		}
		Assert.False(host.Service.IsStarted);
	}
}
