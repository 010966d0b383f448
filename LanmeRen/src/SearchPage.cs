/*
 * Lets the user pick a search type (code, name or reader), enter text, send the matching command
 * through App.instance.netManager, and show the returned event log as rows in a list.
 * InitiateSearch picks the header layout in DoLabeling, starts a 30 second timeout and sends the
 * request. The registered OnGetLogBy*Response handlers catch errors and not-found replies, rebuild
 * the column grid, and for names or readers may ask the user to pick one and send RefineSearch. An
 * "SE" message makes the page request GetQueryResults. OnQueryResults stops the timeout and passes
 * the payload to the GetLogBy*Response method named by its first character, which fills _events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using LanmeRen.Helpers;


namespace LanmeRen
{
  class SearchPage : SOLVETORPage
  {
    SearchBar _searchBar;
    Picker _picker;
    ListView _eventList = new ListView();
    /// <summary>
    /// Bound as the ListView's ItemsSource in CreateEventListView, so adding or clearing entries
    /// here updates the visible rows.
    /// </summary>
    ObservableCollection<FourColumnTextView> _events = new ObservableCollection<FourColumnTextView>();
    ScrollView _scrollView = new ScrollView() { Orientation = ScrollOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand };
    Label _listLabel;
    Label _buttonLabel;
    Grid _columnGrid;
    StackLayout _resultTableLayout;
    UserButton _cardsButton;
    StackLayout _buttonStack;
    AbsoluteLayout _overLayout;
    AbsoluteLayout _pageLayout;
    StackLayout _scrollStack;
    ContentView _labelingView;
    /// <summary>
    /// Each set adds up to 800 (200+320+280 and 200+296+128+176), matching the 800 WidthRequest of
    /// the page stack and list. The three-column set keeps a fourth entry of 0 so either array can
    /// be given to FourColumnTextView.ColumnWidths.
    /// </summary>
    double[] _column3Widths = { 200, 320, 280, 0 };
    double[] _column4Widths = { 200, 296, 128, 176 };
    /// <summary>
    /// Set by InitiateSearch to ListLabeling or ButtonActionLabeling and called by the
    /// GetLogBy*Response methods, so the header above the results matches the search type.
    /// </summary>
    LabelSetupDelegate DoLabeling;

    ActivityIndicator ai;

    /// <summary>
    /// Starts or stops the activity spinner, which is the only busy indicator on the page; the null
    /// check lets it be called before the spinner exists.
    /// </summary>
    void busy(bool isBusy)
        {
            if (ai != null)
                ai.IsRunning = isBusy;
       }

    /// <summary>
    /// Builds the whole view tree, then wires the toolbar, the "SE" message and the server response
    /// handlers. The order matters: _picker, _eventList and _columnGrid must exist before the
    /// layouts that hold them are built.
    /// </summary>
    public SearchPage()
    {
      Title = "  Search";
      BackgroundColor = Color.Black;

      var helpIcon = DependencyService.Get<IAppInfoService>().ResourceName((int)FileSrc.HELP_MENU);

      // These run before the layouts below because _picker and _eventList are placed into those
      // layouts as children.
      CreateEventListView();
      CreateSearchTypeSelection();
      _searchBar = new SearchBar();
      _searchBar.Placeholder = "Enter search criteria";
      _searchBar.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(SearchBar));
      _searchBar.SearchCommand = new Command(() => 
      {
        InitiateSearch(_picker.SelectedIndex);
      });
      _searchBar.CancelButtonColor = Color.Red;
      _searchBar.TextChanged += OnTextChanged;

      // On Android the bar is centred. It gets a fixed height of 35 only when the service reports
      // SDK version 24.
      if (Device.RuntimePlatform == "Android") {
        _searchBar.HorizontalOptions = LayoutOptions.Center;
        _searchBar.VerticalOptions = LayoutOptions.Center;

        if (DependencyService.Get<IAppInfoService>().GetSdkVersion() == 24) {
          _searchBar.HeightRequest = 35;
        }
      }

      Label dummyLabel = new Label() { FontSize = 15, }; 
      Label activity_msg = new Label() { FontSize = 15, };

       ai = new ActivityIndicator();
            ai.HorizontalOptions = LayoutOptions.CenterAndExpand;
            ai.Color = Color.Lime;
            ai.IsEnabled = true;
            ai.IsVisible = true;

          StackLayout activityLayout = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        Children = {
            ai, activity_msg, 
          }
        };
      
                    _listLabel = new Label
                    {
                        BackgroundColor = Color.White,
                        TextColor = Color.Black,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = 20,
                    };

      _buttonLabel = new Label { 
        TextColor = Color.Black, 
        BackgroundColor = Color.White,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalTextAlignment = TextAlignment.Center, 
        HorizontalOptions = LayoutOptions.CenterAndExpand, 
        FontSize = 20,
      };

      // Starts with a four-column header. The response handlers replace it later with a three- or
      // four-column grid for each search.
      CreateColumnLabels(4);

      _resultTableLayout = new StackLayout
      {
        Children = {
            _columnGrid, _eventList
          }
      };
      
      _scrollView.Content = _resultTableLayout;

      _cardsButton = new UserButton() { FontSize = 12, HorizontalOptions = LayoutOptions.End };
      _cardsButton.Clicked += OnToggleUserButtonClicked;

      _buttonStack = new StackLayout
      {
        BackgroundColor = Color.White,
        Orientation = StackOrientation.Horizontal,
        Children = {
          _buttonLabel, _cardsButton,
        }
      };

      // Placeholder whose content is swapped by ListLabeling or ButtonActionLabeling, so one slot
      // shows either the list title or the user name and cards button.
      _labelingView = new ContentView();

      _scrollStack = new StackLayout() 
      {
        VerticalOptions = LayoutOptions.Start, 
        Children = {
          _labelingView, _scrollView
      }
      };

      // Stays empty until DoLabeling adds _scrollStack, and ClearSearch empties it again. This
      // keeps the results area hidden between searches.
      _overLayout = new AbsoluteLayout();

          // Bounds of (0,0,1,1) with AbsoluteLayoutFlags.All make the result stack fill the whole
          // overlay, taken as proportions.
          AbsoluteLayout.SetLayoutBounds(_scrollStack, new Rectangle(0, 0,1, 1));
          AbsoluteLayout.SetLayoutFlags(_scrollStack, AbsoluteLayoutFlags.All);


          _pageLayout = new AbsoluteLayout();

          int paddingAdjust = 0;
          if(Device.RuntimePlatform == "iOS") {
            paddingAdjust = 20;
          }

         StackLayout pagestack = new StackLayout() {
              
              VerticalOptions = LayoutOptions.Start,
              Children = 
         {   dummyLabel, _searchBar, activityLayout, _picker, _overLayout
        },
      Padding = new Thickness (10, paddingAdjust, 10, 5), 
    WidthRequest = 800,
      };

      ContentView mainScreen = new ContentView();

      AbsoluteLayout.SetLayoutBounds(mainScreen, new Rectangle(0,0,1,1));
      AbsoluteLayout.SetLayoutFlags(mainScreen, AbsoluteLayoutFlags.All);

      mainScreen.Content = pagestack;
      _pageLayout.Children.Add (mainScreen);

      this.Content = _pageLayout;

      // Sets the header colours for the first time. The grid labels are black from
      // CreateColumnLabels and become red here.
      TurnOnLabels();
      busy(false);

      ToolbarItem help = new ToolbarItem
      {
        Icon = (FileImageSource)helpIcon,
        Text = "Help", 
      };

      help.Clicked += OnMenuUpButtonClicked;

      //remove then add help action item

      foreach (var tb in MasterPage.MainToolbarItems)
      {
        // Copies the shared toolbar items but puts this page's own Help item in place of the
        // shared one, so Help opens this page's menu through OnMenuUpButtonClicked.
        if (tb.Text == "Help")
          ToolbarItems.Add(help);
        else
          ToolbarItems.Add(tb);
      }


      // Process Search Query Results.
      //

      MessagingCenter.Subscribe<SocketService, string>(this, "SE", (sender, arg) =>
      {
        // The payload is '|'-separated, and only its first piece is sent back as the
        // GetQueryResults argument (see OnSearchQueryComplete).
        OnSearchQueryComplete(arg);
      });

      // Register for data from server
      //
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetLogByCode, OnGetLogByCodeResponse);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetLogByName, OnGetLogByNameResponse);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetLogByDevice, OnGetLogByDeviceResponse);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetQueryResults, OnQueryResults);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetDisabledCards, OnDisplayDisabledCards);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.RefineSearch, OnRefineSearchResponse);
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ToggleUserEnabled, OnToggleUser);
      // ToggleUserEnabled and EnableCard replies share one handler, because both report the user's
      // new enabled state in the same text form.
      App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.EnableCard, OnToggleUser);
    }

    /// <summary>
    /// The first menu option opens the help overlay and the second pushes the legend page. "Cancel"
    /// or any other answer matches neither and does nothing.
    /// </summary>
    public async void OnMenuUpButtonClicked(object sender, EventArgs e)
    {
      string action = await DisplayActionSheet(null, "Cancel", null, App.MenuOptions);

      if (action == App.MenuOptions[0])
      {
        addHelp();
      }
      else
      if (action == App.MenuOptions[1])
      {
       await Navigation.PushAsync(new IoStatusLegendPage());
      }
    }


    /// <summary>
    /// Forwards the timer's Elapsed event to whichever handler was set last. The cast to SearchArgs
    /// relies on both schedulers building the Timer with a SearchArgs. When StopTimeout has cleared
    /// _handleTimeout, a late event is ignored.
    /// </summary>
    private void TimeoutHandler(object sender, EventArgs e)
    {
      if(_handleTimeout != null) _handleTimeout(sender, (SearchArgs)e);
    }

    /// <summary>
    /// Only one timer is active at a time. Each scheduler replaces _SearchTimer and sets
    /// _handleTimeout to the handler its expiry should run.
    /// </summary>
    Timer _SearchTimer;
    delegate void TimeoutHandlerDelegate(object sender, SearchArgs e);
    TimeoutHandlerDelegate _handleTimeout;

    /// <summary>
    /// Only the "SE" message subscription is removed here. Any failure is logged rather than
    /// thrown.
    /// </summary>
    public override void Unregister()
    {
      try {
        MessagingCenter.Unsubscribe<SocketService, string>(this, "SE");
        }
      catch (Exception ex)
        {
        MiscUtils.DebugException(string.Format("SearchPage.Unregister:{0}", ex.Message));
         }
    }
     
    
    /// <summary>
    /// Starts a timer that carries the search argument. When it fires, RetryTimeoutHandler sends
    /// GetQueryResults again with that argument.
    /// </summary>
    void ScheduleRetryTimeout(string parm, int seconds)
    {
      _SearchTimer = new Timer(seconds, new SearchArgs(parm));
      _SearchTimer.Elapsed += TimeoutHandler;
      _handleTimeout = RetryTimeoutHandler;
      _SearchTimer.Start();
    }

    /// <summary>
    /// Re-sends the results request once, then gives the server 5 more seconds before
    /// FinalTimeoutHandler reports failure.
    /// </summary>
    void RetryTimeoutHandler(object sender, SearchArgs e)
    {
      StopTimeout();

      App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetQueryResults, e.searchParm);
      ScheduleTimeout(5);
    }

    /// <summary>
    /// Stops any running timer before starting a new one, so two timers never share _handleTimeout.
    /// The SearchArgs text is not read by FinalTimeoutHandler.
    /// </summary>
    void ScheduleTimeout(int seconds)
    {
      StopTimeout();
      _SearchTimer = new Timer(seconds, new SearchArgs("dummy arg"));
      _SearchTimer.Elapsed += TimeoutHandler;
      _handleTimeout = FinalTimeoutHandler;
      _SearchTimer.Start();
    }

    /// <summary>
    /// Clears the timer, then stops the spinner and shows the retry alert through the UI-thread
    /// helper, since both change the page.
    /// </summary>
    void FinalTimeoutHandler(object sender, SearchArgs e)
    {
      StopTimeout();

      MiscUtils.InvokeOnUiThreadAsync(async () =>
      {
        busy(false);
        await DisplayAlert("Communication Error", "Please Retry Search Operation", "OK");
      });
    }

    /// <summary>
    /// Detaching the handler and clearing both fields ensures a stopped timer can no longer run a
    /// handler, even if its Elapsed event still arrives.
    /// </summary>
    void StopTimeout()
    {
      if(_SearchTimer != null)
      {
        _SearchTimer.Stop();
        _SearchTimer.Elapsed -= TimeoutHandler;
      }
      _handleTimeout = null;
      _SearchTimer = null;
  }
    
    /// <summary>
    /// For example, "abc|def|" splits into ["abc","def"], and only "abc" is sent with
    /// GetQueryResults. Empty input gives no rows, so rows[0] would throw.
    /// </summary>
    void OnSearchQueryComplete(string data)
    {
      char[] del = { '|' };
      string[] rows = data.Split(del, StringSplitOptions.RemoveEmptyEntries);

      App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetQueryResults, rows[0]);
    }

    /// <summary>
    /// Arrival of results ends the timeout started in InitiateSearch, which is still running after
    /// the not-found checks in the OnGetLogBy*Response handlers.
    /// </summary>
    async void OnQueryResults(string data)
    {
      StopTimeout();
      string validStr;
      if (MiscUtils.ErrorWasReturned(data, "OnQueryResults", out validStr, true))
      {
        await DisplayAlert("Server Encountered an Error", "Please Retry Operation\n (OnQueryResults)", "OK");
        busy(false);
     return;
   }

     char[] del = { '~' };
      string[] rows = data.Split(del, StringSplitOptions.RemoveEmptyEntries);

      // The first character of the first '~' piece picks the parser. For example, "c~A|t%e%r"
      // sends "A|t%e%r" to GetLogByCodeResponse. Only the text between the first and second '~' is
      // passed on, and an unknown letter falls through to just stop the spinner.
      switch (rows[0][0])
      {
        case 'c':
          GetLogByCodeResponse(rows[1]);
          break;
        case 'd':
          GetLogByDeviceResponse(rows[1]);
          break;
        case 'n':
          GetLogByNameResponse(rows[1]);
          break;
      }
      busy(false);
    }

    /// <summary>
    /// Moves the reply onto the UI thread, because ToggleUserResponse changes the cards button and
    /// shows toasts.
    /// </summary>
    void OnToggleUser(string data)
    {
      InvokeOnUiThreadAsync(() =>
      {
        ToggleUserResponse(data);
      });
     }

    /// <summary>
    /// Reply forms handled: a "None" prefix means the server rejected the command, and text
    /// containing "UnAuth" is shown minus its first character. Anything else sets the state from
    /// whether it starts with "Enabled".
    /// </summary>
    void ToggleUserResponse(string data)
    {
      if (data.StartsWith("None"))
      {
        MiscUtils.ToastError("Toggle User Command Failed at Server");
        return;
      }

      if (data.Contains("UnAuth")) {
        InvokeOnUiThreadAsync(() =>
        {
          DisplayAlert(null, data.Substring(1), "OK");
        });
        return;
      }

      // An enabled user gets a dark red "Disable Cards" button and a disabled user a dark green
      // "Enable Cards" one. GetLogByNameResponse uses the same colour scheme when it first reads
      // the state.
      _cardsButton.UserIsEnabled = data.StartsWith("Enabled");

      if (_cardsButton.UserIsEnabled)
      {
        _cardsButton.BackgroundColor = MiscUtils.DarkRedColor;
        _cardsButton.TextColor = Color.White;
        _cardsButton.Text = "Disable\nCards";
      }
      else
      {
        _cardsButton.BackgroundColor = MiscUtils.DarkGreenColor;
        _cardsButton.TextColor = Color.Black;
        _cardsButton.Text = "Enable\nCards";
      }

      MiscUtils.ToastInfo(string.Format("User {0} was {1}", _searchBar.Text, data));

    }

    /// <summary>
    /// The click means different things depending on the current state. For an enabled user it
    /// confirms and then sends ToggleUserEnabled. For a disabled user it asks for the list of
    /// disabled cards, which OnDisplayDisabledCards shows for re-enabling one card.
    /// </summary>
    async void OnToggleUserButtonClicked(object sender, EventArgs e)
    {
      // Disable User; Display Cards.
      //
      if (_cardsButton.UserIsEnabled)
      {
        bool userResponse = await DisplayAlert("WARNING", 
          string.Format("{0} user {1}?",  _cardsButton.UserIsEnabled ? "Disable" : "Enable", _cardsButton.UserName), "OK", "Cancel");

        if (userResponse)
        {
          // The command text is "0|" plus the user id. For example, UserId "17" sends "0|17".
          string data = string.Format("0|{0}", _cardsButton.UserId);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ToggleUserEnabled, data);
        }
      }
      else
      {
        // Only the user id is sent. The reply comes back to OnDisplayDisabledCards.
        string data = string.Format("{0}", _cardsButton.UserId);
        App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetDisabledCards, data);
      }
    }

    /// <summary>
    /// Shows the disabled cards as an action sheet and sends EnableCard for the chosen one. The
    /// reply goes to OnToggleUser.
    /// </summary>
    async void OnDisplayDisabledCards(string data)
    {
      string validStr;
      if (MiscUtils.ErrorWasReturned(data, "OnDisplayDisabledCards", out validStr, true))
      {
        await DisplayAlert("Server Encountered an Error", "Please Retry Operation\n (OnDisplayDisabledCards)", "OK");
        busy(false);
        return;
      }

      char[] del = { '|' };
      string[] rows = data.Split(del, StringSplitOptions.RemoveEmptyEntries);

      // Filters out every entry equal to the last '|' piece, so that piece never appears as a
      // choice in the sheet.
      rows = rows
         .Where(w => w != rows[rows.Length - 1])
          .ToArray();

      var cancelString = "Cancel";

      string action = await DisplayActionSheet("Select Card to Enable\nCode / Date Disabled", cancelString, null, rows);

      if (action != cancelString)
      {
        // Reuses the delimiter array for a space, so the card code is the first word of the chosen
        // entry. For example, "42 <date>" gives val[0] = "42", and with UserId "17" the command
        // becomes "17|42".
        del[0] = ' ';
        string[] val = action.Split(del);
        ulong cardCode;

        // A first word that does not parse as an unsigned 64-bit number sends nothing.
        if (ulong.TryParse(val[0], out cardCode))
        {
          string cmdStr = string.Format("{0}|{1}", _cardsButton.UserId, cardCode);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.EnableCard, cmdStr);
        }
      }
    }

    /// <summary>
    /// Picking an item starts the search straight away, using the text already in the search bar.
    /// </summary>
    void CreateSearchTypeSelection()
    {
      _picker = new Picker { Title = "Select Search Type", VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
      _picker.Items.Add("Events By Code");
      _picker.Items.Add("Events By Name");
      _picker.Items.Add("Events By Reader");

      // On iOS the search starts when the picker loses focus. The extra "Cancel" item becomes
      // index 3, which InitiateSearch treats as a reset.
      if (Device.RuntimePlatform == "iOS")
      {
        _picker.Items.Add("Cancel");
        _picker.Unfocused += (object sender, FocusEventArgs args) =>
        {
          if (_picker.SelectedIndex != -1)
            InitiateSearch(_picker.SelectedIndex);
        };
      }
      else
      {
        // Elsewhere the search starts on each selection change. The -1 check ignores the resets
        // done by OnTextChanged and InitiateSearch.
        _picker.SelectedIndexChanged += (object sender, EventArgs args) =>
        {
          if (_picker.SelectedIndex != -1)
            InitiateSearch(_picker.SelectedIndex);
        };
      }
    }

    /// <summary>
    /// Each FourColumnTextView added to _events becomes one row, with its four text properties
    /// bound by name to the template's four columns.
    /// </summary>
    void CreateEventListView()
    {
      DataTemplate template = new DataTemplate(typeof(FourColumnTextView));
      template.SetBinding(FourColumnTextView.Column1Property, "Column1");
      template.SetBinding(FourColumnTextView.Column2Property, "Column2");
      template.SetBinding(FourColumnTextView.Column3Property, "Column3");
      template.SetBinding(FourColumnTextView.Column4Property, "Column4");

      _eventList.BackgroundColor = Color.Black;
      _eventList.SeparatorColor = Color.Gray;

      _eventList.ItemsSource = _events;
      _eventList.ItemTemplate = template;
      _eventList.WidthRequest = 800;
      _eventList.HasUnevenRows = true;
    }

    /// <summary>
    /// Indexes past the grid's column count are ignored. A three-column grid therefore skips index
    /// 3, which the code and reader handlers still set.
    /// </summary>
    void SetColumnHeaderText(int index, string text)
    {
      if (index < _columnGrid.Children.Count)
      {
        ((Label)_columnGrid.Children[index]).Text = text;
      }
    }

    /// <summary>
    /// Builds a fresh one-row header grid. Any numCols other than 4 gives three columns. Callers
    /// remove the old grid from _resultTableLayout and insert the new one at index 0, so the
    /// headers stay above the list.
    /// </summary>
    void CreateColumnLabels(int numCols)
    {
      _columnGrid = new Grid() { ColumnSpacing = 2, RowSpacing = 2 };
      _columnGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

      if (numCols == 4)
      {
        var colDef = new ColumnDefinition { Width = new GridLength(_column4Widths[0], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
        colDef = new ColumnDefinition { Width = new GridLength(_column4Widths[1], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
        colDef = new ColumnDefinition { Width = new GridLength(_column4Widths[2], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
        colDef = new ColumnDefinition { Width = new GridLength(_column4Widths[3], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
      }
      else
      {
        var colDef = new ColumnDefinition { Width = new GridLength(_column3Widths[0], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
        colDef = new ColumnDefinition { Width = new GridLength(_column3Widths[1], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
        colDef = new ColumnDefinition { Width = new GridLength(_column3Widths[2], GridUnitType.Absolute) };
        _columnGrid.ColumnDefinitions.Add(colDef);
      }

      // Children are added in column order, so child index equals column index, which
      // SetColumnHeaderText relies on.
      _columnGrid.Children.Add(new Label(), 0, 0);
      _columnGrid.Children.Add(new Label(), 1, 0);
      _columnGrid.Children.Add(new Label(), 2, 0);
      if (numCols == 4)
      {
        _columnGrid.Children.Add(new Label(), 3, 0);
      }

      foreach (Label l in _columnGrid.Children)
      {
        l.BackgroundColor = Color.Black;
        l.TextColor = Color.White;
        l.VerticalTextAlignment = TextAlignment.Center;
        l.HorizontalTextAlignment = TextAlignment.Center;
      }
    }

    /// <summary>
    /// Acts only when the text goes from non-empty to empty, as when the bar's cancel button clears
    /// it. Typing or null values (start-up) do nothing.
    /// </summary>
    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
      if (e.NewTextValue == null || e.OldTextValue == null)
        return;

      if (e.NewTextValue.Length == 0 && e.OldTextValue.Length > 0)
      {
        // Resetting the picker first means the user must pick a type again, and that pick starts
        // the next search.
        _picker.SelectedIndex = -1;
        ClearSearch();
      }
    }


    /// <summary>
    /// Empties the rows, headers and titles, then hides the results area. It must run before
    /// DoLabeling adds _scrollStack to _overLayout again.
    /// </summary>
    void ClearSearch()
    {
      _events.Clear();

      foreach (Label l in _columnGrid.Children)
        l.Text = "";

      _listLabel.Text = "";
      _buttonLabel.Text = "";
      // Takes _scrollStack out of the overlay, so the next DoLabeling call can add it back without
      // adding it twice.
      _overLayout.Children.Clear();
    }

    /// <summary>
    /// Header cells are given a red background, and the list title a white one, whenever results
    /// are shown.
    /// </summary>
    void TurnOnLabels()
    {
      _listLabel.BackgroundColor = Color.White;

      foreach (Label l in _columnGrid.Children)
        l.BackgroundColor = Color.Red;
    }

    /// <summary>
    /// Used for code and reader searches: the white title label sits above the result table.
    /// </summary>
    void ListLabeling()
    {
      _labelingView.Content = _listLabel;
      _overLayout.Children.Add(_scrollStack);
    }


    /// <summary>
    /// Lays a page-filling stack at 30% alpha over everything, with the help image inside it. The
    /// exit button is added afterwards, so it sits on top, and its click removes both.
    /// </summary>
    void addHelp()
     {
      StackLayout sl = new StackLayout();
      AbsoluteLayout.SetLayoutBounds(sl, new Rectangle(0, 0, 1, 1));
      AbsoluteLayout.SetLayoutFlags(sl, AbsoluteLayoutFlags.All);
      sl.BackgroundColor = Color.FromRgba
        (255, 255, 255, 0.3);
      _pageLayout.Children.Add(sl);

      Image helpImage = new Image { Source = "search_help.png", VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor =
        Color.FromRgba(255,255,255,0.3)
      };

      sl.Children.Add(helpImage);

      Button escButton = new Button() { Text = "Exit Help" };
      escButton.BackgroundColor = Color.Transparent;
      escButton.TextColor = Color.Black;
      escButton.FontSize = 15;

      escButton.Clicked += (object sender, EventArgs args) => {
        _pageLayout.Children.Remove(sl);
        _pageLayout.Children.Remove(escButton);
      };

      _pageLayout.Children.Add(escButton);
    }


    /// <summary>
    /// Used for name searches: the user name label and the cards button sit above the result table.
    /// </summary>
    void ButtonActionLabeling()
    {
      _labelingView.Content = _buttonStack;
      _overLayout.Children.Add(_scrollStack);
    }

    /// <summary>
    /// The searchType argument is not read. The picker's current index decides the command. An
    /// empty search text also resets the picker, so the user has to pick a type again.
    /// </summary>
    void InitiateSearch(int searchType)
    {
      if (_picker.SelectedIndex == -1)
      {
        DisplayAlert("", "Select Search Type", "Dismiss");
        return;
      }

      if (_searchBar.Text == null || _searchBar.Text.Length == 0)
      {
        DisplayAlert("", "Enter Search Criteria", "Dismiss");
        _picker.SelectedIndex = -1;
        return;
      }

      ClearSearch();

        // Only the code search sends "text|LogSizeSettings". For example, "1234" with a log size
        // of 50 gives "1234|50". Name and reader searches send the bare text.
        string data = string.Format("{0}|{1}", _searchBar.Text, Settings.LogSizeSettings);
        switch (_picker.SelectedIndex)
      {
        case 0:
          DoLabeling = ListLabeling;
          ScheduleTimeout(30);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetLogByCode, data);
          break;
        case 1:
          DoLabeling = ButtonActionLabeling;
            ScheduleTimeout(30);
            App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetLogByName, _searchBar.Text);
          break;
        case 2:
          DoLabeling = ListLabeling;
          ScheduleTimeout(30);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetLogByDevice, _searchBar.Text);
          break;
        // Index 3 exists only on iOS (the "Cancel" item). It resets the page and sends nothing.
        case 3:
          StopTimeout();
          _picker.SelectedIndex = -1;
          ClearSearch();
          _searchBar.Text = "";
          return;
        case 50:
          return;
      }

      // Reached only after a command was sent. OnQueryResults, a timeout or an error reply turns
      // the spinner off.
      busy(true);
    }

    /// <summary>
    /// Fills a three-column table. The first '|' piece is the list title and each later piece is
    /// one row of timestamp%event%reader. Any exception is logged and the rows built so far are
    /// kept.
    /// </summary>
    void GetLogByCodeResponse(string data)
    {
      try
      {
        // A "No Result" reply is shown as an alert and leaves the results area hidden.
        if (data.StartsWith("No Result"))
        {
          DisplayAlert("Search Results", data, "OK");
          return;
        }
        DoLabeling();

        char[] delim = { '|' };
        data = MiscUtils.TrimDelimiter(data, delim[0]);
        string[] strings = data.Split(delim, StringSplitOptions.RemoveEmptyEntries);
        int len = strings.Length;

        if (len > 0)
        {
          TurnOnLabels();
          _listLabel.Text = strings[0];
          SetColumnHeaderText(0, "Timestamp");
          SetColumnHeaderText(1, "Event");
          SetColumnHeaderText(2, "Reader");
          SetColumnHeaderText(3, " ");

          FourColumnTextView.TextColor = Color.White;
          FourColumnTextView.BackgroundColor = Color.Black;
          FourColumnTextView.ColumnWidths = _column3Widths;

          // each event data row

          for (int i = 1; i < len; i++)
          {
            // Empty fields are dropped by RemoveEmptyEntries, so a row like "t1%%R1" moves R1 into
            // the Event column and record[2] throws.
            string[] record = strings[i].Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries);

            FourColumnTextView txtv = new FourColumnTextView
            {
              Column1 = record[0],
              Column2 = string.Format("  {0}", record[1]),
              Column3 = record[2], Column4 = " ",
            };

            _events.Add(txtv);
          }
        }
      }
      catch (Exception ex)
      {
        MiscUtils.DebugException(string.Format("OnGetByCodeResp:{0}", ex.Message));
      }
    }

    /// <summary>
    /// First reply to a code search. An error or a leading '-' stops the timeout and tells the
    /// user. Otherwise the grid is rebuilt with three columns while the table rows wait for
    /// OnQueryResults.
    /// </summary>
    async void OnGetLogByCodeResponse(string data)
    {
      string validStr;
      if (MiscUtils.ErrorWasReturned(data, "OnGetLogByCodeResponse", out validStr, true))
      {
        StopTimeout();
        await DisplayAlert("Server Encountered an Error", "Please Retry Operation\n (OnGetLogByCodeResponse)", "OK");
        busy(false);
        return;
      }
      

      // A leading '-' means the search text was not found.
      if (data[0] == '-')
      {
        StopTimeout();
        busy(false);
        await DisplayAlert(null,
        string.Format("Search Parameter '{0}' was not found", _searchBar.Text), "OK");
      }
      else
      {
        // The old grid is taken out and a new one put back at index 0, so it stays above
        // _eventList in the result table.
        _resultTableLayout.Children.Remove(_columnGrid);
        _columnGrid = null;
        CreateColumnLabels(3);
        _resultTableLayout.Children.Insert(0, _columnGrid);
      }
    }


    /// <summary>
    /// Fills a four-column table for one user. The '|' pieces are a state marker, the user name,
    /// then either a "No Result" message or rows of timestamp%event%code%reader.
    /// </summary>
    void GetLogByNameResponse(string data)
    {
      try
      {
        DoLabeling();

        char[] delim = { '|' };
        data = MiscUtils.TrimDelimiter(data, delim[0]);
        string[] strings = data.Split(delim, StringSplitOptions.RemoveEmptyEntries);
        int len = strings.Length;

        // Two or fewer pieces means there is no result text or row, so only the header is set up.
        if (len > 2)
        {
          TurnOnLabels();
          // A '+' as the first character of the first piece marks the user as enabled. This drives
          // the cards button the same way ToggleUserResponse does.
          _cardsButton.UserIsEnabled = strings[0][0] == '+';

          if(_cardsButton.UserIsEnabled)
          {
            _cardsButton.BackgroundColor = MiscUtils.DarkRedColor;
            _cardsButton.TextColor = Color.White;
            _cardsButton.Text = "Disable\nCards";
          }
          else
          {
            _cardsButton.BackgroundColor = MiscUtils.DarkGreenColor;
            _cardsButton.TextColor = Color.Black;
            _cardsButton.Text = "Enable\nCards";
          }

          _buttonLabel.Text = strings[1];
          SetColumnHeaderText(0, "Timestamp");
          SetColumnHeaderText(1, "Event");
          SetColumnHeaderText(2, "Code");
          SetColumnHeaderText(3, "Reader");

          FourColumnTextView.TextColor = Color.White;
          FourColumnTextView.BackgroundColor = Color.Black;
          FourColumnTextView.ColumnWidths = _column4Widths;

          // A "No Result" message is shown as an alert. If it also contains "Authorized", the page
          // is cleared; otherwise the user header stays with an empty table.
          if (strings[2].StartsWith("No Result"))
          {
            DisplayAlert("Search Results", strings[2], "OK");
            if (strings[2].Contains("Authorized"))
            {
              ClearSearch();
              return;
            }
          }
          else
          {
            for (int i = 2; i < len; i++)
            {

              // each event data row
              string[] record = strings[i].Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries);

              FourColumnTextView txtv = new FourColumnTextView
              {
                Column1 = record[0],
                Column2 = string.Format("  {0}", record[1]),
                Column3 = string.Format("  {0}", record[2]),
                Column4 = string.Format("  {0}", record[3]),
              };

              _events.Add(txtv);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MiscUtils.DebugException(string.Format("OnGetByNameResp:{0}", ex.Message));
      }
    }

    void OnRefineSearchResponse(string data)
    {
    }

    /// <summary>
    /// Splits on the delimiter, then filters out entries equal to the last one when that last piece
    /// lacks validStr. For example, "Ann|12~Bob|34~5" split on '~' with "|" drops "5", leaving
    /// ["Ann|12","Bob|34"].
    /// </summary>
    string[] stringSplit(string data, char[] delimiter, string validStr)
    {
      string[] name_id_pairs= data.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

      if(!name_id_pairs[name_id_pairs.Length - 1].Contains(validStr))
      {
        name_id_pairs = name_id_pairs
          .Where(w => w != name_id_pairs[name_id_pairs.Length - 1])
          .ToArray();
      }

      return name_id_pairs;
    }


    /// <summary>
    /// First reply to a name search, carrying '~'-separated name|id pairs. After the error and
    /// not-found checks it rebuilds a four-column grid. With several names it asks the user to
    /// choose; with one it refines straight away, and either way sends RefineSearch.
    /// </summary>
    async void OnGetLogByNameResponse(string data)
    {
      string validStr;
      if (MiscUtils.ErrorWasReturned(data, "OnGetLogByNameResponse", out validStr, true))
      {
        StopTimeout();
        await DisplayAlert("Server Encountered an Error", "Please Retry Operation\n (OnGetLogByNameResponse)", "OK");
        busy(false);
        return;
      }


      if (data[0] == '-')
      {
        StopTimeout();
        busy(false);
        await DisplayAlert(null, string.Format("Search Parameter '{0}' was not found", _searchBar.Text), "OK");
      }
      else
      {
        _resultTableLayout.Children.Remove(_columnGrid);
        _columnGrid = null;
        CreateColumnLabels(4);
        _resultTableLayout.Children.Insert(0, _columnGrid);


        // get a list of all the names
        //
        char[] delim = { '~' };
        char[] del2= { '|' };
        // Throws if data has no '~' piece containing '|', because the last-piece check then reads
        // outside the array or the single-pair branch fails.
        string[] name_id_pairs = stringSplit(data, delim, new string(del2));
        
        // The spinner is stopped while the sheet waits for the user and turned on again once a
        // name is chosen.
        if (name_id_pairs.Length > 1)
         {
            busy(false);
            List<string> strList = new List<string>();

          for (int i = 0; i < name_id_pairs.Length; i++)
          {
            string name = name_id_pairs[i].Substring(0, name_id_pairs[i].IndexOf('|'));

            strList.Add(name);
          }

          var nameList = strList.ToArray();

          // let user select each name
          string action = await DisplayActionSheet("Select to Refine Search", "Cancel", null, nameList);

          if(action != "Cancel")
          {
            busy(true);

            foreach (string name in name_id_pairs)
            {
              // The first pair whose text begins with the chosen name supplies the id. For
              // example, choosing "Ann" from "Ann|12" sets UserId "12", UserName "Ann", and sends
              // "n|12|<LogSizeSettings>".
              if (name.StartsWith(action))
              {
                _cardsButton.UserId = name.Substring(name.IndexOf('|') + 1);
                _cardsButton.UserName = name.Substring(0, name.IndexOf('|'));
                string cmdStr = string.Format("n|{0}|{1}", _cardsButton.UserId, Settings.LogSizeSettings);
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.RefineSearch, cmdStr);
                break;
              }
            }
          }
        }
        else
        {
          // With a single pair, "Bob|34" gives UserName "Bob" and UserId "34", and the refine
          // command is sent without asking.
          string[] data2 = name_id_pairs[0].Split(del2);
          _cardsButton.UserName = data2[0];
          _cardsButton.UserId = data2[1];
          string cmdStr = string.Format("n|{0}|{1}", _cardsButton.UserId, Settings.LogSizeSettings);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.RefineSearch, cmdStr);
        }
      }
    }

    /// <summary>
    /// Fills a four-column table for one reader. The first '|' piece is the title and each later
    /// piece is timestamp%event%code%name. A reply with no '/' anywhere is taken as title-only.
    /// </summary>
    void GetLogByDeviceResponse(string data)
    {
      try
      {
        if (data.StartsWith("No Result"))
        {
          DisplayAlert("Search Results", data, "OK");
          return;
        }
        DoLabeling();

        char[] delim = { '|' };
        data = MiscUtils.TrimDelimiter(data, delim[0]);
        string[] strings = data.Split(delim, StringSplitOptions.RemoveEmptyEntries);
        int len = strings.Length;

        if (len > 0)
        {
          TurnOnLabels();

          // The presence of a '/' is the only test for rows being present. Without one, just the
          // title is shown and the header cells stay blank.
          if(data.IndexOf('/') == -1)
          {
            // valid string returned: "No data "
           _listLabel.Text = strings[0];
          }
          else
          {
            _listLabel.Text = strings[0];
            SetColumnHeaderText(0, "Timestamp");
            SetColumnHeaderText(1, "Event");
            SetColumnHeaderText(2, "Code");
            SetColumnHeaderText(3, "Name");

            FourColumnTextView.TextColor = Color.White;
            FourColumnTextView.BackgroundColor = Color.Black;
            FourColumnTextView.ColumnWidths = _column4Widths;

            // each event data row
            //
            for (int i = 1; i < len; i++)
            {
              string[] record = strings[i].Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries);

              FourColumnTextView txtv = new FourColumnTextView
              {
                Column1 = record[0],
                Column2 = string.Format("  {0}", record[1]),
                Column3 = string.Format("  {0}", record[2]),
                Column4 = string.Format("  {0}", record[3]),
              };

              _events.Add(txtv);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MiscUtils.DebugException(string.Format("OnGetByDeviceResp:{0}", ex.Message));
      }
    }

    /// <summary>
    /// First reply to a reader search, carrying '~'-separated name|value|value triples. It follows
    /// the same flow as the name reply, but lists each reader with both values and sends a "d|"
    /// refine command.
    /// </summary>
    async void OnGetLogByDeviceResponse(string data)
    {
      string validStr;
      if (MiscUtils.ErrorWasReturned(data, "OnGetLogByDeviceResponse", out validStr, true))
      {
        StopTimeout();
        await DisplayAlert("Server Encountered an Error", "Please Retry Operation\n (OnGetLogByDeviceResponse)", "OK");
        busy(false);
        return;
      }

      if (data[0] == '-')
      {
        StopTimeout();
        busy(false);
        await DisplayAlert(null,
        string.Format("Search Parameter '{0}' was not found", _searchBar.Text), "OK");
      }
      else
      {
        _resultTableLayout.Children.Remove(_columnGrid);
        _columnGrid = null;
        CreateColumnLabels(4);
        _resultTableLayout.Children.Insert(0, _columnGrid);


        // get a list of all the names
        //
        char[] delim = { '~' };
        char[] del2 = { '|' };
        string[] name_id_pairs = stringSplit(data, delim, new string(del2));

        if (name_id_pairs.Length > 1)
        {
          busy(false);
          List<string> strList = new List<string>();

          // Each triple becomes a sheet entry. For example, "Door1|5|900" is shown as "Door1, L:5,
          // D:900".
          foreach (string str in name_id_pairs)
          {
            string[] pair = str.Split(del2, StringSplitOptions.RemoveEmptyEntries);
            string event_str = string.Format("{0}, L:{1}, D:{2}", pair[0], pair[1], pair[2]);
            strList.Add(event_str);
          }

          var nameList = strList.ToArray();

          // let user select each name
          string action = await DisplayActionSheet("Select to Refine Search", "Cancel", null, nameList);

          if (action != "Cancel")
          {
            busy(true);
            // nameList is built in the same order as name_id_pairs, so the chosen text's index
            // picks the matching pair. IndexOf gives -1 if the text is not found, and nothing is sent.
            int choice = Array.IndexOf(nameList, action);

            if (choice >= 0 && choice < name_id_pairs.Length)
            {
              //{ 'd', deviceId, lastLogId }
              string[] val = name_id_pairs[choice].Split(del2, StringSplitOptions.RemoveEmptyEntries);
              string cmdStr = string.Format("d|{0},{1}|{2}", val[1], val[2], Settings.LogSizeSettings);
              App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.RefineSearch, cmdStr);
            }
          }
        }
        else
        {
          //{ 'd', deviceId, lastLogId }
          string[] val = name_id_pairs[0].Split(del2);
          // Using the same triple, "Door1|5|900" sends "d|5,900|<LogSizeSettings>".
          string cmdStr = string.Format("d|{0},{1}|{2}", val[1], val[2], Settings.LogSizeSettings);
          App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.RefineSearch, cmdStr);
        }
      }
    }

    /// <summary>
    /// Runs the action on the main thread and returns a task that completes when it finishes or
    /// faults with its exception. Exceptions are also logged, so callers that do not await still
    /// leave a trace.
    /// </summary>
    Task InvokeOnUiThreadAsync(Action action)
    {
      var tcs = new TaskCompletionSource<object>();

      Device.BeginInvokeOnMainThread(() =>
      {
        try
        {
          action();
          tcs.SetResult(null);
        }
        catch (Exception ex)
        {
          MiscUtils.DebugException(string.Format("SearchPage.InvokeOnUiThreadAsync:{0}", ex.Message));
          tcs.SetException(ex);
        }
      });

      return tcs.Task;
    }

    /// <summary>
    /// The shape of the no-argument header setup methods that DoLabeling holds.
    /// </summary>
    delegate void LabelSetupDelegate();
  }
}
