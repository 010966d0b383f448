using System;
using Xamarin.Forms;

namespace LanmeRen {
  /// <summary>
  /// One input or output; SetStatus takes its state as a single hex digit and raises events on
  /// changes.
  /// </summary>
  public class IoPoint : ICleanup {
    public enum IoStateType {
      Unknown,
      Off,
      On,
      TzOverrideOff,
      TzOverrideOn,
      OverrideOff,
      OverrideOn,
      BypassedOff,
      BypassedOn,
      ArmedOff,
      ArmedOn,
      Trouble,
      AutoBypassedOff,
      AutoBypassedOn,
      LinkedBypassOff,
      LinkedBypassOn
    }

    public event EventHandler<IoStateType> PointStatusChanged;
    public event EventHandler<IoStateType> SearchStatusChanged;
    public event EventHandler<bool> AlarmStatusChanged;
    public object PointEventSource { get; set; }
    public object SearchEventSource { get; set; }
    public string DisplayName { get; set; }
    public int IoNo { get; set; }
    public IoStateType State { get; set; }

		/// <summary>
		/// Maps '0'-'9' and 'A'-'F' in either case to 0-15, the enum's range; any other character
		/// makes int.Parse throw.
		/// </summary>
		int convertStatusChar(char state) {
			switch (state) {
				case 'A': case 'a': return 10;
				case 'B': case 'b': return 11;
				case 'C': case 'c': return 12;
				case 'D': case 'd': return 13;
				case 'E': case 'e': return 14;
				case 'F': case 'f': return 15;
				default: return int.Parse(state.ToString());
			}
		}

    /// <summary>
    /// The alarm check runs before State is updated because it compares against the previous state.
    /// </summary>
    public void SetStatus(char status) {
      IoStateType newState = (IoStateType)convertStatusChar(status);

      // Check for alarm status change And fire alarm changed event
      if (AlarmStatusChanged != null) {      
        // Fires true when a point enters ArmedOn and false when it leaves it; repeating the same
        // state fires nothing.
        if(newState == IoStateType.ArmedOn && State != IoStateType.ArmedOn) {
          // alarm going off
          AlarmStatusChanged(this, true);
        } else if (newState != IoStateType.ArmedOn && State == IoStateType.ArmedOn) {
          // alarm cleared
          AlarmStatusChanged(this, false);
        }
      }

      // Check for status change to determine if we should fire changed event
      bool changed = State != newState;
      // PointStatusChanged and SearchStatusChanged fire only when the state actually changes, with
      // the registered source as sender when one is set.
      State = newState;
      // if the the status changed then fire the changed event
      if (changed) {
        // send changed event to page
        if (PointStatusChanged != null) 
          if (PointEventSource != null) 
            PointStatusChanged(PointEventSource, State);
          else
            PointStatusChanged(this, State);
        // send changed event to search
        if (SearchStatusChanged != null)
          if (SearchEventSource != null)
            SearchStatusChanged(SearchEventSource, State);
          else
            SearchStatusChanged(this, State);
      }
    }

    /// <summary>
    /// Removing all subscribers drops this point's references to the page and its rows.
    /// </summary>
    public void DoCleanUp() {
      // remove all event subscribers 
      PointStatusChanged = null;
      SearchStatusChanged = null;
      AlarmStatusChanged = null;
    }
  }
}
