/*
 * Shows a tappable list of hotkey commands fetched from the server, and runs the chosen one after
 * the user confirms. The constructor registers reply handlers for the fetch and execute commands,
 * then sends the first fetch. Each fetch reply adds its entries to _hotkeys and asks for the next
 * page, passing how many hotkeys have arrived so far. Execution results come back separately
 * through the "HE" message, which Unregister stops listening for.
 */
using System;
using Xamarin.Forms;
using System.Collections.ObjectModel;

namespace LanmeRen {
  class HotKeyPage : SOLVETORPage {
    /// <summary>
    /// Count of hotkeys added so far; it is sent with every fetch so the next reply continues from
    /// there.
    /// </summary>
    int _hotkeysRecvd;
    ListView _keyList = new ListView() {
      RowHeight = 75
    };
    /// <summary>
    /// Bound as the list's ItemsSource, so each hotkey added by OnHotkeyConfigure appears as a new
    /// row with no further refresh.
    /// </summary>
    ObservableCollection<HotkeyItem> _hotkeys = new ObservableCollection<HotkeyItem>();

    public HotKeyPage() {
      try {
        this.Title = "  Commands";
        this.BackgroundColor = Color.White;
        _keyList.BackgroundColor = Color.White;
        _keyList.SeparatorColor = Color.Red;
        _keyList.ItemsSource = _hotkeys;
        _keyList.ItemTemplate = new DataTemplate(typeof(HotkeyItem));
        AbsoluteLayout al = new AbsoluteLayout();
        AbsoluteLayout.SetLayoutBounds(_keyList, new Rectangle(
          0, 0.3, 1, 0.98));
        AbsoluteLayout.SetLayoutFlags(_keyList, AbsoluteLayoutFlags.All);
        al.Children.Add(_keyList);

        // Asks for confirmation first. ExecuteHotkeyCmd returns false both when the send reports
        // failure and when it throws, and either case shows the toast. Clearing SelectedItem
        // afterwards removes the row highlight, after Cancel as well.
        _keyList.ItemTapped += async (sender, e) =>
        {
          var item = (HotkeyItem)e.Item;
          bool choice = await DisplayAlert(null, item.DisplayName, "Execute", "Cancel");
          if (choice == true) {
            if (!ExecuteHotkeyCmd(item)) {
              MiscUtils.ToastError("Command Execution failed, check connectivity!");
            }
          }

          ((ListView)sender).SelectedItem = null;
        };

        Padding = new Thickness(0, 20, 0, 0);

        this.Content = al;

        foreach (ToolbarItem ti in MasterPage.MainToolbarItems)
          ToolbarItems.Add(ti);

        MessagingCenter.Subscribe<SocketService, string>(this, "HE", (sender, arg) =>
        {
          OnExecuteHotkeyComplete(arg);
        });

        // Both handlers are registered before SendHotkeyCmd, so the first reply already has a
        // handler.
        App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetHotkeys, OnHotkeyConfigure);
        App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ExecuteHotkey, OnSendHotkeyComplete);
        SendHotkeyCmd();
      } catch (Exception ex) {
        MiscUtils.DebugException($"HotKeyPage:{ex.Message}");
      }
    }

    public override void Unregister() {
      try {
        MessagingCenter.Unsubscribe<SocketService, string>(this, "HE");
      } catch (Exception ex) {
        MiscUtils.DebugException($"HotKeyPage.Unregister:{ex.Message}");
      }
    }

    private void SendHotkeyCmd() {
      try {
        // The offset starts at 0 from the constructor; after a page of five entries it is 5.
        App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetHotkeys, _hotkeysRecvd.ToString());
      } catch (Exception ex) {
        MiscUtils.DebugException($"SendHotkeyCmd:{ex.Message}");
      }
    }

    bool ExecuteHotkeyCmd(HotkeyItem cmd) {
      try {
        return App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteHotkey, cmd.commandIndex.ToString());
      } catch (Exception ex) {
        MiscUtils.DebugException($"ExecuteHotkeyCmd:{ex.Message}");
        return false;
      }
    }

    async void OnExecuteHotkeyComplete(string data) {
      char[] dsplit = { '|' };
      // The reply is split on '|' and needs at least two parts: "A|0" shows "A completed with a
      // status of 0", while a single part shows nothing.
      if (!MiscUtils.ErrorWasReturned(data, "OnExecuteHotkeyComplete", out _, false)) {
        string[] parts = data.Split(dsplit);
        if (parts.Length > 1)
          await DisplayAlert(null, parts[0] + " completed with a status of " + parts[1], "OK");
      }
    }

    void OnSendHotkeyComplete(string data) {
      MiscUtils.ErrorWasReturned(data, "OnSendHotkeyComplete", out _, false);
    }

    void OnHotkeyConfigure(string data) {
      try {

        // Each reply is one page of hotkeys; a reply starting with "-1" ends the paging loop.
        if (!MiscUtils.ErrorWasReturned(data, "OnHotkeyConfigure", out _, false))
          if (data.Length > 0) {
            char[] dsplit = { '|', '~' };
            // Only the end marker stops the fetch; an entry's own "-1" does not.
            if (!data.StartsWith("-1")) {
              // Only '|' is passed to TrimDelimiter, but the split below breaks entries on both
              // '|' and '~'.
              data = MiscUtils.TrimDelimiter(data, dsplit[0]);
              string[] dparts = data.Split(dsplit);
              foreach (string element in dparts) {
                MiscUtils.IndexedStruct parts = MiscUtils.DecodeIndexedParameter(element);
                // Elements decoded with index -1 are skipped and not counted, so they do not move
                // the fetch offset.
                if (parts.index != -1) {
                  _hotkeys.Add(new HotkeyItem() {
                    DisplayName = parts.name,
                    commandIndex = parts.index
                  });
                  _hotkeysRecvd++;
                }
              }
              // Requests the next page even if this reply added nothing. Only an error, an empty
              // reply, an exception or the "-1" marker stops the loop.
              SendHotkeyCmd();
            }
          }
      } catch (Exception ex) {
        MiscUtils.DebugException($"OnHotkeyConfigure: {ex.Message}");
      }
    }
  }
}
