using System;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

// FactoryOS — a native Windows service host.
//
// This host owns the FactoryOS Node server. It starts node.exe and keeps it
// running. It restarts the server after an unexpected exit. It stops the server
// cleanly when the service stops or the machine shuts down.
//
// Single responsibility: supervision of one node.exe that runs app/server.mjs.
//
// The install folder is taken from the host's own location. The data folder is
// FACTORYOS_HOME, or %ProgramData%\FactoryOS when that is not set.
public class FactoryOSService : ServiceBase
{
    public const string Name = "FactoryOS";          // service name, and %ProgramData%\FactoryOS
    private Process child;
    private DateTime childStarted;
    private Thread supervisor;
    private StreamWriter logFile;
    private volatile bool stopping;
    private string installDir;                       // the release folder holding node.exe and app\
    private string programData;                      // %ProgramData%\FactoryOS
    private string logDir;
    private readonly object gate = new object();     // guards logFile
    private readonly object life = new object();     // guards child, supervisor, stopping
    private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);

    public FactoryOSService()
    {
        ServiceName = Name;
        CanStop = true;                               // OnStop performs the clean shutdown itself
        CanShutdown = true;                           // stop on Windows shutdown, not force-kill
        AutoLog = true;
    }

    public static int Main(string[] args)
    {
        // "--console" runs the supervisor in the foreground against the same
        // paths the service uses; node.exe still runs as a child process.
        FactoryOSService svc = new FactoryOSService();
        if (args.Length > 0 && args[0] == "--console")
        {
            ManualResetEvent done = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;                      // stop cleanly, do not kill the console
                done.Set();
            };
            svc.Begin();
            Console.WriteLine("FactoryOS service host running in console mode. Press Ctrl+C to stop.");
            // Stop when standard input closes.
            new Thread(delegate()
            {
                // ReadLine returns null once input closes, which ends console mode like Ctrl+C.
                try { while (Console.In.ReadLine() != null) { } } catch { }
                done.Set();
            }) { IsBackground = true }.Start();
            done.WaitOne();
            svc.End();
            return 0;
        }
        ServiceBase.Run(svc);
        return 0;
    }

    protected override void OnStart(string[] args) { Begin(); }
    protected override void OnStop() { End(); }
    protected override void OnShutdown() { End(); }

    private void Begin()
    {
        installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');   // release folder, taken from our own location
        programData = Environment.GetEnvironmentVariable("FACTORYOS_HOME");
        if (string.IsNullOrEmpty(programData))
        {
            programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);
        }
        logDir = Path.Combine(programData, "logs");
        Directory.CreateDirectory(logDir);
        RotateLog();
        // FileShare.ReadWrite lets the log be read while the host keeps it open, and Append keeps
        // earlier runs.
        logFile = new StreamWriter(new FileStream(Path.Combine(logDir, "service.log"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        Log("Service host starting. Install folder: " + installDir + "  Data: " + programData);
        // Begin() after End() clears the stop state, otherwise StartChild would return
        // immediately.
        lock (life) { stopping = false; stopSignal.Reset(); }
        StartChild();
    }

    private void RotateLog()
    {
        try
        {
            FileInfo current = new FileInfo(Path.Combine(logDir, "service.log"));
            // The log rotates only at start, once it exceeds 5 MiB (5242880 bytes). Only one
            // previous file is kept.
            if (current.Exists && current.Length > 5242880)
            {
                string previous = Path.Combine(logDir, "service.previous.log");
                if (File.Exists(previous)) { File.Delete(previous); }
                current.MoveTo(previous);
            }
        }
        catch { }
    }

    private void Log(string line)
    {
        lock (gate)
        {
            try { if (logFile != null) { logFile.WriteLine(DateTime.UtcNow.ToString("o") + " [host] " + line); } }
            catch { }
        }
    }

    /// <summary>
    /// Server output is written as it arrives, without the host's timestamp or tag. Both streams
    /// share the gate lock with Log, so lines never interleave.
    /// </summary>
    private void Pass(string line)
    {
        // A null line marks the end of a redirected stream.
        if (line == null) { return; }
        lock (gate)
        {
            try { if (logFile != null) { logFile.WriteLine(line); } }
            catch { }
        }
    }

    private void StartChild()
    {
        lock (life)
        {
            if (stopping) { return; }
            string node = Path.Combine(installDir, "node.exe");
            string server = Path.Combine(installDir, "app", "server.mjs");
            ProcessStartInfo psi = new ProcessStartInfo(node, "\"" + server + "\"");
            psi.WorkingDirectory = installDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["FOS_CONFIG"] = Path.Combine(programData, "config.json");
            psi.EnvironmentVariables["FOS_STDIN_CONTROL"] = "1";
            psi.EnvironmentVariables["FOS_LAUNCH_FILE"] = Path.Combine(programData + "-Launch", "launch.json");
            // Demo mode, a data directory, a port or a host inherited from the launching
            // environment are not passed on to the server.
            psi.EnvironmentVariables.Remove("FOS_DEMO");
            psi.EnvironmentVariables.Remove("FOS_DATA_DIR");
            psi.EnvironmentVariables.Remove("FOS_PORT");
            psi.EnvironmentVariables.Remove("FOS_HOST");
            Process proc = new Process();
            proc.StartInfo = psi;
            proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Pass(e.Data); };
            proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Pass(e.Data); };
            proc.Start();
            // If reading the server's output cannot start, the server is killed so
            // that no unsupervised server is left running.
            try
            {
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            catch
            {
                try { proc.Kill(); } catch { }
                throw;
            }
            child = proc;
            childStarted = DateTime.UtcNow;
            Log("Server started, process " + proc.Id + ".");
            // One supervisor thread serves every restart, and restarts made from Supervise reuse
            // it.
            if (supervisor == null)
            {
                supervisor = new Thread(Supervise);
                supervisor.IsBackground = true;
                supervisor.Name = "FactoryOS server supervisor";
                supervisor.Start();
            }
        }
    }

    // Waits for the server to exit on its own. A stop sets stopSignal and ends
    // the loop; an unexpected exit restarts the server after a delay that grows
    // while restarts are frequent.
    private void Supervise()
    {
        int rapid = 0;
        while (true)
        {
            try
            {
                Process current;
                DateTime started;
                // Take a waitable handle on the child under the life lock, then
                // release the lock before waiting, so that End() is not blocked
                // while the server runs.
                IntPtr handle;
                lock (life)
                {
                    if (stopping) { break; }
                    current = child;
                    started = childStarted;
                    // The handle is read under the lock, while child is known to be the process
                    // just started.
                    handle = current.Handle;
                }
                using (ManualResetEvent exited = new ManualResetEvent(false))
                {
                    // The child process owns this handle; ManualResetEvent over it is
                    // only a waitable view, so it must not close it on dispose.
                    exited.SafeWaitHandle = new SafeWaitHandle(handle, false);
                    int which = WaitHandle.WaitAny(new WaitHandle[] { stopSignal, exited });
                    if (which == 0) { break; }      // stop requested while the child ran
                }
                int code = -1;
                lock (life)
                {
                    // Once End() has set stopping it owns the child, so the supervisor neither
                    // reads the exit code nor restarts.
                    if (stopping) { break; }        // End() may be stopping `current`
                    try { code = current.ExitCode; } catch { }
                }
                TimeSpan ran = DateTime.UtcNow - started;
                // A run of 30 seconds or more resets the count, so a server that has been stable
                // restarts after 2 seconds.
                rapid = ran.TotalSeconds < 30 ? rapid + 1 : 0;
                // Worked example: the first quick exit with code 1 gives rapid 1 and 2*2*1 = 4
                // seconds, and a third quick exit with code 3 gives 2*4*5 = 40 seconds. Any result
                // above 60 is capped at 60. Exit codes 2 and 3 multiply the delay by five.
                int delay = Math.Min(60, 2 * (rapid + 1) * (code == 2 || code == 3 ? 5 : 1));
                Log("Server exited unexpectedly with code " + code + ". Restarting in " + delay + " seconds.");
                while (true)
                {
                    // WaitOne returns true only when stopSignal is set, so a stop ends the pending
                    // restart at once.
                    if (stopSignal.WaitOne(delay * 1000))
                    {
                        Log("Stop requested while a restart was pending. The server is not restarted.");
                        return;
                    }
                    Log("Restart delay over. Starting the server.");
                    try { StartChild(); break; }
                    catch (Exception rex)
                    {
                        rapid++;
                        // Delays after a failed start ignore the exit code but keep growing with
                        // rapid, up to the same 60-second cap.
                        delay = Math.Min(60, 2 * (rapid + 1));
                        Log("Restart failed: " + rex.Message + " Trying again in " + delay + " seconds.");
                    }
                }
                bool replaced;
                // StartChild returns without starting anything when a stop arrives, so child can
                // still be current here. The old process is disposed only after a new one has
                // replaced it, which leaves End() a live object.
                lock (life) { replaced = !ReferenceEquals(child, current); }
                if (replaced) { try { current.Dispose(); } catch { } }
            }
            catch (Exception ex)
            {
                Log("Supervisor error: " + ex.Message + " Continuing in 5 seconds.");
                // A stop during this backoff ends the supervisor instead of retrying.
                if (stopSignal.WaitOne(5000)) { break; }
            }
        }
    }

    private void End()
    {
        Process current;
        Thread sup;
        // stopping and stopSignal change together under the life lock, so StartChild cannot launch
        // a new child afterwards. Clearing supervisor lets a later Begin() start a fresh
        // supervisor thread.
        lock (life) { stopping = true; stopSignal.Set(); current = child; sup = supervisor; supervisor = null; }
        if (current != null)
        {
            try
            {
                if (!current.HasExited)
                {
                    Log("Asking the server to stop.");
                    // Writing "stop" to the server's standard input asks it to shut down.
                    // It gets ten seconds to finish; if it has not exited by then, it is
                    // ended with Kill().
                    current.StandardInput.WriteLine("stop");
                    current.StandardInput.Flush();
                    if (!current.WaitForExit(10000))
                    {
                        Log("Server did not stop in 10 seconds; ending it.");
                        // After Kill the wait is bounded, so stopping never hangs on an
                        // unresponsive server.
                        current.Kill();
                        current.WaitForExit(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Stop: " + ex.Message);
                try { if (!current.HasExited) { current.Kill(); } } catch { }
            }
        }
        // End() can run on the supervisor thread, and that thread must not join itself.
        if (sup != null && !ReferenceEquals(sup, Thread.CurrentThread))
        {
            if (!sup.Join(5000)) { Log("The supervisor did not finish in 5 seconds."); }
        }
        Log("Service host stopped.");
        // Once logFile is null, later Log and Pass calls write nothing.
        lock (gate) { if (logFile != null) { logFile.Dispose(); logFile = null; } }
    }
}
