/*
 * Drives Service1's non-public lifecycle methods through reflection and checks what each adds to
 * the day's log file, and checks the account and service name the installer registers. Logged
 * notes the log's length before an action and reads back only the bytes written after it, so each
 * assertion sees just that action's output. TickTests reuses Call and Logged to run the timer
 * handler.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using Xunit;

// Every test writes to the same day's log file beside the assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace actionableService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Computed once when the class loads, from the current culture's short date with each '/'
        /// turned into '_'.
        /// </summary>
        static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs",
            "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");

        /// <summary>Calls a non-public member of Service1 as the service host or timer would.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            // Invoke wraps any exception the target throws in a TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>What the action adds to the day's log file.</summary>
        public static string Logged(Action action)
        {
            // A missing file counts as length 0, so all of it is read as new output. This works
            // only while nothing else writes to the log during the action, which is why test
            // parallelization is turned off.
            long before = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            action();
            // If the action wrote nothing and the file still does not exist, this throws
            // FileNotFoundException.
            using (var reader = new StreamReader(LogFile))
            {
                reader.BaseStream.Seek(before, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void StartLogsAndArmsTheTwoMinuteTimer()
        {
            var service = new Service1();
            // The string[] is wrapped in an object[] so that Invoke gets one argument. A bare
            // string[] would convert to object[] and be taken as an empty argument list.
            Assert.Contains("Service is started at", Logged(() => Call(service, "OnStart", new object[] { new string[0] })));
            var timer = (Timer)typeof(Service1).GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
            Assert.True(timer.Enabled);
            // 120000 ms is two minutes.
            Assert.Equal(120000, timer.Interval);
            // Disabling the timer stops it from firing during later tests.
            timer.Enabled = false;
        }

        [Fact]
        public void StopLogsCompletion()
        {
            Assert.Contains("Service is Completed at", Logged(() => Call(new Service1(), "OnStop")));
        }

        [Fact]
        public void InstallerRegistersTheServiceAsLocalSystem()
        {
            // The Installers collection is non-generic, so it is cast before LINQ. Single() also
            // asserts there is exactly one installer of each kind.
            Installer[] installers = new ProjectInstaller().Installers.Cast<Installer>().ToArray();
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(new Service1().ServiceName, installers.OfType<ServiceInstaller>().Single().ServiceName);
        }
    }
}
