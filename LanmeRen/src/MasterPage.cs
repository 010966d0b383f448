/*
 * Builds the main menu-and-detail shell from an access bitmask. One page per allowed menu entry,
 * except Settings, is created once and cached. Choosing an entry wraps the cached page in a new
 * red navigation bar as Detail, while Settings is pushed as a fresh page each time.
 * MessagingCenter messages toggle a Network toolbar item and start a one-time back-channel
 * connection. Unregister drops both subscriptions and forwards Unregister to each cached page. The
 * back button and the Logout item both lead to the same logout confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanmeRen
{
	public class MasterPage : MasterDetailPage, IUnregister
	{
		/// <summary>
		/// Its list's SelectedItem is cleared after each navigation, so tapping the same entry
		/// again still raises ItemSelected.
		/// </summary>
		MenuPage menuPage;

		/// <summary>
		/// Static and shared: each constructor replaces it with a new list holding Logout and Help,
		/// but not Network.
		/// </summary>
		public static List<ToolbarItem> MainToolbarItems { get; set; }
		/// <summary>
		/// Set true by the constructor; while true, OnBackButtonPressed turns a back press into the
		/// logout prompt.
		/// </summary>
		public static bool BackButtonEnabled { get; set; }

		/// <summary>
		/// Not part of MainToolbarItems; ProcessNetAvailable adds it to ToolbarItems only while
		/// connectivity is lost.
		/// </summary>
		ToolbarItem toolbarItemNetwork;
		ToolbarItem toolbarItemLogout;
		ToolbarItem toolbarItemHelp;

		/// <summary>
		/// Counts cached pages, with Settings excluded; for example, access 5 gives Commands and
		/// Locations, so 2.
		/// </summary>
		public int numberOfPages { get; protected set; }
		~MasterPage()
		{
			MiscUtils.DebugInfo("MasterPage Finalize");
		}
		/// <summary>
		/// Android only: the highlighted entry, kept so its colours can be reset when the selection
		/// is cleared.
		/// </summary>
		MenuItem selected = null;

		/// <summary>
		/// Keyed by page type and filled once, so each menu switch reuses the same instance and its
		/// state.
		/// </summary>
		Dictionary<Type, SOLVETORPage> Children = new Dictionary<Type, SOLVETORPage>();
		public MasterPage(int accessType)
		{
			// A failure anywhere in setup is only logged, and construction continues without the
			// remaining steps.
			try
			{
				BackButtonEnabled = true;

				var appInfo = DependencyService.Get<IAppInfoService>();
				string helpIcon = appInfo.ResourceName((int)FileSrc.HELP_MENU);
				string logoutIcon = appInfo.ResourceName((int)FileSrc.LOGOUT);
				string networkIcon = appInfo.ResourceName((int)FileSrc.NETWORK_MENU);

                toolbarItemLogout = new ToolbarItem()
                {
                    Icon = new FileImageSource() { File = logoutIcon },
                    Text = "Logout"
                };
                
				toolbarItemLogout.Clicked += OnLogoutButtonClicked;

                toolbarItemHelp = new ToolbarItem()
                {
                    Icon = new FileImageSource() { File = helpIcon },
                    Text = "Help"
                };
				// Help opens an action sheet of App.MenuOptions rather than one fixed page.
				toolbarItemHelp.Clicked += OnMenuUpButtonClicked;

                toolbarItemNetwork = new ToolbarItem()
				{
					Icon = new FileImageSource() { File = networkIcon },
					Text = "Network"
				};

				MainToolbarItems = new List<ToolbarItem>();
				MainToolbarItems.Add(toolbarItemLogout);
				MainToolbarItems.Add(toolbarItemHelp);

				menuPage = new MenuPage(accessType);
				// On Android, a null selection (which NavigateTo's own clearing causes) only
				// un-highlights the previous entry. On other platforms, null reaches NavigateTo,
				// which ignores it.
				menuPage.Menu.ItemSelected += (sender, e) =>
				{
					if (Device.RuntimePlatform == "Android")
					{
						var item = e.SelectedItem as MenuItem;
						if (item == null)
						{
							if (selected != null)
								selected.SetColors(false);
							return;
						}
						else
						{
							selected = item;
							selected.SetColors(true);
						}
					}
					NavigateTo(e.SelectedItem as MenuItem);
				};

				// Must run before Detail is set, which shows the first page in Children.
				numberOfPages = PopulatePages(accessType);

				Master = menuPage;

				// The first page the access allows, in menu order: Commands when access has bit 1.
				Detail = new MyNavigationPage(Children.Values.First())
				{
					BarBackgroundColor = Color.Red,
					BarTextColor = Color.White,
				};

                MessagingCenter.Subscribe<SocketService, string>(this, "NetworkAvailable", (sender, arg) =>
				{
                    ProcessNetAvailable(arg);
                });

				MessagingCenter.Subscribe<PointsPage, string>(this, "BackChannel", (sender, arg) =>
				{
					DoConnectBackChannel();
				});
            }
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("MasterPage:{0}", ex.Message));
			}
		}

		/// <summary>
		/// Walks the menu in order, creating each target type with Activator, so every type needs a
		/// public parameterless constructor and must be a SOLVETORPage. An exception stops the
		/// loop, keeps the pages added so far, and the count is still returned.
		/// </summary>
		int PopulatePages(int access)
		{
			try
			{
				foreach (MenuItem item in new MenuListData(access))
				{
					if (item.TargetType != typeof(SettingsPage))
					{
						SOLVETORPage page = (SOLVETORPage)Activator.CreateInstance(item.TargetType);
						Children.Add(item.TargetType, page);
					}
				}
			}
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("PopulatePages:{0}", ex.Message));
			}
			return Children.Count;
		}

		public void DoConnectBackChannel()
		{
			try
			{
				App.instance.ConnectBackChannel();
				// Unsubscribing after the connect makes later BackChannel messages do nothing. If
				// ConnectBackChannel throws, the subscription stays and the next message tries
				// again.
				MessagingCenter.Unsubscribe<PointsPage, string>(this, "BackChannel");
			}
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("DoConnectBackChannel:{0}", ex.Message));
			}
		}

		async void NavigateTo(MenuItem menu)
		{
			if (menu == null)
				return;

			if (menu.TargetType == typeof(SettingsPage))
			{
				// Pushed onto the current Detail stack, so back returns to the page the user was
				// on.
				await Detail.Navigation.PushAsync(new SettingsPage());
			}
			else
			{
				// Replacing Detail discards anything pushed onto the previous navigation stack;
				// the cached root page itself survives.
				Detail =  new MyNavigationPage(Children[menu.TargetType])
                {
                    BarBackgroundColor = Color.Red,
                    BarTextColor = Color.White,
                };
			}

			menuPage.Menu.SelectedItem = null;
			// Closes the menu drawer after either kind of navigation.
			IsPresented = false;
		}

		void ProcessNetAvailable(string arg)
		{
			try
			{
				// Matches "true" or "True". Any other value, "false" included, is treated as lost,
				// and a null arg throws and is logged.
				if (arg.EndsWith("rue"))
                {
                    // The Contains checks limit toasts to real transitions, so repeated messages
                    // with the same state change nothing.
                    if (ToolbarItems.Contains(toolbarItemNetwork))
                    {
                        MiscUtils.ToastInfo("Network Connectivity Recovered");
                        ToolbarItems.Remove(toolbarItemNetwork);
                    }
                }
				else
                {
                    if (!ToolbarItems.Contains(toolbarItemNetwork))
                    { 
                        MiscUtils.ToastError("Network Connectivity Lost");
                        // Index 0 puts Network ahead of the other toolbar items.
                        ToolbarItems.Insert(0, toolbarItemNetwork);
                    }
                }
			}
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("ProcessNetAvailable:{0}", ex.Message));
			}

		}

		protected override bool OnBackButtonPressed()
		{
			if (BackButtonEnabled)
			{
				OnLogoutButtonClicked(this, null);
				// Returning true stops the platform's default back handling even if the user
				// cancels the prompt.
				return true;
			}
			return base.OnBackButtonPressed();
		}

		public void Unregister()
		{
			try
			{
				MessagingCenter.Unsubscribe<PointsPage, string>(this, "BackChannel");
				MessagingCenter.Unsubscribe<SocketService, string>(this, "NetworkAvailable");
				// Each cached page is cast to IUnregister. An exception is logged and skips the
				// pages after it.
				foreach (SOLVETORPage page in Children.Values)
					((IUnregister)page).Unregister();
            }
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("MasterPage.Unregister:{0}", ex.Message));
			}
		}

		public async void OnMenuUpButtonClicked(object sender, EventArgs e)
		{
			// Option 0 does nothing, 1 pushes the legend and 2 pushes About. Cancel matches no
			// branch unless MenuOptions also contains it.
			var action = await DisplayActionSheet(null, "Cancel", null, App.MenuOptions);
			if (action == App.MenuOptions[0])
			{
				return;
			}
			if (action == App.MenuOptions[1])
			{
				await Detail.Navigation.PushAsync(new IoStatusLegendPage());
            }
			else if (action == App.MenuOptions[2])
			{
				await Detail.Navigation.PushAsync(new AboutPage());
            }
		}

		async void OnLogoutButtonClicked(object sender, EventArgs e)
		{
			try
			{
				// DisplayAlert returns true only for the "Logout" button.
				if (await DisplayAlert("LOGOUT", "Are you sure you want to logout of SOLVETOR Mobile?", "Logout", "Cancel"))
				{
					App.instance.Logout();
				}
			}
			catch (Exception ex)
			{
				MiscUtils.DebugException(string.Format("OnLogoutButtonClicked:{0}", ex.Message));
			}
		}
	}
}
