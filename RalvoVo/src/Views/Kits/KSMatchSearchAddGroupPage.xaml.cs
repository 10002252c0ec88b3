/*
 * Applies one existing group tag to a fixed set of DNA matches in an Ancestry kit, once the user
 * has logged in. The user logs in either with credentials (Login_Clicked, which may need a second
 * round for an MFA code) or through an embedded web page whose cookies are passed to a new
 * GatherAncestry. Both paths fill the profile picker, enable the tag button and collapse the login
 * area. Picking a profile gathers its stats and fills the tag picker from dc.Tags. Tag_Clicked
 * then sends every match id with the tag chosen by position, reports progress and closes the modal
 * on success. _cancelWork holds the cancel action for the current run, which the Cancel button
 * invokes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.CustomViews;
using RalvoVo.Utilities;
using DNAParse;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace RalvoVo.Views.Kits
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class KSMatchSearchAddGroupPage : ContentPage
	{
		/// <summary>
		/// Stays null until a login path creates it; btnTag stays disabled until a login path calls
		/// Buttons_On, so tagging only runs after dc is set.
		/// </summary>
		protected GatherAncestry dc;
		/// <summary>
		/// Sorted by name, and its indexes line up with comboProfile's items, so the picker's
		/// SelectedIndex maps straight into this list.
		/// </summary>
		public List<ProfileItem> profileList;
		/// <summary>
		/// Set at the start of each login or tagging run to cancel that run's token source;
		/// Login_Clicked clears it in its finally block.
		/// </summary>
		Action _cancelWork;
		public string username;
		public string password;
		/// <summary>
		/// True while LoginArea is collapsed; ToggleLogin flips it after each toggle.
		/// </summary>
		bool _hidden;
		private WebViewPage WebPage;
		private string filter = string.Empty;
		private string _kitIdentifier;
		private List<KSMatch> _matches { get; set; }
		/// <summary>
		/// Position in comboCredential to restore when the list is rebuilt; 1 is the first saved
		/// credential after "Manual Entry".
		/// </summary>
		public int CredSelected = 1;
		/// <summary>
		/// Set once a login fails with an MFA message, so the next Login_Clicked reuses the same dc
		/// and sends the code instead of creating a new instance.
		/// </summary>
		private bool needmfa = false;

		public KSMatchSearchAddGroupPage(string kitIdentifier, List<KSMatch> Matches)
		{
			InitializeComponent();
			// Tagging stays disabled until a login fills the profile list.
			Buttons_Off();
			UserName.Text = AppSettings.AUsername;
			Password.Text = AppSettings.APassword;
			SwitchRemember.IsToggled = AppSettings.ARememberMe;
			labelRemaining.IsVisible = false;
			labelStatus.IsVisible = true;
			gridStatus.IsVisible = true;
			_kitIdentifier = kitIdentifier;
			_matches = Matches;
			// For example, 25 matches gives "Add Group to 25 Matches".
			btnTag.Text = $"Add Group to {_matches.Count} Matches";
			LoadCredentialList();
		}

		protected void OnAppearing(object sender, EventArgs args)
		{
			base.OnAppearing();
		}

		async void Tag_Clicked(object sender, EventArgs args)
		{
			Buttons_Off();
			gridStatus.IsVisible = true;
			labelStatus.TextColor = CommonFields.GreenTextColor;
			try
			{
				var source = new CancellationTokenSource();
				_cancelWork = () => { source.Cancel(); };
				// Progress<T> runs this callback on the context captured when it is created, here
				// the UI thread, so controls can be updated directly. For example, cnt 17 of tot
				// 40 with percent 42.5 shows "42.5% complete (17 of 40)" and sets the bar to
				// 0.425.
				var progressReport = new Progress<ProgressClass>(i =>
				{
					var percent = i.percent;
					labelStatus.FormattedText = string.Format("{0} — {1:N1}% complete ({2:N0} of {3:N0})", i.message, percent, i.cnt, i.tot);
					DNAProgressBar.Progress = percent / 100f;
				});
				

				var token = source.Token;
				// The tag key is looked up by position, so comboTag's items must stay in the same
				// order as dc.Tags. comboProfile_SelectedIndexChanged builds them from the same
				// enumeration. If nothing is selected, SelectedIndex is -1 and ElementAt throws,
				// which the catch shows.
				await dc.AddExistingTag(_kitIdentifier, _matches.Select(x => x.MatchId).ToList(), dc.Tags.ElementAt(comboTag.SelectedIndex).Key, token, progressReport);

				// Only success closes the modal; on failure the page stays open with the error in
				// red and the buttons re-enabled.
				await Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync();
			}
			catch (Exception ex)
			{
				labelStatus.FormattedText = ex.Message;
				labelStatus.TextColor = CommonFields.RedTextColor;
				Buttons_On();
			}
		}

		async void Credentials_Clicked(object sender, EventArgs args)
		{
			var credentialPage = new CredentialPage("Ancestry");
			// Rebuilds the list when the credential page closes so added or removed entries
			// appear; CredSelected keeps the previous position.
			credentialPage.Disappearing += (sender2, e2) =>
			{
				// Ancestry Credentials
				LoadCredentialList();
			};
			await Navigation.PushModalAsync(credentialPage);
		}

		void LoadCredentialList()
		{
			comboCredential.Items.Clear();
			// "Manual Entry" is always index 0, so saved Ancestry credentials follow it sorted by
			// username.
			comboCredential.Items.Add("Manual Entry");
			foreach (DNA_Credential c in (from x in AppSettings.Credentials
								  where x.Company == "Ancestry"
								  orderby x.Username
								  select x).ToList())
			{
				comboCredential.Items.Add(c.Username);
			}
			// If setting the index fails, the selection falls back to Manual Entry.
			try
			{
				if (comboCredential.Items.Count >= (CredSelected))
					comboCredential.SelectedIndex = CredSelected;
				else comboCredential.SelectedIndex = 0;
			}
			catch { comboCredential.SelectedIndex = 0; }
		}

		void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Clearing Items fires this handler with no selection; it then reselects the first
			// entry when the list has one.
			if (comboCredential.SelectedItem == null)
			{
				if (comboCredential.Items != null && comboCredential.Items.Count >= (1))
					comboCredential.SelectedIndex = 0;
				return;
			}
			// Remembered so that LoadCredentialList can restore the same position after a rebuild.
			CredSelected = comboCredential.SelectedIndex;
			if (comboCredential.SelectedItem.ToString() == "Manual Entry")
			{
				UserName.Text = string.Empty;
				Password.Text = string.Empty;
				return;
			}
			// Matches company and exact username; if nothing matches, the text fields keep their
			// current values.
			DNA_Credential c = AppSettings.Credentials.Where(x => x.Company == "Ancestry" && x.Username == comboCredential.SelectedItem.ToString()).FirstOrDefault();
			if (c != null)
			{
				UserName.Text = c.Username;
				Password.Text = c.Password;
			}
		}

		async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The bounds check skips the -1 index of an empty or reset picker and any index past
			// profileList.
			if (dc != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
			{
				var pi = profileList[comboProfile.SelectedIndex];
				ProfileItem pi2 = dc.pil.Find(obj => obj.guid == pi.guid);

				// After GatherStats, the tag picker is rebuilt from dc.Tags in enumeration order,
				// and Tag_Clicked relies on that order to map the selection back to a key.
				await dc.GatherStats(pi.guid);
				List<String> theList = new List<string>();
				if (dc.Tags != null)
				{
					foreach (var tg in dc.Tags)
					{
						theList.Add(tg.Value);
					}
				}
				// If dc.Tags is null, the picker gets an empty list.
				comboTag.ItemsSource = theList;
			}
		}

		void comboTag_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		async void WebLogin_Clicked(object sender, EventArgs args)
		{
			// Each web login starts a fresh GatherAncestry, which the navigation handler later
			// gives the session cookies.
			dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

			WebPage = new WebViewPage(new Uri(@"https://www.ancestry.com/account/signin?signUpReturnUrl=https%3A%2F%2Fwww.ancestry.com"));
			// Navigated fires after every page load in the web view, so the handler decides from
			// the URL when sign-in has finished.
			WebPage.webview.Navigated += WebPage_webviewNavigated;
			await Application.Current.MainPage.Navigation.PushModalAsync(WebPage, false);
		}

		async void WebLogout_Clicked(object sender, EventArgs args)
		{
			// Logout uses the same navigation handler; once the sign-out page loads, it sends the
			// view back to sign-in so another account can log in.
			dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

			WebPage = new WebViewPage(new Uri(@"https://www.ancestry.com/account/signout?returnUrl="));
			WebPage.webview.Navigated += WebPage_webviewNavigated;
			await Application.Current.MainPage.Navigation.PushModalAsync(WebPage, false);
		}

		async void WebPage_webviewNavigated(object sender, WebNavigatedEventArgs e)
		{
            Uri uri = new Uri(((UrlWebViewSource)WebPage.webview.Source).Url);
            // Three cases: a sign-out or logout path goes back to sign-in, any path without
            // "signin" means login finished, and the sign-in page itself is left alone.
            if (uri.PathAndQuery.Contains("signout") || uri.PathAndQuery.Contains("cs/logout"))
            {
                WebPage.webview.Source = @"https://www.ancestry.com/account/signin?signUpReturnUrl=https%3A%2F%2Fwww.ancestry.com";
            }
			else if (!uri.PathAndQuery.Contains("signin"))
			{
				// Cookies are read from the web view before the modal is popped and passed to dc
				// for later requests.
				var theCookie = GatherUtility.GetCookie(WebPage, "https://www.ancestry.com");
				dc.SetCookies(theCookie);
				await Application.Current.MainPage.Navigation.PopModalAsync();
				try
				{
					this.gridStatus.IsVisible = true;
					this.labelStatus.Text = string.Empty;
					this.labelStatus.FormattedText = "Login successful. Gathering profiles...";
					this.labelStatus.TextColor = CommonFields.GreenTextColor;
					await Task.Yield();

					await this.dc.GatherProfiles();
					await Task.Yield();
					// UpdateProfiles fills the picker and selects index 0; the lines after it
					// rebuild the list so the profile matching _kitIdentifier can be selected
					// instead.
					UpdateProfiles();
					int selectedKit = 0;
					profileList = (from x in this.dc.pil
								   orderby x.name
								   select x).ToList();

					var theProfileList = new List<String>();
					foreach (ProfileItem pi2 in profileList)
					{
						theProfileList.Add(pi2.name);
						// Compared case-insensitively; if the third profile by name matches,
						// selectedKit becomes 2, and with no match it stays 0.
						if (_kitIdentifier.ToLower() == pi2.guid.ToLower())
						{
							selectedKit = theProfileList.Count - 1;
						}
					}
					this.comboProfile.ItemsSource = theProfileList;
					this.comboProfile.SelectedIndex = selectedKit;
					this.labelStatus.FormattedText = "You are logged into Ancestry.";
					await Task.Yield();

					Buttons_On();
					// Flips the current state, which collapses the login area when it is open.
					await ToggleLogin();
					await Task.Yield();
				}
				catch (Exception error)
				{
					gridStatus.IsVisible = true;
					this.labelStatus.FormattedText = "Problem accessing Ancestry. Please retry later.";
					this.labelStatus.TextColor = CommonFields.RedTextColor;
					// The error and stack trace are appended to AncestryDebug.txt in the database
					// folder; the true argument opens the file for appending.
					using (StreamWriter outputFile = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
					{
						outputFile.WriteLine($"Error logging in (kS web login) — {error.Message} / {error.StackTrace}");
					}
				}
				theCookie = null;
			}
		}

		async void Login_Clicked(object sender, EventArgs args)
		{
			// Each login attempt gets its own token source, so Cancel stops only this attempt.
			var source = new CancellationTokenSource();
			_cancelWork = () => { source.Cancel(); };
			var token = source.Token;
			try
			{
				// Update feedback
				labelStatus.FormattedText = "Logging in... (Please be patient.)";
				labelStatus.TextColor = CommonFields.GreenTextColor;
				await Task.Yield();

				// Get login information
				username = UserName.Text.Trim();
				password = Password.Text.Trim();

				// Check inputs for info
				if (!CommonUtility.IsUserAndPasswordValid(username, password))
				{
					labelStatus.FormattedText = "Please enter username and password";
					labelStatus.TextColor = CommonFields.RedTextColor;
				}
				else
				{
					string mfa = null;
					// On an MFA retry the dc from the failed attempt is reused with the code;
					// otherwise a new instance is created.
					if (needmfa)
						mfa = mfaInfo.Text.Trim();
					else dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

					// Log in
					if (!await dc.Login(username, password, mfa, token))
					{
						// An MFA request is detected by "mfa" appearing anywhere in the error
						// message, ignoring case; the code field is then shown empty for the next
						// attempt.
						if (dc.ErrorMsg.ToLowerInvariant().Contains("mfa"))
						{
							needmfa = true;
							mfaInfo.IsVisible = true;
							mfaLabel.IsVisible = true;
							mfaInfo.Text = string.Empty;
							labelStatus.FormattedText = dc.ErrorMsg;
						}
						else
						{
							labelStatus.FormattedText = dc.ErrorMsg;
						}
						labelStatus.TextColor = CommonFields.RedTextColor;
					}
					else
					{
						if (await dc.GatherProfiles(token))
						{
							labelStatus.FormattedText = "You are logged into Ancestry.";
							await Task.Yield();
							AppSettings.ARememberMe = SwitchRemember.IsToggled;
							if (SwitchRemember.IsToggled)
							{
								// Usernames are matched ignoring case; an existing entry only has
								// its password updated, otherwise a new Ancestry credential is
								// added.
								var cred = AppSettings.Credentials.Where(x => x.Company == "Ancestry" && x.Username.ToLower() == username.ToLower()).FirstOrDefault();
								if (cred == null)
								{
									if (username != null && password != null)
										AppSettings.Credentials.Add(new DNA_Credential { Company = "Ancestry", Username = username, Password = password });
								}
								else
								{
									cred.Password = password;
								}
								AppSettings.SaveSettings();
								// Rebuilds the credential picker so the saved account appears in
								// it.
								LoadCredentialList();
							}
							// Update profile list on Profile manager
							UpdateProfiles();
							Buttons_On();
							await ToggleLogin();
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				// The finally block still clears _cancelWork.
				labelStatus.FormattedText = "Canceled logging into Ancestry.";
				labelStatus.TextColor = CommonFields.RedTextColor;
			}
			catch (Exception ex)
			{
				labelStatus.FormattedText = ex.Message;
				labelStatus.TextColor = CommonFields.RedTextColor;
			}
			finally
			{
				_cancelWork = null;
			}
		}

		private async void CollapseBtn_Clicked(object sender, EventArgs e)
		{
			await ToggleLogin();
		}

		/// <summary>
		/// Rotates the button over 150 ms: 0 degrees when the area is open, 180 when it is
		/// collapsed.
		/// </summary>
		private async Task ToggleLogin()
		{
			if (_hidden)
			{
				LoginArea.IsVisible = true;
				await CollapseBtn.RotateTo(0, 150, Easing.Linear);
			}
			else
			{
				LoginArea.IsVisible = false;
				await CollapseBtn.RotateTo(180, 150, Easing.Linear);
			}
			_hidden = !_hidden;
		}

        /// <summary>
        /// Called after both login paths. Setting SelectedIndex to 0 raises
        /// comboProfile_SelectedIndexChanged when the index changes, which gathers that profile's
        /// stats and tags.
        /// </summary>
        public void UpdateProfiles()
        {
            try
            {
                // Put profiles in combo box
                profileList = (from x in this.dc.pil
                               orderby x.name
                               select x).ToList();

                var theProfileList = new List<String>();
                foreach (ProfileItem pi2 in profileList)
                {
                    theProfileList.Add(pi2.name);
                }
                this.comboProfile.ItemsSource = theProfileList;
                this.comboProfile.SelectedIndex = 0;
                gridStatus.IsVisible = true;
                this.labelStatus.FormattedText = "You are logged into Ancestry.";
                this.labelStatus.TextColor = CommonFields.GreenTextColor;
                Buttons_On();
            }
            catch
            {
                gridStatus.IsVisible = true;
                this.labelStatus.FormattedText = "Problem accessing Ancestry. Please retry later.";
                this.labelStatus.TextColor = CommonFields.RedTextColor;
            }
        }

        /// <summary>
        /// Used while work runs: tagging is disabled, Cancel is enabled and the progress bar is
        /// shown.
        /// </summary>
        void Buttons_Off()
        {
            this.gridStatus.IsVisible = true;
            this.btnTag.IsEnabled = false;
            this.btnCancel.IsEnabled = true;
            this.DNAProgressBar.IsVisible = true;
            this.DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;
        }

        /// <summary>
        /// Restores the idle state: tagging is enabled, Cancel is disabled and the progress bar is
        /// hidden.
        /// </summary>
        void Buttons_On()
        {
            this.gridStatus.IsVisible = true;
            this.btnTag.IsEnabled = true;
            this.btnCancel.IsEnabled = false;
            this.labelRemaining.IsVisible = false;
            this.DNAProgressBar.IsVisible = false;
		}

		/// <summary>
		/// Does nothing when no run has set _cancelWork.
		/// </summary>
		void Cancel_Clicked(object sender, EventArgs args)
        {
            _cancelWork?.Invoke();
        }
	}
}
