/*
 * Drives an app-wide navigation bar. It colours one button per section and offers commands that
 * reset navigation to a single page, go back one page or log out. Each section command first
 * records its name in the shared Utilities.CommonFields.ActiveMenu, then empties the modal and
 * navigation stacks through CleanupStacks, and then pushes that section's page without animation.
 * The constructor reads ActiveMenu once: NavButtonStyle resets every button to black text on a
 * transparent background, and NavButtonCurrentStatus then fills only the matching section with
 * BlueFillColor and white text.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using RalvoVo.Views;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public  class NavigationViewModel : ViewModelBase
    {
        /// <summary>
        /// The panel is optional. When it is null, HideBackButton only stores its value. Styling
        /// runs before the panel and the commands are assigned, and any exception it raises is only
        /// logged, so the object is still built with working commands.
        /// </summary>
        public NavigationViewModel(StackLayout backButtonPanel = null)
        {
            try
            {
                // The reset must come before NavButtonCurrentStatus. Swapped, the reset would
                // overwrite the highlight and leave every button black on transparent.
                NavButtonStyle();
                NavButtonCurrentStatus();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            BackButtonPanel = backButtonPanel;
            GoBack = new Command(async () => await BackBtn());
            LogoutCommand = new Command(async () => await Logout());
        }
        /// <summary>
        /// True hides the back-button panel and false shows it, because the panel's visibility is
        /// the inverse of this value.
        /// </summary>
        public bool HideBackButton
        {
            get { return _hideBackButton; }
            set
            {
                _hideBackButton = value;
                if (BackButtonPanel != null)
                    BackButtonPanel.IsVisible = !value;
            }
        }
        /// <summary>
        /// Every colour property below raises OnPropertyChanged with its own name as a string. That
        /// string must match the property name exactly, or bound buttons will not repaint when the
        /// value changes.
        /// </summary>
        public Color HomeBackGroundColor
        {
            get
            {
                return homeBackColor;
            }
            set
            {
                homeBackColor = value;
                OnPropertyChanged("HomeBackGroundColor");
            }
        }
        public Color HomeNavTextColor
        {
            get
            {
                return homeNavTextColor;
            }
            set
            {
                homeNavTextColor = value;
                OnPropertyChanged("HomeNavTextColor");
            }
        }
        public Color GatherBackGroundColor
        {
            get
            {
                return gatherBackColor;
            }
            set
            {
                gatherBackColor = value;
                OnPropertyChanged("GatherBackGroundColor");
            }
        }
        public Color GatherNavTextColor
        {
            get
            {
                return gatherNavTextColor;
            }
            set
            {
                gatherNavTextColor = value;
                OnPropertyChanged("GatherNavTextColor");
            }
        }
        public Color AutosomalBackGroundColor
        {
            get
            {
                return autosomalBackColor;
            }
            set
            {
                autosomalBackColor = value;
                OnPropertyChanged("AutosomalBackGroundColor");
            }
        }
        public  Color AutosomalNavTextColor
        {
            get
            {
                return autosomalNavTextColor;
            }
            set
            {
                autosomalNavTextColor = value;
                OnPropertyChanged("AutosomalNavTextColor");
            }
        }
        public Color PeopleNavTextColor
        {
            get
            {
                return peopleNavTextColor;
            }
            set
            {
                peopleNavTextColor = value;
                OnPropertyChanged("PeopleNavTextColor");
            }
        }
        public  Color PeopleBackGroundColor
        {
            get
            {
                return peopleBackColor;
            }
            set
            {
                peopleBackColor = value;
                OnPropertyChanged("PeopleBackGroundColor");
            }
        }

        public Color DataNavTextColor
        {
            get
            {
                return dataNavTextColor;
            }
            set
            {
                dataNavTextColor = value;
                OnPropertyChanged("DataNavTextColor");
            }
        }
        public Color DataBackGroundColor
        {
            get
            {
                return dataBackColor;
            }
            set
            {
                dataBackColor = value;
                OnPropertyChanged("DataBackGroundColor");
            }
        }


        /// <summary>
        /// NavButtonStyle and NavButtonCurrentStatus leave this pair untouched, so it keeps
        /// whatever value was last assigned to it.
        /// </summary>
        public Color FTDNANavTextColor
        {
            get
            {
                return ftDNATextColor;
            }
            set
            {
                ftDNATextColor = value;
                OnPropertyChanged("FTDNANavTextColor");
            }
        }
        public Color FTDNABackGroundColor
        {
            get
            {
                return ftDNABackColor;
            }
            set
            {
                ftDNABackColor = value;
                OnPropertyChanged("FTDNABackGroundColor");
            }
        }

        /// <summary>
        /// Modals sit above the navigation stack, so they are popped one at a time until
        /// ModalStack.Count is 0. Only then is the navigation stack cut back to its root page. No
        /// transition is animated, so the reset is not visible to the user.
        /// </summary>
        async Task CleanupStacks()
        {
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                await Application.Current.MainPage.Navigation.PopModalAsync(false);

             await Application.Current.MainPage.Navigation.PopToRootAsync(false);
        }
        /// <summary>
        /// Each read of this property builds a new Command. Exceptions from the stack cleanup or
        /// the push are only written to the debug output.
        /// </summary>
        public Command HomeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        // ActiveMenu is set before navigating, so a NavigationViewModel
                        // constructed after this point highlights the Home entry.
                        Utilities.CommonFields.ActiveMenu = "Home";
                        await CleanupStacks();
                        // The target page is pushed on top of the root page that CleanupStacks
                        // leaves behind, so the stack ends up two pages deep.
                        await Application.Current.MainPage.Navigation.PushAsync(new HomePage(), false);

                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }
        public Command GatherCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        // Same sequence as HomeCommand: record the menu, clear the stacks, then
                        // push a fresh page.
                        Utilities.CommonFields.ActiveMenu = "Gather";
                        await CleanupStacks();
                        await Application.Current.MainPage.Navigation.PushAsync(new GatherPage(), false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }


        public Command AutosomalCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        Utilities.CommonFields.ActiveMenu = "Autosomal";
                        await CleanupStacks();
                        await Application.Current.MainPage.Navigation.PushAsync(new AutosomalPage(), false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }

        public Command PeopleCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        Utilities.CommonFields.ActiveMenu = "People";
                        await CleanupStacks();
                        await Application.Current.MainPage.Navigation.PushAsync(new Views.People.PeoplePage(), false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }


        public Command DataCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        Utilities.CommonFields.ActiveMenu = "Data";
                        await CleanupStacks();
                        await Application.Current.MainPage.Navigation.PushAsync(new DataPage(), false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Logging out here only clears the modal and navigation stacks. Unlike the section
        /// commands, it has no try/catch, so a failure in CleanupStacks propagates to the caller.
        /// </summary>
        public async Task Logout()
        {
            await CleanupStacks();
           
        }

        /// <summary>
        /// ActiveMenu is set to empty, which matches none of the five names checked in
        /// NavButtonCurrentStatus. A navigation bar built afterwards therefore highlights no entry.
        /// </summary>
        public Command SettingsCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        Utilities.CommonFields.ActiveMenu = string.Empty;
                        await CleanupStacks();
                        await Application.Current.MainPage.Navigation.PushAsync(new SettingsPage(), false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                });
            }
        }


        /// <summary>
        /// Sets the neutral look, black text on a transparent background, for the five section
        /// buttons. Each assignment raises a property change.
        /// </summary>
        public void NavButtonStyle()
        {
            try
            {
                HomeNavTextColor = Color.Black;
                HomeBackGroundColor = Color.Transparent;
                GatherNavTextColor = Color.Black;
                GatherBackGroundColor = Color.Transparent;
                AutosomalNavTextColor = Color.Black;
                AutosomalBackGroundColor = Color.Transparent;
                PeopleNavTextColor = Color.Black;
                PeopleBackGroundColor = Color.Transparent;
                DataNavTextColor = Color.Black;
                DataBackGroundColor = Color.Transparent;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads ActiveMenu once and recolours at most one section. For example, with ActiveMenu
        /// equal to "Gather", GatherBackGroundColor becomes BlueFillColor and GatherNavTextColor
        /// becomes white, while the other four keep the reset colours.
        /// </summary>
        public void NavButtonCurrentStatus()
        {
            try
            {
                var clr = Utilities.CommonFields.BlueFillColor;
                // The comparison is exact and case-sensitive, so "home" or an empty string leaves
                // every button unhighlighted. A later change to ActiveMenu does not recolour this
                // instance unless this method is called again.
                if (Utilities.CommonFields.ActiveMenu == "Home")
                {
                    HomeBackGroundColor = clr;
                    HomeNavTextColor = Color.White;
                }


                if (Utilities.CommonFields.ActiveMenu == "Gather")
                {
                    GatherBackGroundColor = clr;
                    GatherNavTextColor = Color.White;
                }


                if (Utilities.CommonFields.ActiveMenu == "Autosomal")
                {
                    AutosomalBackGroundColor = clr;
                    AutosomalNavTextColor = Color.White;
                }


                if (Utilities.CommonFields.ActiveMenu == "People")
                {
                    PeopleBackGroundColor = clr;
                    PeopleNavTextColor = Color.White;
                }


                if (Utilities.CommonFields.ActiveMenu == "Data")
                {
                    DataBackGroundColor = clr;
                    DataNavTextColor = Color.White;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Only one page is removed per call. A modal is preferred over a navigation page because
        /// it is the one on top, and the modal pop is animated while the navigation pop is not.
        /// </summary>
        public async Task BackBtn()
        {
            var nav = Application.Current.MainPage.Navigation;
            // pop the page if it is a modal
            if (nav.ModalStack != null && nav.ModalStack.Count > 0)
                await nav.PopModalAsync();

            // otherwise pop a non-modal page
            else if (nav.NavigationStack != null && nav.NavigationStack.Count > 0)
                await nav.PopAsync(false);
        }

    }
}
