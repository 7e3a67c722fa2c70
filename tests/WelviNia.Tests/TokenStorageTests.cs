using WelviNia.Web.Client;
using Xunit;

namespace WelviNia.Tests;

public class TokenStorageTests
{
	[Fact]
	public void SaveThenReloadGivesTheTokenBack()
	{
		var access = "a." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
			"{\"exp\":" + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "}")).TrimEnd('=') + ".s";
		TokenStorage.Save(new TokenData { AccessToken = access, RefreshToken = "r1", ClientKey = "ck1" });
		TokenStorage.InvalidateCache();
		var back = TokenStorage.Load();
		Assert.NotNull(back);
		Assert.Equal("ck1", back.ClientKey);
		Assert.Equal("r1", back.RefreshToken);
	}
}
