/*
 * Turns an access bitmask into menu entries. Bits 1, 2, 4 and 8 add Commands, Events, Locations
 * and Search in that order, and Settings is always appended last. For example, access 6 yields
 * Events, Locations and Settings. MasterPage depends on this order when it builds pages and picks
 * the first one to show.
 */
using Xamarin.Forms;

namespace LanmeRen
{
	public class MenuListData : System.Collections.Generic.List<MenuItem>
	{
		public MenuListData(int access)
		{
			var appInfo = DependencyService.Get<IAppInfoService>();
			// Bits are tested independently, so any combination, including none, is valid.
			if ((access & 1) > 0)
			{
				Add(new MenuItem()
				{
					Title = "Commands",
					IconSource = appInfo.ResourceName((int)FileSrc.COMMAND_MENU),
					TargetType = typeof(HotKeyPage)
				});
			}

			if ((access & 2) > 0)
			{
				Add(new MenuItem()
				{
					Title = "Events",
					IconSource = appInfo.ResourceName((int)FileSrc.EVENT_MENU),
					TargetType = typeof(EventsPage)
				});
			}

			if ((access & 4) > 0)
			{
				Add(new MenuItem()
				{
					Title = "Locations",
					IconSource = appInfo.ResourceName((int)FileSrc.LOCATION_MENU),
					TargetType = typeof(PointsPage)
				});
			}

			if ((access & 8) > 0)
			{
				Add(new MenuItem()
				{
					Title = "Search",
					IconSource = appInfo.ResourceName((int)FileSrc.SEARCH_MENU),
					TargetType = typeof(SearchPage)
				});
			}

			// Added regardless of access; MasterPage skips it when caching pages and pushes it
			// fresh instead.
			Add(new MenuItem()
			{
				Title = "Settings",
				IconSource = appInfo.ResourceName((int)FileSrc.SETTINGS_MENU),
				TargetType = typeof(SettingsPage)
			});
		}
	}
}
