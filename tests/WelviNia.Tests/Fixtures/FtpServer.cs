/*
 * Starts pyftpdlib as a child process that serves a fresh temporary folder, and waits until its
 * port accepts a TCP connection so tests can point an FTP destination at it. The port comes from
 * briefly binding a free loopback port and releasing it for the server to take. Dispose kills the
 * process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WelviNia.Tests.Fixtures;

/// <summary>
/// A real FTP server for tests: Debian's python3-pyftpdlib (run with /usr/bin/python3) as a child process on a free
/// 127.0.0.1 port, serving a temporary Root with one writable login. Killed on Dispose.
/// </summary>
public sealed class FtpServer : IDisposable
{
	private readonly Process _process;

	public string Host { get; } = "127.0.0.1";
	public int Port { get; }
	public string User { get; } = "welvinia";
	public string Password { get; } = "Ftp#" + Guid.NewGuid().ToString("N")[..8];
	public string Root { get; } = Path.Combine(Path.GetTempPath(), "welvinia-ftp-" + Guid.NewGuid().ToString("N"));

	public FtpServer()
	{
		Directory.CreateDirectory(Root);
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var psi = new ProcessStartInfo("/usr/bin/python3") { UseShellExecute = false, RedirectStandardError = true };
		foreach (var a in new[] { "-m", "pyftpdlib", "-i", Host, "-p", Port.ToString(), "-d", Root, "-u", User, "-P", Password, "-w" })
			psi.ArgumentList.Add(a);
		_process = Process.Start(psi)!;
		// Stderr is redirected and drained into an empty handler so the child cannot block on a
		// full pipe.
		_process.ErrorDataReceived += (_, _) => { };
		_process.BeginErrorReadLine();
		var until = DateTime.UtcNow.AddSeconds(20);
		while (true)
		{
			// Retries every 100 ms while the 20 seconds have not passed and the process is still
			// running; after that, the second catch disposes and throws.
			try
			{
				using var c = new TcpClient();
				c.Connect(Host, Port);
				return;
			}
			catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited)
			{
				Thread.Sleep(100);
			}
			catch (SocketException)
			{
				Dispose();
				throw new InvalidOperationException("pyftpdlib did not start (is python3-pyftpdlib installed?)");
			}
		}
	}

	public void Dispose()
	{
		try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
		_process.Dispose();
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}
