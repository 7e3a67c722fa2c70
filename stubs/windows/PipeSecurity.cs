// Stand-in for the Windows pipe ACL classes (System.IO.Pipes.PipeSecurity, PipeAccessRule,
// NamedPipeServerStreamAcl and System.Security.Principal.SecurityIdentifier), which throw
// PlatformNotSupportedException off Windows. Compiled only when not building on Windows. Here a pipe is a
// Unix domain socket file; a rule that allows every signed-in user read/write opens that file to all accounts.
using System.IO.Pipes;
using System.Security.AccessControl;

namespace System.Security.Principal
{
	internal sealed class SecurityIdentifier
	{
		public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) => SidType = sidType;

		public WellKnownSidType SidType { get; }
	}
}

namespace System.IO.Pipes
{
	using System.Security.Principal;

	internal sealed class PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
	{
		public bool OpensToAllUsers => type == AccessControlType.Allow && (rights & PipeAccessRights.ReadWrite) == PipeAccessRights.ReadWrite
			&& identity.SidType is WellKnownSidType.AuthenticatedUserSid or WellKnownSidType.WorldSid;
	}

	internal sealed class PipeSecurity
	{
		internal readonly List<PipeAccessRule> Rules = [];

		public void AddAccessRule(PipeAccessRule rule) => Rules.Add(rule);
	}

	internal static class NamedPipeServerStreamAcl
	{
		public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
			PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
		{
			var pipe = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
			// .NET names the socket file of an unrooted pipe name CoreFxPipe_<name> in the temp folder.
			var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
			if (pipeSecurity?.Rules.Exists(r => r.OpensToAllUsers) == true)
				File.SetUnixFileMode(socket, File.GetUnixFileMode(socket) | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
					| UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
			return pipe;
		}
	}
}
