// Stand-in for System.ServiceProcess.ServiceBase and the Windows service control manager, which throw
// PlatformNotSupportedException off Windows. Compiled only when not building on Windows.
// Run plays the control manager: it calls OnStart with the process arguments and waits; SIGTERM or SIGINT
// (or Stop()) call OnStop and end Run, SIGTSTP calls OnPause and SIGCONT OnContinue.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

internal enum PowerBroadcastStatus { ResumeAutomatic, ResumeSuspend }

internal class ServiceBase : Component
{
	private readonly ManualResetEventSlim _stopped = new(false);
	private bool _paused;

	public string ServiceName { get; set; }
	public bool CanPauseAndContinue { get; set; }
	public bool CanShutdown { get; set; }
	public bool CanHandlePowerEvent { get; set; }

	protected virtual void OnStart(string[] args) { }
	protected virtual void OnStop() { }
	protected virtual void OnPause() { }
	protected virtual void OnContinue() { }
	protected virtual bool OnPowerEvent(PowerBroadcastStatus powerStatus) => true;

	// No control manager waits on the start here, so there is nobody to ask for more time.
	public void RequestAdditionalTime(int milliseconds) { }

	public static void Run(ServiceBase service)
	{
		using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; service.Stop(); });
		using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; service.Stop(); });
		using var tstp = PosixSignalRegistration.Create(PosixSignal.SIGTSTP, c => { c.Cancel = true; service.Control(true); });
		using var cont = PosixSignalRegistration.Create(PosixSignal.SIGCONT, c => service.Control(false));
		lock (service._stopped)
			service.OnStart(Environment.GetCommandLineArgs()[1..]);
		service._stopped.Wait();
	}

	public void Stop()
	{
		lock (_stopped)
		{
			if (_stopped.IsSet) return;
			OnStop();
			_stopped.Set();
		}
	}

	private void Control(bool pause)
	{
		lock (_stopped)
		{
			if (!CanPauseAndContinue || _stopped.IsSet || _paused == pause) return;
			if (pause) OnPause(); else OnContinue();
			_paused = pause;
		}
	}
}
