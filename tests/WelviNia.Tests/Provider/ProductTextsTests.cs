using System.Reflection;
using WelviNia.Provider.Business;
using WelviNia.Tools.Encryption;
using Xunit;

namespace WelviNia.Tests.Provider;

public class ProductTextsTests
{
	[Fact]
	public void EveryProductMessageFormats()
	{
		foreach (var p in typeof(ProductMessages).GetProperties(BindingFlags.Public | BindingFlags.Static))
			Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name);
		Assert.Contains("?client=a%20b", ProductMessages.GetAgentRegisteredMessage("agent", null,
			new Dictionary<string, string> { ["client"] = "a b" }));
		Assert.Contains("9.1", ProductMessages.MainTextConnected("9.1"));
		Assert.Contains("9.1", ProductMessages.MainTextNotConnected("9.1"));
	}

	[Fact]
	public void EncryptedTextDecryptsBackAndNullPassesThrough()
	{
		var cipher = "pa$$ wörd".EncryptString(true, true);
		Assert.NotEqual("pa$$ wörd", cipher);
		Assert.Equal("pa$$ wörd", CryptographyExt.DecryptString(cipher, true));
		Assert.Null(CryptographyExt.DecryptString(null, true));
	}
}
