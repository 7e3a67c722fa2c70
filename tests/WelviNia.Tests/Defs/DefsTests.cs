/*
 * Unit checks of small shared definitions: how a backup's object type and copy-only flag map to
 * its kind and letter, the connect timeout in a built connection string, splitting a user name
 * into user and domain, and message framing in the pipe protocol. The pipe tests run over
 * in-memory streams, and TrickleStream makes every read return a single byte.
 */
using Microsoft.Data.SqlClient;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using Xunit;
using static WelviNia.Defs.Job.Core.Enums;

namespace WelviNia.Tests.Defs;

public class DefsTests
{
	/// <summary>
	/// Each row is a round trip: object type and flag give the kind and letter, then the letter
	/// alone gives back the same kind. Rows 'u' and 'p' skip the ObjectType check.
	/// </summary>
	[Theory]
	[InlineData(1, true, SqlBackupType.FullCopy, 'F')]
	[InlineData(1, false, SqlBackupType.Full, 'f')]
	[InlineData(2, false, SqlBackupType.Diff, 'd')]
	[InlineData(3, true, SqlBackupType.LogTranCopy, 'L')]
	[InlineData(3, false, SqlBackupType.LogTran, 'l')]
	[InlineData(4, false, SqlBackupType.Folder, 'p')]
	[InlineData(9, false, SqlBackupType.None, 'u')]
	public void ObjectTypeAndCopyFlagMapToTheBackupKindAndLetter(byte objectType, bool copyOnly, SqlBackupType kind, char letter)
	{
		var type = new DbSqlBackupType(objectType, copyOnly);
		Assert.Equal(kind, type.BackupType);
		Assert.Equal(letter, type.ToChar());
		Assert.Equal(kind, new DbSqlBackupType(letter).BackupType);
		if (letter is not ('u' or 'p'))
			Assert.Equal(objectType, type.ObjectType);
	}

	[Fact]
	public void AGivenConnectTimeoutIsKept()
	{
		var info = new JobCredentialsInfo { Server = "db", Timeout = 5 };
		// The timeout is read back by parsing the built string, and the second assert checks that
		// building the string left info.Timeout at 5.
		Assert.Equal(5, new SqlConnectionStringBuilder(JobCredentialsInfo.CreateConnectionString(info, null)).ConnectTimeout);
		Assert.Equal(5, info.Timeout);
	}

	/// <summary>
	/// With a backslash the domain comes before it; with an at sign the domain comes after it. A
	/// leading backslash with nothing before it leaves the name whole with no domain.
	/// </summary>
	[Theory]
	[InlineData(@"DOM\user", "user", "DOM")]
	[InlineData("user@dom.local", "user", "dom.local")]
	[InlineData("user", "user", "")]
	[InlineData(@"\user", @"\user", "")]
	[InlineData("", "", "")]
	public void ExtractUserDataSplitsDomainAndUser(string fullName, string user, string domain)
	{
		UserCredentials.ExtractUserData(fullName, out var u, out var d);
		Assert.Equal(user, u);
		Assert.Equal(domain, d);
	}

	[Fact]
	public async Task AMessageArrivingByteByByteIsReadWhole()
	{
		var buffer = new MemoryStream();
		var body = System.Text.Encoding.UTF8.GetBytes("{\"Command\":\"GetProductVersion\"}");
		await PipeProtocol.WriteMessageAsync(buffer, body);
		// With one byte per read, ReceiveRequestAsync has to loop to assemble the length prefix
		// and the body.
		var request = await PipeProtocol.ReceiveRequestAsync(new TrickleStream(buffer.ToArray()));
		Assert.Equal("GetProductVersion", request.Command);
	}

	[Theory]
	[InlineData(0)]
	[InlineData(-1)]
	[InlineData(10 * 1024 * 1024 + 1)]
	public async Task ABadLengthEndsTheStream(int length)
	{
		// A four-byte length in machine byte order followed by 16 bytes. Zero, a negative value
		// and one byte over 10 MiB each give null instead of a read.
		var frame = BitConverter.GetBytes(length).Concat(new byte[16]).ToArray();
		Assert.Null(await PipeProtocol.ReadMessageAsync(new MemoryStream(frame)));
	}

	/// <summary>Hands out at most one byte per read, as a pipe may.</summary>
	private sealed class TrickleStream(byte[] data) : MemoryStream(data)
	{
		/// <summary>
		/// Slicing the buffer to at most one byte makes each read return a single byte while data
		/// remains.
		/// </summary>
		public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
			=> base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], ct);
	}
}
