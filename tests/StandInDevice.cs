/*
 * Starts a Python helper process for the test, waits briefly for the given port path to exist, and
 * kills the process on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AlvoFen.Tests
{
    // Runs stubs/zenbetra-device.py: a stand-in Zenbetra device linked at port, answering HELLO with serial.
    sealed class StandInDevice : IDisposable
    {
        private readonly Process _process;

        public StandInDevice(string port, string serial)
        {
            string script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/zenbetra-device.py");
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " \"" + serial + "\"") { UseShellExecute = false });
            // Polls at most 100 times, 50 ms apart, about five seconds, then returns even if the
            // port never appeared.
            for (int i = 0; i < 100 && !File.Exists(port); i++)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Sends the default kill signal, then waits for the process to exit before Dispose
            // returns.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit();
        }
    }
}
