/*
 * Hotkey item extended with postal address fields and a map of devices keyed by int. DoCleanUp
 * passes that map to MiscUtils.DictionaryCleanUp.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace LanmeRen
{
	public class PointsItem : HotkeyItem, ICleanup
	{
		public string Address { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zip {get; set;}

		public Dictionary<int, DevicePoint> myDevices = new Dictionary<int, DevicePoint>();

		public void DoCleanUp()
		{
			MiscUtils.DictionaryCleanUp(myDevices);
		}
	}
}
