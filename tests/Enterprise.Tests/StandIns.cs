/*
 * Starts and stops the external processes the tests run against, and records what the objects
 * under test raise. Each StandIns subclass starts its processes in its constructor and waits for
 * each one's first output line. A background task then copies the rest of that output into a
 * shared buffer, which Printed polls. Dispose kills every process it started. EventQueue binds to
 * all public events of an object and hands them back one at a time, matched by exact type. Test
 * parallelization is off for the whole assembly, so fixtures do not run at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    // Starts the stand-ins from the test output folder, as the README starts them, and stops them after.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Every process Start launches, in start order, so Dispose can kill each one.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        readonly StringBuilder output = new StringBuilder();

        public bool Printed(string text)
        {
            // Takes the same lock as the reader task and gives up after 5000 ms, returning false
            // instead of failing.
            return SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(text); }, 5000);
        }

        public Process Start(string file, string arguments, string readyLine)
        {
            // Without a ready line, output is not redirected and goes straight to the console.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = readyLine != null, RedirectStandardInput = true });
            processes.Add(process);
            if (readyLine != null)
            {
                // Blocks until the first line is printed; a null from a process that ended becomes
                // "" so the assertion fails.
                Assert.Contains(readyLine, process.StandardOutput.ReadLine() ?? "");
                // Keeps draining the output so later lines reach Printed.
                Task.Run(() =>
                {
                    for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                        lock (output)
                            output.AppendLine(line);
                });
            }
            return process;
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Kill(true) also ends child processes, and WaitForExit returns only after the
                // process is gone.
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit();
            }
        }
    }

    public class AgnesStandIns : StandIns
    {
        public AgnesStandIns()
        {
            File.Delete("/tmp/blueaccess-pos"); // links a killed socat left behind
            File.Delete("/tmp/blueaccess-dongle");
            Start("socat", "pty,raw,echo=0,link=/tmp/blueaccess-pos pty,raw,echo=0,link=/tmp/blueaccess-dongle", null);
            // socat creates its links after it starts, so this waits for the link before the next
            // process opens it.
            Assert.True(SpinWait.SpinUntil(() => File.Exists("/tmp/blueaccess-dongle"), 5000), "socat made no pty");
            Start("dotnet", "BlueAccessDongle.dll /tmp/blueaccess-dongle", "dongle stand-in");
            Start("dotnet", "AgnesBackend.dll 8089", "backend stand-in");
        }
    }

    public class AgentStandIn : StandIns
    {
        public Process Agent;

        public AgentStandIn()
        {
            Restart();
        }

        public void Restart()
        {
            // Does not stop the previous Agent, which stays in processes until Dispose.
            Agent = Start("dotnet", "BaxiAgent.dll 6000", "agent stand-in");
        }
    }

    // Collects every event of the objects under test, in order.
    public class EventQueue
    {
        readonly BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();

        public T Subscribe<T>(T source)
        {
            // Uses the events of the static type T, and fails if a handler type cannot bind to
            // Add's (object, EventArgs) signature.
            foreach (var e in typeof(T).GetEvents())
                e.AddEventHandler(source, Delegate.CreateDelegate(e.EventHandlerType, this, GetType().GetMethod(nameof(Add))));
            return source;
        }

        public void Add(object sender, EventArgs e)
        {
            events.Add(e);
        }

        public T Next<T>() where T : EventArgs
        {
            // Drops events of other types, and only exact type matches count, so subclasses are
            // skipped. Times out after 10 s with no new event.
            while (events.TryTake(out var e, 10000))
                if (e.GetType() == typeof(T))
                {
                    Thread.Sleep(100); // AgnesHost clears IsBusy after the handler returns
                    return (T)e;
                }
            throw new TimeoutException("no " + typeof(T).Name);
        }
    }
}
