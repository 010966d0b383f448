using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanmeRen
{
	class AboutPage : ContentPage
	{
		/// <summary>
		/// Holds the MasterPage back-button flag captured in OnAppearing so OnDisappearing can put
		/// it back; it is only meaningful after the page has appeared.
		/// </summary>
		bool previousBackButtonState;
		/// <summary>
		/// Order matters: the click handler treats the first entry as the confirming answer, so
		/// reordering would invert the prompt.
		/// </summary>
		private string[] choiceList = { "Yes", "No" };

		// Store this page's back button state and disable it
		protected override void OnAppearing()
		{
			// Captured before the overwrite below, otherwise the restore would always bring back
			// false.
			previousBackButtonState = MasterPage.BackButtonEnabled;
			MasterPage.BackButtonEnabled = false;
			base.OnAppearing();
		}

		// Reset the back button state when this page disappears
		protected override void OnDisappearing()
		{
			MasterPage.BackButtonEnabled = previousBackButtonState;
			base.OnDisappearing();
		}

		public AboutPage()
		{
			Title = "About SOLVETOR Mobile Command";
			BackgroundColor = Color.Black;

			StackLayout stackLayout = new StackLayout
			{
				Padding = 10,
				Spacing = 15,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				BackgroundColor = Color.Black
			};

			Image image = new Image
			{
				Source = "solvetor_logo.png",
				HorizontalOptions = LayoutOptions.Center,
				Scale = 2.0,
				Aspect = Aspect.AspectFill,
			};
			stackLayout.Children.Add(image);

			// The version comes from whichever IAppInfoService each platform registers; the
			// newline splits company and version onto two centred lines.
			var appVersion = string.Format("SOLVETOR Access Systems, Inc.\nVersion: {0}", Xamarin.Forms.DependencyService.Get<IAppInfoService>().AppVersion);
			var appInfoLabel = new Label
			{
				Text = appVersion,
				FontSize = 25,
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			stackLayout.Children.Add(appInfoLabel);

			var linkButton = new Button
			{
				Text = "dsxinc.example",
				BackgroundColor = Color.Black,
				TextColor = Color.Red,
			};
			linkButton.Clicked += OnLinkButtonClicked;


			stackLayout.Children.Add(linkButton);

			Content = stackLayout;
		}

		private async void OnLinkButtonClicked(object sender, EventArgs e)
		{
			// The action sheet returns the text of the tapped button, so "cancel" or any dismissal
			// falls through without opening anything.
			var answer = await DisplayActionSheet("Proceeding will logout of SOLVETOR Mobile. Proceed?", "cancel", null, choiceList);

			if (answer == choiceList[0])
			{
				// Opens the address outside the app.
				Device.OpenUri(new Uri("http://www.dsxinc.example"));
			}
		}


	}



}
