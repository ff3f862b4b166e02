/*
 * Starts one service process for every test in the "service" collection and gives tests a Client
 * that talks to it. RunningService copies the build into a fresh temporary folder, launches it in
 * the foreground and returns only once its TCP port takes connections, so Clients built afterwards
 * can connect. Client opens a duplex channel to that address, attaches the credential headers to
 * every call made in its scope, and records the callbacks it receives. Callbacks arrive on other
 * threads, so both lists are guarded by a lock on States and WaitForExit blocks on that same
 * monitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using RootPaApp;
using Xunit;

namespace RootPaApp.Tests
{
    /// <summary>
    /// Starts the built RootPaApp.exe (the folder out/ that the README's build command fills)
    /// with mono-service in a folder of its own, and stops it after the tests.
    /// </summary>
    public class RunningService : IDisposable
    {
        /// <summary>
        /// The constructor probes port 8010, so the port here and the probe must stay the same.
        /// </summary>
        public const string Address = "net.tcp://localhost:8010/RootPA";
        public readonly string Folder;
        private readonly Process process;

        public RunningService()
        {
            string built = FindBuild();
            // A GUID in "N" form (32 hex digits) gives each run its own folder, so the lock file
            // and copies never meet an earlier run's.
            Folder = Path.Combine(Path.GetTempPath(), "rootpa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Only the files directly in the build folder are copied; subfolders are not.
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // --no-daemon keeps mono-service in the foreground, so this Process is the service
            // itself and Dispose can kill it; -l and -d put its lock file and working folder in
            // the copy.
            var start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + Path.Combine(Folder, "service.lock") + " -d:" + Folder + " RootPaApp.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            process = Process.Start(start);
            // Retries every 200 ms for up to 60 seconds; the loop ends only by returning after a
            // successful connect or by throwing.
            for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("localhost", 8010)) return;
                }
                catch (SocketException)
                {
                    // A service that has already exited fails at once instead of after the full
                    // minute.
                    if (process.HasExited || DateTime.Now > end)
                        throw new InvalidOperationException("the service did not open its endpoint");
                }
            }
        }

        public string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process run = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a program that fills the
                // pipe cannot block while nobody reads it.
                string output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                return output;
            }
        }

        private static string FindBuild()
        {
            // Walks up from the test binaries' folder to the first ancestor whose out folder holds
            // RootPaApp.exe, e.g. from repo/tests/bin/Debug through repo/tests and on to repo/out.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "out");
                if (File.Exists(Path.Combine(candidate, "RootPaApp.exe")))
                    return candidate;
            }
            throw new InvalidOperationException("out/RootPaApp.exe not found: run the README's build command");
        }

        public void Dispose()
        {
            // Waiting after Kill makes sure the process is gone before the test run ends.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Ties the name used by [Collection("service")] to one shared RunningService, which xUnit also
    /// hands to test constructors that ask for it.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<RunningService> { }

    /// <summary>
    /// A client of the running service, signed in with the UserName and Password headers,
    /// that records the callbacks it receives.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class Client : RootPAServiceCallbackIfc, IDisposable
    {
        /// <summary>
        /// Default for the constructor; the sign-in tests also pair it with a wrong user name.
        /// </summary>
        public const string Password = "PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Both lists are written from callback threads and guarded by locking States.
        /// </summary>
        public readonly List<ProvisioningState> States = new List<ProvisioningState>();
        public readonly List<byte[]> Trustlets = new List<byte[]>();
        public readonly RootPAServiceIfc Service;
        private readonly DuplexChannelFactory<RootPAServiceIfc> factory;
        private readonly OperationContextScope scope;

        public Client(string userName = "Standard", string password = Password)
        {
            // Up to three attempts, each with a new factory, because an aborted factory cannot be
            // reused; the open runs on a task so it can be given up after 5 seconds.
            for (int attempt = 1; ; attempt++)
            {
                factory = new DuplexChannelFactory<RootPAServiceIfc>(new InstanceContext(this),
                    new NetTcpBinding(SecurityMode.None), new EndpointAddress(RunningService.Address));
                Service = factory.CreateChannel();
                // Mono's net.tcp listener now and then loses a new connection: open with a bounded wait, then connect again.
                var channel = (IClientChannel)Service;
                if (Task.Run(() => channel.Open()).Wait(5000))
                    break;
                factory.Abort();
                // Passes after the first and second failures and fails the test on the third.
                Assert.True(attempt < 3, "the service did not take up the connection in 3 attempts");
            }
            // The scope makes this channel's context current on the constructing thread, so the
            // headers below go on every call made from that thread until Dispose.
            scope = new OperationContextScope((IContextChannel)Service);
            MessageHeaders headers = OperationContext.Current.OutgoingMessageHeaders;
            // The name and namespace must match what the service reads, or it receives no
            // credentials.
            headers.Add(MessageHeader.CreateHeader("UserName", "RootPA.RootPAServiceIfc", userName));
            headers.Add(MessageHeader.CreateHeader("Password", "RootPA.RootPAServiceIfc", password));
        }

        public void NotifyProvisioningState(ProvisioningState state, int error)
        {
            lock (States)
            {
                States.Add(state);
                // Wakes WaitForExit to look at the new state.
                Monitor.PulseAll(States);
            }
        }

        public void FeedbackTrustlet(byte[] trustlet)
        {
            lock (States)
            {
                // No pulse here: WaitForExit only wakes for provisioning states.
                Trustlets.Add(trustlet);
            }
        }

        /// <summary>
        /// Waits until the library's provisioning thread has reported its exit, and returns the states seen.
        /// </summary>
        public List<ProvisioningState> WaitForExit()
        {
            lock (States)
            {
                // Loops because any new state wakes the waiter; each wait allows 10 seconds since
                // the last state. States are never cleared, so on a client that already saw one
                // exit a second call returns at once.
                while (!States.Contains(ProvisioningState.PROVISIONING_STATE_THREAD_EXITING))
                {
                    Assert.True(Monitor.Wait(States, 10000), "no THREAD_EXITING callback");
                }
                // A copy, so callers can enumerate it while callbacks keep adding.
                return new List<ProvisioningState>(States);
            }
        }

        public void Dispose()
        {
            // The scope is closed first and the channel aborted rather than closed, so disposal
            // does not wait on the service.
            scope.Dispose();
            factory.Abort();
        }
    }
}
