/*
 * Exercises the annotation manager through a test host, driving it by command lines, direct server
 * calls and sensor deliveries, then checking parameter values, subscriber notifications, the saved
 * configuration and the marks written to the host output. Each test starts a host on a temporary
 * configuration file and a shared StringWriter, and counts "UTC: n " entries there to see whether
 * marks were written. Timer behaviour is checked by sleeping and comparing mark counts before and
 * after. Parallel runs are turned off, which keeps these real-time sleeps and the host's output
 * free of interference from other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AnnotationHost;
using HostStandIns;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnnotationTests
{
    /// <summary>Records what a subscriber is told.</summary>
    public class Recorder : IParameterSubscriber2
    {
        /// <summary>
        /// Each notification's value and time stamp are kept in arrival order, so tests can check
        /// both how many notifications came and what they carried.
        /// </summary>
        public readonly System.Collections.Generic.List<Tuple<object, ulong>> Values = new System.Collections.Generic.List<Tuple<object, ulong>>();

        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            // Adds are serialized under a lock on the list itself.
            lock (Values)
                Values.Add(Tuple.Create(vPar, dwlTime));
        }
    }

    public class ManagerTests
    {
        /// <summary>
        /// Every host started by a test writes here, so marks from all of that test's hosts add up
        /// in one text.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// GetTempFileName creates an empty file, so a first start has no saved settings unless a
        /// test writes some beforehand.
        /// </summary>
        private readonly string configFile = Path.GetTempFileName();

        private Host Start(string appName = "EchoSounder")
        {
            // The synchronized wrapper serializes writes from timer callbacks and from test
            // commands into the one StringWriter.
            return new Host(appName, configFile, TextWriter.Synchronized(output));
        }

        private static object Get(Host host, string name)
        {
            object value;
            int result;
            // Names are given without the "Local/" prefix, and any nonzero result fails the
            // calling test right here.
            host.Server.GetParameter("Local/" + name, out value, out result);
            Assert.Equal(0, result);
            return value;
        }

        private static void Run(Host host, params string[] lines)
        {
            foreach (string line in lines)
                host.Run(line);
        }

        private int Marks()
        {
            // Each mark appears in the output as "UTC: " followed by a number and a space, so this
            // counts the marks written so far.
            return Regex.Matches(output.ToString(), @"UTC: \d+ ").Count;
        }

        [Fact]
        public void StartRestoresSettingsRunsTheTimerAndStopPausesIt()
        {
            // The settings are written before Start, so the values seen afterwards can only have
            // come from loading this file.
            File.WriteAllLines(configFile, new[] { "EventCounter=5", "TimerActive=True", "TimerInterval=1", "EventCounterText=Saved" });
            Host host = Start();
            Assert.Equal("Saved", Get(host, "AnnotationManager/EventCounterText"));
            // With a 1 s interval, 2.3 s leaves room for at least one timed mark even if the first
            // tick comes late.
            Thread.Sleep(2300);
            Assert.True(Marks() >= 1);
            host.Shutdown();
            int marks = Marks();
            Thread.Sleep(1500);
            // An unchanged count across 1.5 s shows that Shutdown stopped the timer.
            Assert.Equal(marks, Marks());
            // The saved counter must match the live value after shutdown, which can be above 5 if
            // marks counted it up.
            Assert.Contains("EventCounter=" + Get(host, "AnnotationManager/EventCounter"), File.ReadAllLines(configFile));
        }

        [Fact]
        public void SettingsChangedInOneRunAreThereAfterANewStart()
        {
            Host host = Start();
            Run(host, "set AnnotationManager/EventCounterText Buoy", "set AnnotationManager/EventCounterAddTime 1", "event");
            host.Shutdown();
            Host next = Start();
            Assert.Equal("Buoy", Get(next, "AnnotationManager/EventCounterText"));
            Assert.Equal(true, Get(next, "AnnotationManager/EventCounterAddTime"));
            // A single event counts the counter up from 0 to 1, and that value survives the
            // restart.
            Assert.Equal(1, Get(next, "AnnotationManager/EventCounter"));
            // AnnotationText is not restored, so it starts empty after a restart.
            Assert.Equal("", Get(next, "AnnotationManager/AnnotationText"));
        }

        [Fact]
        public void ParametersCarryRangesAndDescriptionsAndWritesNotifySubscribersAndSave()
        {
            Host host = Start();
            object attribute;
            int result;
            host.Manager.GetParameterAttribute_r("EventCounter", "Maximum", out attribute, out result);
            Assert.Equal(100000, attribute);
            host.Manager.GetParameterAttribute_r("TimerInterval", "Maximum", out attribute, out result);
            Assert.Equal(3600, attribute);
            host.Manager.GetParameterAttribute_r("TimerInterval", "Description", out attribute, out result);
            Assert.Equal("Timer interval [s]", attribute);

            Recorder recorder = new Recorder();
            int cookie;
            object value;
            host.Server.Subscribe("Local/AnnotationManager/EventCounterText", recorder, out cookie, out value, out result);
            Run(host, "set AnnotationManager/EventCounterText Wreck", "set AnnotationManager/EventCounterText Wreck", "set AnnotationManager/EventCounter 7");
            // The second write carries the same text, so only one notification arrives.
            Assert.Equal(new object[] { "Wreck" }, recorder.Values.Select(v => v.Item1));
            Assert.Equal("7", host.Configuration.GetStrValue("EventCounter"));
            // Setting the counter also writes a mark carrying the new number.
            Assert.Contains("UTC: 7 ", output.ToString());
        }

        [Fact]
        public void OutOfRangeOrUnknownWritesFailAndChangeNothing()
        {
            Host host = Start();
            Run(host, "set AnnotationManager/EventCounter 200000", "set AnnotationManager/TimerInterval -1", "set AnnotationManager/TimerActive maybe", "set AnnotationManager/Nothing 1");
            // Each of the four rejected writes prints "result 1".
            Assert.Equal(4, Regex.Matches(output.ToString(), "result 1").Count);
            Assert.Equal(0, Get(host, "AnnotationManager/EventCounter"));
            // 0 and 60 are the starting values, left in place by the failed writes.
            Assert.Equal(60, Get(host, "AnnotationManager/TimerInterval"));
            string info;
            host.Manager.GetErrorInformation(out info);
            Assert.Contains("Nothing", info);
        }

        [Fact]
        public void EventCountsUpAndDownAndWraps()
        {
            Host host = Start();
            Run(host, "event", "event", "event");
            // With no extra parts switched on, a mark is just the number and a space, so the first
            // event from 0 prints "UTC: 1 ".
            Assert.Contains("UTC: 1 " + Environment.NewLine, output.ToString());
            Assert.Equal(3, Get(host, "AnnotationManager/EventCounter"));
            Run(host, "set AnnotationManager/EventCounterDecrease 1", "event");
            Assert.Equal(2, Get(host, "AnnotationManager/EventCounter"));
            Run(host, "set AnnotationManager/EventCounter 0", "event");
            // Counting down from 0 wraps to 9999.
            Assert.Equal(9999, Get(host, "AnnotationManager/EventCounter"));
            Run(host, "set AnnotationManager/EventCounterDecrease 0", "event");
            // Counting up from 9999 wraps to 0.
            Assert.Equal(0, Get(host, "AnnotationManager/EventCounter"));
        }

        [Fact]
        public void EventTextHasNumberTimePositionDistanceAndTextAndIsCutAt80()
        {
            Host host = Start();
            Run(host, "set AnnotationManager/EventCounter 3", "set AnnotationManager/EventCounterAddTime 1", "set AnnotationManager/EventCounterAddPosition 1",
                "set AnnotationManager/EventCounterAddDistance 1", "set AnnotationManager/EventCounterAddText 1", "set AnnotationManager/EventCounterText TEXT",
                "pos 54.5 -10.25 12.3456", "event");
            // Counter 3 becomes 4. 54.5 is 54 degrees and 0.5 × 60 = 30 minutes, giving
            // 5430.0000,N, and -10.25 gives 10 degrees 15 minutes west, 01015.0000,W. Distance
            // 12.3456 is rounded to three decimals, 12.346.
            Assert.Matches(@"^4 \d\d:\d\d:\d\d 5430\.0000,N,01015\.0000,W 12\.346 TEXT $", (string)Get(host, "AnnotationManager/AnnotationText"));
            // After "4 " the time of day takes eight characters, HH:mm:ss, from index 2 onward.
            TimeSpan markTime = TimeSpan.Parse(((string)Get(host, "AnnotationManager/AnnotationText")).Substring(2, 8));
            // A 5 s tolerance is allowed, and the check is skipped in the first seconds after
            // midnight, when the time of day has just wrapped.
            Assert.True(Math.Abs((DateTime.UtcNow.TimeOfDay - markTime).TotalSeconds) < 5 || DateTime.UtcNow.TimeOfDay.TotalSeconds < 5);

            Run(host, "pos -0.5 0.25 1", "event");
            // Negative values switch the hemisphere letters to S and W, and positive values give N
            // and E, so -0.5 becomes 0030.0000,S and 0.25 becomes 00015.0000,E.
            Assert.Contains(" 0030.0000,S,00015.0000,E 1.000 ", (string)Get(host, "AnnotationManager/AnnotationText"));

            Run(host, "set AnnotationManager/EventCounterText " + new string('x', 90), "event");
            // 90 characters of text push the annotation past 80 characters, so it is cut to 80 and
            // a warning is written.
            Assert.Equal(80, ((string)Get(host, "AnnotationManager/AnnotationText")).Length);
            Assert.Contains("Warning: Too long annotation", output.ToString());
        }

        [Fact]
        public void TimedMarksFollowTheTimerAndStopDuringReplay()
        {
            Host host = Start();
            Run(host, "set AnnotationManager/TimerInterval 1", "set AnnotationManager/TimerActive 1");
            Thread.Sleep(2300);
            Assert.True(Marks() >= 2);

            Run(host, "set TransceiverMgr/Replay 1");
            // Starting replay clears the annotation text.
            Assert.Equal("", Get(host, "AnnotationManager/AnnotationText"));
            int marks = Marks();
            Thread.Sleep(1500);
            // During replay no timed marks are written, even though the timer is still active.
            Assert.Equal(marks, Marks());

            Run(host, "set TransceiverMgr/Replay 0");
            Thread.Sleep(1500);
            // Ending replay resumes the timed marks without the timer being set again.
            Assert.True(Marks() > marks);

            Run(host, "set AnnotationManager/TimerActive 0");
            marks = Marks();
            Thread.Sleep(1500);
            Assert.Equal(marks, Marks());
        }

        [Fact]
        public void TimeStampedWritesRunTheHandlersWithTheNewValue()
        {
            Host host = Start();
            // ToFileTime gives the stamp in the 100 ns file-time format that the server takes.
            ulong time = (ulong)DateTime.Now.ToFileTime();
            int result;
            host.Server.SetParameterByTime("Local/AnnotationManager/EventCounter", 7, time, null, out result);
            // A time-stamped counter write builds the annotation just as a command would, here "7
            // ".
            Assert.Equal("7 ", Get(host, "AnnotationManager/AnnotationText"));

            host.Server.SetParameterByTime("Local/AnnotationManager/TimerInterval", 1, time, null, out result);
            host.Server.SetParameterByTime("Local/AnnotationManager/TimerActive", 1, time, null, out result);
            Thread.Sleep(2300);
            // The counter write gave one mark, and the 1 s timer at least two more within 2.3 s.
            Assert.True(Marks() >= 3);

            host.Server.SetParameterByTime("Local/AnnotationManager/TimerInterval", 3600, time, null, out result);
            int marks = Marks();
            Thread.Sleep(1500);
            // Changing the interval to 3600 s restarts the timer, so no mark follows within 1.5 s.
            Assert.Equal(marks, Marks());
        }

        [Fact]
        public void TheApplicationBI60HasNoTimedMarksAndNoInfoText()
        {
            Host host = Start("bi60");
            Run(host, "set AnnotationManager/TimerInterval 1", "set AnnotationManager/TimerActive 1", "info HELLO");
            Thread.Sleep(1500);
            // For the application "bi60" the timer settings and the info command produce neither
            // marks nor annotation text.
            Assert.Equal(0, Marks());
            Assert.Equal("", Get(host, "AnnotationManager/AnnotationText"));
            Run(host, "event");
            // A manual event still writes a mark for this application.
            Assert.Equal(1, Marks());
        }

        [Fact]
        public void InfoTextBecomesTheAnnotationTextWithTheDataTime()
        {
            Host host = Start();
            Recorder recorder = new Recorder();
            int cookie, result;
            object value;
            host.Server.Subscribe("Local/AnnotationManager/AnnotationText", recorder, out cookie, out value, out result);
            DateTime time = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
            host.SensorDataManager.Deliver("Info.Text", "HELLO", time);
            host.SensorDataManager.Deliver("Info.Text", "HELLO", time.AddSeconds(1));
            // Unlike repeated set commands, delivering the same info text twice notifies twice.
            Assert.Equal(new object[] { "HELLO", "HELLO" }, recorder.Values.Select(v => v.Item1));
            // The notification carries the delivered data time as a UTC file time, not the time
            // the text was received.
            Assert.Equal((ulong)time.AddSeconds(1).ToFileTimeUtc(), recorder.Values[1].Item2);
        }

        [Fact]
        public void ProviderEnumeratesAndSerializesItsParameters()
        {
            Host host = Start();
            string name;
            int result, count;
            host.Manager.GetParameterCount_r(out count, out result);
            host.Manager.GetFirstParameter_r(out name, out result);
            // The first name plus count − 1 further calls covers every parameter once.
            string[] names = new[] { name }.Concat(Enumerable.Range(1, count - 1).Select(i => { host.Manager.GetNextParameter_r(out name, out result); return name; })).ToArray();
            Assert.Equal(12, names.Distinct().Count());
            host.Manager.GetNextParameter_r(out name, out result);
            // Asking past the last parameter returns a nonzero result.
            Assert.NotEqual(0, result);

            StructuredParameterStorage info = new StructuredParameterStorage();
            host.Manager.SerializeParameterInfo_r("EventCounter", info, out result);
            Assert.Equal("0", info.GetStrValue("Minimum"));
            Assert.Equal("Event counter", info.GetStrValue("Description"));
            host.Manager.SetParameterAttribute_r("EventCounter", "Maximum", 5, out result);
            // Attributes can be read and serialized, but writing one is rejected.
            Assert.NotEqual(0, result);
        }
    }
}
