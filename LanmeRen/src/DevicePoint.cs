/*
 * Holds one device's display data, state, alarm flag and its input and output points, and tells
 * listeners when the state or alarm changes. SetStatus raises StatusChanged once per object in
 * EventSource, using that object as sender, so a UI element can register itself to be the sender
 * it receives. With no registered sources, the device itself is the sender. DoCleanUp drops all
 * handlers and empties the collections.
 */
using System;
using System.Collections.Generic;

namespace LanmeRen
{
    public class DevicePoint : ICleanup
    {
        private bool _alarmChanged = false;

        public event EventHandler<bool> StatusChanged;

        public string DisplayName { get; set; }

        public int DeviceNo { get; set; }

        public bool State { get; set; }

        public bool Alarm { get; set; }

        public List<Object> EventSource = new List<Object>();


        /// <summary>
        /// Any alarm report also forces State to true; e.g. with Alarm false, OnAlarm(x, true) sets
        /// _alarmChanged, and SetStatus('1') raises the event even when State was already true.
        /// </summary>
        public void OnAlarm(Object sender, bool isAlarm)
        {
            _alarmChanged = !(isAlarm == Alarm);
            Alarm = isAlarm;
            SetStatus('1');
        }

        public void SetStatus(char status)
        {
            // Only '1' means active; any other character means inactive.
            bool newStatus = (status == '1');
            // An alarm flip raises StatusChanged once, even without a change of state.
            if ((newStatus != State)||(_alarmChanged))
            {
                _alarmChanged = false;
                State = newStatus;
                if (StatusChanged != null)
                {
                    if (EventSource.Count > 0)
                    {
                        foreach (Object s in EventSource)
                        {
                            StatusChanged(s, State);
                        }
                    }
                    else
                    {
                        StatusChanged(this, State);
                    }
                }
            }
            
        }

        public Dictionary<int, IoPoint> inputs = new Dictionary<int, IoPoint>();

        public Dictionary<int, IoPoint> outputs = new Dictionary<int, IoPoint>();

        public void DoCleanUp()
        {
            StatusChanged = null;
            MiscUtils.DictionaryCleanUp<int, IoPoint>(inputs);
            MiscUtils.DictionaryCleanUp<int, IoPoint>(outputs);
            MiscUtils.ListCleanUp<Object>(EventSource);
        }
    }
}
