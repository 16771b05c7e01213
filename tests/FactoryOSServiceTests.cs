/*
 * Integration tests that launch the built service host under mono in a throwaway install and data
 * folder, then judge its behaviour only by polling logs/service.log. Each test builds a Host,
 * which copies the executable, links node.exe to the node the shell finds and writes
 * app/server.mjs; Start or Run then launch processes with FACTORYOS_HOME pointing at the temporary
 * home. WaitFor is the synchronisation point: tests block on expected log lines, with a 60-second
 * limit, rather than on fixed sleeps. Dispose must run last, as it kills the host, any
 * mono-service daemon named in the lock file and every logged server pid before deleting the
 * folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Each test runs the built FactoryOSService.exe under mono in its own install folder, laid out as
// stubs/start lays it out, with its own FACTORYOS_HOME, and reads logs/service.log.
public class FactoryOSServiceTests
{
    [Fact]
    public void ConsoleRunPassesTheServerItsEnvironmentAndStopsCleanly()
    {
        using (Host host = new Host(null))
        {
            // The four FOS_ names are set to "from-host" in the host's environment, so the test
            // can check they are not handed on to the server.
            host.Start("FOS_DEMO", "FOS_DATA_DIR", "FOS_PORT", "FOS_HOST");
            string started = host.WaitFor("Server stand-in started.");
            // The started line echoes the server's environment: the config lies under Home, and
            // the launch file lies in a sibling folder named after Home plus "-Launch".
            Assert.Contains("FOS_CONFIG=" + host.Home + "/config.json", started);
            Assert.Contains("FOS_LAUNCH_FILE=" + host.Home + "-Launch/launch.json", started);
            Assert.Contains("FOS_STDIN_CONTROL=1", started);
            // Proves the host strips these variables before starting the server, whatever their
            // value.
            Assert.DoesNotMatch("FOS_(DEMO|DATA_DIR|PORT|HOST)=", started);
            // The host's own tag must not appear on lines the server wrote to stdout or stderr.
            Assert.DoesNotContain("[host]", started);
            Assert.DoesNotContain("[host]", host.WaitFor("Server stand-in error stream open."));
            // Closing the host's stdin is the console-mode stop signal; the three lines after exit
            // confirm the order: the host asks, the server stops, the host ends.
            host.Process.StandardInput.Close();
            Assert.True(host.Process.WaitForExit(30000));
            Assert.Equal(0, host.Process.ExitCode);
            host.WaitFor("[host] Asking the server to stop.");
            host.WaitFor("Server stand-in stopping on request.");
            host.WaitFor("[host] Service host stopped.");
        }
    }

    [Fact]
    public void KilledServerIsRestarted()
    {
        using (Host host = new Host(null))
        {
            host.Start();
            int first = host.ServerPid(host.WaitFor("Server started, process"));
            // A kill from outside counts as an unexpected exit, so the host must schedule a
            // restart after 4 seconds.
            Process.GetProcessById(first).Kill();
            Assert.Matches("Server exited unexpectedly with code .*\\. Restarting in 4 seconds\\.",
                host.WaitFor("Server exited unexpectedly"));
            // Occurrence 2 waits for the second start line, which must carry a new pid.
            Assert.NotEqual(first, host.ServerPid(host.WaitFor("Server started, process", 2)));
        }
    }

    [Fact]
    public void ServiceModeStopsCleanlyOnSigterm()
    {
        using (Host host = new Host(null))
        {
            string lockFile = Path.Combine(host.Home, "service.lock");
            Directory.CreateDirectory(host.Home);
            // The launching mono-service process exits on its own and the daemon's pid lands in
            // the lock file, which is why Home is created first and the test waits for exit before
            // reading the lock.
            Process service = host.Run("mono-service", "-l:" + lockFile + " -d:" + host.Install + " FactoryOSService.exe");
            Assert.True(service.WaitForExit(30000));
            host.WaitFor("Server stand-in started.");
            int pid = int.Parse(File.ReadAllText(lockFile).Trim());
            // SIGTERM to the daemon is the service-mode stop path and must end the server the same
            // way as a console stop.
            host.Run("kill", "-TERM " + pid).WaitForExit();
            host.WaitFor("Server stand-in stopping on request.");
            host.WaitFor("[host] Service host stopped.");
        }
    }

    [Fact]
    public void LargeLogIsRotatedAtStart()
    {
        using (Host host = new Host(null))
        {
            Directory.CreateDirectory(host.Logs);
            File.WriteAllText(Path.Combine(host.Logs, "service.log"), new string('x', 5242881));
            File.WriteAllText(Path.Combine(host.Logs, "service.previous.log"), "older");
            host.Start();
            host.WaitFor("Server started, process");
            // The previous log holds exactly the large file's bytes, so the "older" file was
            // replaced and the move happened before the host wrote anything.
            Assert.Equal(5242881, new FileInfo(Path.Combine(host.Logs, "service.previous.log")).Length);
            Assert.Contains("[host] Service host starting.", host.Log().Split('\n')[0]);
        }
    }

    [Fact]
    public void ExitCodeTwoWaitsLongerAndAStopEndsThePendingRestart()
    {
        // The script exits at once with code 2 on every start, so the host is left waiting out the
        // longer delay.
        using (Host host = new Host("process.exit(2);"))
        {
            host.Start();
            host.WaitFor("Server exited unexpectedly with code 2. Restarting in 20 seconds.");
            host.Process.StandardInput.Close();
            // A stop during the 20-second wait must end the host within 10 seconds, and no restart
            // may follow.
            Assert.True(host.Process.WaitForExit(10000));
            host.WaitFor("Stop requested while a restart was pending. The server is not restarted.");
            Assert.DoesNotContain("Restart delay over.", host.Log());
        }
    }

    [Fact]
    public void ServerThatIgnoresStopIsEndedAfterTenSeconds()
    {
        // This server keeps stdin open and a timer alive, so it ignores the stop request and the
        // host has to end it.
        using (Host host = new Host("process.stdin.resume(); setInterval(() => {}, 1000);"))
        {
            host.Start();
            int pid = host.ServerPid(host.WaitFor("Server started, process"));
            host.Process.StandardInput.Close();
            Assert.True(host.Process.WaitForExit(20000));
            host.WaitFor("Server did not stop in 10 seconds; ending it.");
            host.WaitFor("[host] Service host stopped.");
            // GetProcessById throws ArgumentException when no process has that id, which proves
            // the server is gone.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
    }

    [Fact]
    public void RestartWithoutNodeIsTriedAgain()
    {
        using (Host host = new Host(null))
        {
            host.Start();
            int pid = host.ServerPid(host.WaitFor("Server started, process"));
            // With node.exe gone the next server start fails, so after the kill the host must log
            // the failure and retry after 6 seconds.
            File.Delete(Path.Combine(host.Install, "node.exe"));
            Process.GetProcessById(pid).Kill();
            Assert.Matches("Restart failed: .* Trying again in 6 seconds\\.", host.WaitFor("Restart failed:"));
        }
    }

    // A temporary install folder and data folder, and the host started there.
    private sealed class Host : IDisposable
    {
        public readonly string Install;
        public readonly string Home;
        public readonly string Logs;
        public Process Process;
        /// <summary>
        /// A fresh Guid in "N" form gives each Host its own root, so no two Hosts share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fos-test-" + Guid.NewGuid().ToString("N"));

        // script is the server's code, or null for the stand-in server from stubs/.
        public Host(string script)
        {
            Install = Path.Combine(root, "install");
            Home = Path.Combine(root, "home");
            Logs = Path.Combine(Home, "logs");
            Directory.CreateDirectory(Path.Combine(Install, "app"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "FactoryOSService.exe"), Path.Combine(Install, "FactoryOSService.exe"));
            // Run works here because Install and Home are already set; the link target is whatever
            // path the shell prints for node.
            File.CreateSymbolicLink(Path.Combine(Install, "node.exe"), Run("sh", "-c \"command -v node\"").StandardOutput.ReadToEnd().Trim());
            string server = Path.Combine(Install, "app", "server.mjs");
            if (script != null) { File.WriteAllText(server, script); }
            else { File.Copy(Path.Combine(Repository(), "stubs", "app", "server.mjs"), server); }
        }

        // Starts the host in console mode, with the named variables set in its environment.
        public void Start(params string[] variables)
        {
            ProcessStartInfo psi = Info("mono", "FactoryOSService.exe --console");
            // Every named variable gets the same value; only the names matter to the tests.
            foreach (string name in variables) { psi.EnvironmentVariables[name] = "from-host"; }
            Process = Process.Start(psi);
        }

        public Process Run(string file, string arguments)
        {
            return Process.Start(Info(file, arguments));
        }

        /// <summary>
        /// The working directory is the install folder, so the relative "FactoryOSService.exe"
        /// resolves there, and the redirected stdin is what lets a test close it to stop the host.
        /// </summary>
        private ProcessStartInfo Info(string file, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            psi.WorkingDirectory = Install;
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["FACTORYOS_HOME"] = Home;
            return psi;
        }

        public string Log()
        {
            string path = Path.Combine(Logs, "service.log");
            if (!File.Exists(path)) { return ""; }
            // Sharing ReadWrite and Delete lets the test read while the host still writes or
            // rotates the file.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        // Polls the log until the occurrence-th line holding text appears, and returns that line.
        public string WaitFor(string text, int occurrence = 1)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                // Each poll rereads the whole log, so occurrence counts matches from the start of
                // the file.
                string[] found = Array.FindAll(Log().Split('\n'), line => line.Contains(text));
                if (found.Length >= occurrence) { return found[occurrence - 1]; }
                // The timeout message carries the full log to show what did appear.
                if (DateTime.UtcNow > until) { throw new TimeoutException("No line \"" + text + "\" in service.log:\n" + Log()); }
                Thread.Sleep(100);
            }
        }

        public int ServerPid(string line)
        {
            // For "Server started, process 4321." the group captures 4321.
            return int.Parse(Regex.Match(line, "process (\\d+)\\.").Groups[1].Value);
        }

        private static string Repository()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binary's folder until one holds stubs; TrimEend is not needed
            // below, but TrimEnd('/') keeps GetDirectoryName from returning the same folder for a
            // path ending in a slash.
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) { dir = Path.GetDirectoryName(dir.TrimEnd('/')); }
            return dir;
        }

        // Stops whatever is still running: the host, a mono-service host and every server it started.
        public void Dispose()
        {
            if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(); }
            string lockFile = Path.Combine(Home, "service.lock");
            // SIGKILL ends a mono-service daemon the test left running.
            if (File.Exists(lockFile)) { Run("kill", "-KILL " + File.ReadAllText(lockFile).Trim()).WaitForExit(); }
            foreach (Match started in Regex.Matches(Log(), "Server started, process (\\d+)\\."))
            {
                // Errors are ignored because most logged servers have already exited.
                try { Process.GetProcessById(int.Parse(started.Groups[1].Value)).Kill(); } catch { }
            }
            // Runs only after every process is killed, and removes install and home together.
            Directory.Delete(root, true);
        }
    }
}
