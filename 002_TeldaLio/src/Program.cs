using System;
using System.Threading;

namespace TeldaLio
{
	/// <Summary>
	/// Starts the proxy service on the dongle's serial port (the first argument, else the
	/// TELDALIO_PORT environment variable) and runs it until Enter or Ctrl-C.
	/// </Summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length > 0)
			{
				Environment.SetEnvironmentVariable(BlueToothPort.PORT_SETTING, args[0]);
			}
			ProxyServer Proxy = new ProxyServer();
			if (Proxy.StartService() == false)
			{
				Console.Error.WriteLine("The BLE dongle could not be opened on port '{0}'.", Environment.GetEnvironmentVariable(BlueToothPort.PORT_SETTING));
				return 1;
			}
			ManualResetEvent Stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Stop.Set(); };
			// Without a console input (end of input at once) only Ctrl-C stops it.
			new Thread(() => { if (Console.ReadLine() != null) Stop.Set(); }) { IsBackground = true }.Start();
			Console.WriteLine("Proxy running: UDP 8888, TCP 8000. Press Enter or Ctrl-C to stop.");
			Stop.WaitOne();
			Proxy.StopService();
			return 0;
		}
	}
}
