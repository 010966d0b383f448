/*
 * Unit-tests the status objects and helpers without a phone. It covers IoPoint status characters
 * and the events they raise, and DevicePoint's reaction to its inputs' alarms and to repeated
 * status. It also covers clean-up, the state-to-icon lookup, restarting the timer, and a queue
 * that skips duplicates. Handlers capture events into lists, which are compared in order.
 */
using System.Collections.Generic;
using System.Threading;
using LanmeRen;
using Xunit;

namespace LanmeRen.Tests
{
    public class StatusRulesTests
    {
        [Fact]
        public void IoPointRaisesAlarmOnlyWhenEnteringOrLeavingArmedOn()
        {
            var point = new IoPoint();
            var alarms = new List<bool>();
            var states = new List<IoPoint.IoStateType>();
            point.AlarmStatusChanged += (s, alarm) => alarms.Add(alarm);
            point.PointStatusChanged += (s, state) => states.Add(state);

            // Four characters give only three state events, and alarm events come only on entering
            // ArmedOn (true) and on leaving it (false).
            point.SetStatus('1');
            point.SetStatus('A');
            point.SetStatus('a');
            point.SetStatus('9');

            Assert.Equal(new[] { true, false }, alarms);
            Assert.Equal(new[] { IoPoint.IoStateType.Off, IoPoint.IoStateType.ArmedOn, IoPoint.IoStateType.ArmedOff }, states);
        }

        [Fact]
        public void IoPointReportsItsRowAsSender()
        {
            var row = new object();
            // Events report PointEventSource as their sender.
            var point = new IoPoint { PointEventSource = row };
            object sender = null;
            point.PointStatusChanged += (s, state) => sender = s;

            point.SetStatus('F');

            Assert.Same(row, sender);
            Assert.Equal(IoPoint.IoStateType.LinkedBypassOn, point.State);
        }

        [Fact]
        public void DevicePointAlarmMakesItActiveAndRecolours()
        {
            var device = new DevicePoint();
            var input = new IoPoint();
            // Wiring the input's alarm event to OnAlarm makes the device follow that input.
            input.AlarmStatusChanged += device.OnAlarm;
            var changes = new List<bool>();
            device.StatusChanged += (s, state) => changes.Add(state);

            device.SetStatus('1');
            input.SetStatus('A');

            Assert.True(device.State);
            Assert.True(device.Alarm);
            // One true comes from the device's own status and one from the input's alarm.
            Assert.Equal(new[] { true, true }, changes);

            input.SetStatus('9');
            Assert.False(device.Alarm);
            // Clearing the input's alarm raises exactly one more change.
            Assert.Equal(3, changes.Count);
        }

        [Fact]
        public void DevicePointRaisesOncePerRegisteredButton()
        {
            var device = new DevicePoint();
            var buttons = new List<object> { new object(), new object() };
            device.EventSource.AddRange(buttons);
            var senders = new List<object>();
            device.StatusChanged += (s, state) => senders.Add(s);

            device.SetStatus('1');
            // The second identical status raises nothing, while the first raises once per
            // EventSource entry, with that entry as sender, in list order.
            device.SetStatus('1');

            Assert.Equal(buttons, senders);
        }

        [Fact]
        public void DevicePointCleanUpDropsSubscribersAndPoints()
        {
            var device = new DevicePoint();
            var input = new IoPoint();
            bool raised = false;
            input.PointStatusChanged += (s, e) => raised = true;
            device.inputs.Add(7, input);
            device.EventSource.Add(new object());

            // Clean-up must remove the input's subscribers as well as empty both collections.
            device.DoCleanUp();
            input.SetStatus('2');

            Assert.False(raised);
            Assert.Empty(device.inputs);
            Assert.Empty(device.EventSource);
        }

        [Theory]
        [InlineData(IoPoint.IoStateType.Unknown, "yellow_qm.png")]
        [InlineData(IoPoint.IoStateType.OverrideOff, "orange_warn.png")]
        [InlineData(IoPoint.IoStateType.BypassedOff, "green_hollow_circle.png")]
        [InlineData(IoPoint.IoStateType.ArmedOn, "warn.png")]
        [InlineData(IoPoint.IoStateType.LinkedBypassOn, "green_warn.png")]
        public void GetStateMapsInputStatesToTheirIcons(IoPoint.IoStateType state, string icon)
        {
            Assert.Equal(icon, IoPage.GetState(state, DevicePage.InputImages));
        }

        [Fact]
        public void GetStateWithoutImagesGivesNoIcon()
        {
            // With a two-entry image array, On maps to an empty string.
            Assert.Equal("", IoPage.GetState(IoPoint.IoStateType.On, new[] { "a.png", "b.png" }));
        }

        [Fact]
        public void TimerStoppedAndStartedAgainRunsOneLoop()
        {
            var timer = new Timer(1);
            int elapsed = 0;
            var first = new ManualResetEventSlim();
            timer.Elapsed += (s, e) => { Interlocked.Increment(ref elapsed); first.Set(); };

            timer.Start();
            Assert.True(first.Wait(10000));
            timer.Stop();
            timer.Start();
            // Stop then Start must leave a single loop, so the count stays between 1 and 3 over
            // this wait.
            Thread.Sleep(2600);
            timer.Stop();

            Assert.InRange(elapsed, 1, 3);
        }

        [Fact]
        public void EnqueueUniqueSkipsAnItemAlreadyQueued()
        {
            var queue = new LanmeRen.ConcurrentQueue<string>();
            queue.EnqueueUnique("12|255|255");
            queue.EnqueueUnique("17");
            // The repeat is skipped while the same item is still queued.
            queue.EnqueueUnique("12|255|255");

            Assert.Equal(2, queue.Count());
            Assert.Equal("12|255|255", queue.Dequeue());
            // Once dequeued, the item may be queued again, and the queue then holds "17" and it.
            queue.EnqueueUnique("12|255|255");
            Assert.Equal(2, queue.Count());
        }
    }
}
