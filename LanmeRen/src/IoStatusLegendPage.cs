/*
 * Builds a static legend page that pairs each input/output status icon with a one-line
 * description, so users can read the symbols shown elsewhere. The constructor lays out sixteen
 * icon-and-text rows in a black vertical stack, places that stack inside an AbsoluteLayout and
 * wraps it in a ScrollView. While the page is showing it switches off the back button flag kept on
 * MasterPage, and puts back whatever value that flag had when the page leaves the screen. The
 * appear and disappear overrides must run as a pair for the flag to end up where it started.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanmeRen
{
    public class IoStatusLegendPage : ContentPage
    {
        /// <summary>
        /// Holds the value MasterPage.BackButtonEnabled had just before this page appeared, so
        /// OnDisappearing can put it back rather than forcing it to true; until OnAppearing first
        /// runs it is false.
        /// </summary>
        private bool previousBackButtonState;
        /// <summary>
        /// Reads the shared flag before overwriting it; if the two lines were swapped, the saved
        /// value would always be false and the back button would stay disabled after leaving the
        /// legend.
        /// </summary>
        protected override void OnAppearing()
        {
            previousBackButtonState = MasterPage.BackButtonEnabled;           
            MasterPage.BackButtonEnabled = false;
            base.OnAppearing();
        }
        /// <summary>
        /// Puts back the value saved in OnAppearing, so a back button that was already disabled
        /// before the legend opened stays disabled afterwards.
        /// </summary>
        protected override void OnDisappearing()
        {
            MasterPage.BackButtonEnabled = previousBackButtonState;
            base.OnDisappearing();
        }
        /// <summary>
        /// Every control is built here in code and nothing changes after construction, so the
        /// legend is fixed text and images that the page never updates.
        /// </summary>
        public IoStatusLegendPage()
        {
            Title = "Legend";
            // The gray page background shows only where the black stack below does not cover it,
            // giving visible gray strips at its sides.
            BackgroundColor = Color.Gray;

            // Rows are grouped by meaning: inactive first, then input states where a "_warn" or
            // "_warning" icon marks the abnormal form of the state above it, then input trouble,
            // then four output lock states. Padding 10 keeps the rows off the stack's edges and
            // Spacing 15 separates the rows.
            StackLayout solidstack = new StackLayout()
            {
                Padding = 10,
                Spacing = 15,
                BackgroundColor = Color.Black,
                Children =
                {
                    new StackLayout()
                    {
                        // Each row is a horizontal stack of one image and one white label, and the
                        // label's centered vertical text alignment lines the text up with the
                        // middle of the icon beside it.
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "yellow_qm.png"},
                            new Label(){ Text = "Input/Output Inactive", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_diamond.png"},
                            new Label(){ Text = "Input Normal (Unarmed)", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center},
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_diamond_warn.png"},
                            new Label(){ Text = "Input Abnormal (Unarmed)", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_hollow_circle.png"},
                            new Label(){ Text = "Input Bypassed and Normal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_hollow_circle_warn.png"},
                            new Label(){ Text = "Input Bypassed and Abnormal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_circle_solid.png"},
                            new Label(){ Text = "Input AutoBypassed and Normal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_circle_warning.png"},
                            new Label(){ Text = "Input AutoBypassed and Abnormal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_triangle.png"},
                            new Label(){ Text = "Input Linked Bypassed and Normal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "green_warn.png"},
                            new Label(){ Text = "Input Linked Bypassed and Abnormal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "orange_warn.png"},
                            new Label(){ Text = "Input Armed and Normal", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "warn.png"},
                            new Label(){ Text = "Input Armed and Abnormal (Alarm State)", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "yellow_warn.png"},
                            new Label(){ Text = "Input Trouble", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center},
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "unlocked.png"},
                            new Label(){ Text = "Output Open", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "locked.png"},
                            new Label(){ Text = "Output Secure", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },

                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "unlocked_linked_black.png"},
                            new Label(){ Text = "Output Override/Linked Open", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Image(){Source = "locked_linked_black.png"},
                            new Label(){ Text = "Output Override/Linked Secure", TextColor = Color.White,
                                VerticalTextAlignment= TextAlignment.Center },
                        }
                    },
                }
            };

            // The AbsoluteLayout is used only to size and place the single stack as a fraction of
            // the page width.
            var absolutelayout = new AbsoluteLayout();
            // With all flags proportional, width 0.8 takes 80 percent of the parent and x 0.4
            // places the child at 0.4 times the leftover space; on a 500-wide page the stack is
            // 400 wide and starts at 0.4 × (500 − 400) = 40, ending at 440.
            AbsoluteLayout.SetLayoutBounds(solidstack, new Rectangle(0.4, 0, 0.8, 1));
            // AbsoluteLayoutFlags.All makes x, y, width and height all proportional, which is what
            // lets the values on the line above be read as fractions instead of device units.
            AbsoluteLayout.SetLayoutFlags(solidstack, AbsoluteLayoutFlags.All);
            // The stack is the layout's only child, so no other view competes for the proportional
            // bounds set above.
            absolutelayout.Children.Add(solidstack);

            // Sixteen rows can be taller than the screen, so the layout is wrapped in a ScrollView
            // to let the user scroll down to the output entries at the end.
            ScrollView scrollView = new ScrollView
            {
                Content = absolutelayout
            };

            // The ScrollView is the page's whole content; the gray background is the only part of
            // the page that is not inside it.
            Content = scrollView;
        }
    }
}
