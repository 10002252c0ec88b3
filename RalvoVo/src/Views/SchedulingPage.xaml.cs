/*
 * Lets the user list, view and edit scheduled data-gathering jobs stored in the database. LoadGrid
 * reads the schedules into ScheduleList for the list view, and tapping an entry or pressing New
 * fills the options grid and keeps that entry in currentSchedulingEntry. Choosing a company
 * reloads its stored usernames, and choosing a username runs Login, which signs in to that
 * company's service and fills the profile picker from profileList. Save_Clicked copies the
 * controls back onto the entry's schedule, writes it through DBManager and reloads the list. Init
 * must be awaited after construction for the list to appear, since the constructor only fills the
 * fixed pickers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalvoVo.ViewModels;
using DatabaseCore;
using DNAParse;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SchedulingPage : ContentPage
	{
		/// <summary>
		/// Profiles from the last successful Login, kept in the same order as the names placed in
		/// comboProfile, so a picker index maps directly to an entry here; Save_Clicked relies on
		/// that match.
		/// </summary>
		public List<ProfileItem> profileList;
		public System.Collections.ObjectModel.ObservableCollection<SchedulingEntry> ScheduleList;
		/// <summary>
		/// The entry being edited, set by a tap or by New and read by Login and Save_Clicked.
		/// </summary>
		private SchedulingEntry currentSchedulingEntry;

		public SchedulingPage()
		{
			InitializeComponent();
			// Only the fixed pickers are filled here; the schedule list waits for Init.
			LoadComboBasics();
		}

		public async Task Init()
		{
			await LoadGrid();
		}

		private void LoadComboBasics()
		{
			comboCompany.Items.Clear();
			comboCompany.Items.Add("Ancestry");
			comboCompany.Items.Add("MyHeritage");

			comboRecur.Items.Clear();
			comboRecur.Items.Add("Daily");
			comboRecur.Items.Add("Weekly");
			comboRecur.Items.Add("Monthly");

			comboTime.Items.Clear();
			comboTime.Items.Add("12:00 AM");
			comboTime.Items.Add("12:30 AM");

			// Each pass adds the full and half hour for hours 1 to 11, giving 22 entries, so with
			// the two 12 o'clock entries each half of the day has 24 slots and the picker holds 48
			// times in half-hour steps.
			for (int i = 1; i < 12; i++)
			{
				comboTime.Items.Add(i.ToString() + ":00 AM");
				comboTime.Items.Add(i.ToString() + ":30 AM");
			}

			comboTime.Items.Add("12:00 PM");
			comboTime.Items.Add("12:30 PM");

			for (int i = 1; i < 12; i++)
			{
				comboTime.Items.Add(i.ToString() + ":00 PM");
				comboTime.Items.Add(i.ToString() + ":30 PM");
			}
		}

		private async Task LoadGrid()
		{
			// The database is opened again on each load, using the folder and name from
			// AppSettings.
			DBManager dba = new DBManager();
			string dbName = AppSettings.DBName;
			string dir = AppSettings.DBFolder;

			dba.ExportDir = dir;
			await dba.InitDB(dbName);

			List<DNA_Schedule> schedules = await dba.LoadSchedules();
			// A new collection is built on every load and then bound, so rows from the previous
			// load are dropped when it replaces the old source.
			ScheduleList = new System.Collections.ObjectModel.ObservableCollection<SchedulingEntry>();
			foreach(DNA_Schedule schedule in schedules)
			{
				SchedulingEntry sched = new SchedulingEntry();
				sched.Schedule = schedule;
				sched.Company = schedule.company;
				sched.Kit = schedule.kitDescription;
				sched.Id = schedule.Id.ToString();
				// Builds the list text from recurrence and run time; for example type Weekly,
				// value Monday and time 9:00 AM give "Weekly Monday 9:00 AM", while a null value
				// adds a blank that Trim removes, giving "Weekly 9:00 AM".
				sched.Description = (schedule.recurType + " " + (schedule.recurValue ?? " ")).Trim() + " " + schedule.runTime;
				ScheduleList.Add(sched);
			}
			try
			{
				listSchedules.ItemsSource = ScheduleList;
			}
			catch { }
		}

		private async void ListSchedules_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			currentSchedulingEntry = e.Item as SchedulingEntry;
			// The company is set before the credential because changing it reloads the credential
			// picker, and the recurrence before the day because changing it refills the day
			// picker; in the other order the stored credential and day would have nothing to
			// select.
			comboCompany.SelectedItem = currentSchedulingEntry.Schedule.company;
			comboCredential.SelectedItem = currentSchedulingEntry.Schedule.userID;
			comboRecur.SelectedItem = currentSchedulingEntry.Schedule.recurType;
			comboDay.SelectedItem = currentSchedulingEntry.Schedule.recurValue;
			comboTime.SelectedItem = currentSchedulingEntry.Schedule.runTime;
			// The profile picker stays hidden until Login finds profiles for the stored
			// credential.
			comboProfile.IsVisible = false;
			labelProfile.IsVisible = false;

			switchICW.IsToggled = currentSchedulingEntry.Schedule.gatherICW;
			switchChromo.IsToggled = currentSchedulingEntry.Schedule.gatherChromo;
			switchTree.IsToggled = currentSchedulingEntry.Schedule.gatherTree;

			// All gather switches are hidden first, and the switch below shows only those that
			// apply to the selected company; a company with no matching case leaves them all
			// hidden.
			labelICW.IsVisible = false;
			labelChromo.IsVisible = false;
			labelTree.IsVisible = false;
			switchICW.IsVisible = false;
			switchChromo.IsVisible = false;
			switchTree.IsVisible = false;

			txtMin.Text = currentSchedulingEntry.Schedule.minCM.ToString();
			txtMax.Text = currentSchedulingEntry.Schedule.maxCM.ToString();

			if (comboCompany.SelectedItem != null)
			{
				switch (comboCompany.SelectedItem.ToString())
				{
					case "Ancestry":
						labelICW.IsVisible = true;
						labelTree.IsVisible = true;
						switchICW.IsVisible = true;
						switchTree.IsVisible = true;
						break;
					case "23andMe":
						labelICW.IsVisible = true;
						labelChromo.IsVisible = true;
						switchICW.IsVisible = true;
						switchChromo.IsVisible = true;
						break;
					case "FTDNA":
						labelICW.IsVisible = true;
						labelChromo.IsVisible = true;
						labelTree.IsVisible = true;
						switchICW.IsVisible = true;
						switchChromo.IsVisible = true;
						switchTree.IsVisible = true;
						break;
					case "MyHeritage":
						labelICW.IsVisible = true;
						labelChromo.IsVisible = true;
						labelTree.IsVisible = true;
						switchICW.IsVisible = true;
						switchChromo.IsVisible = true;
						switchTree.IsVisible = true;
						break;
					case "GEDmatch":
						labelICW.IsVisible = true;
						labelChromo.IsVisible = true;
						switchICW.IsVisible = true;
						switchChromo.IsVisible = true;
						break;
				}
			}

			// Login needs currentSchedulingEntry already set so it can preselect the stored kit in
			// the profile picker; the grid is shown only once it has finished.
			await Login();

			gridOptions.IsVisible = true;

		}

		private void New_Clicked(object sender, EventArgs args)
		{
			// A fresh entry; Save_Clicked writes the control values into its Schedule.
			currentSchedulingEntry = new SchedulingEntry();
			// Selecting index 0 raises the change handlers, loading the first company's
			// credentials and the first recurrence's day choices.
			comboCompany.SelectedIndex = 0;
			comboRecur.SelectedIndex = 0;
			comboProfile.IsVisible = false;
			labelProfile.IsVisible = false;
			gridOptions.IsVisible = true;
		}

		private void Close_Clicked(object sender, EventArgs args)
		{
			gridOptions.IsVisible = false;
		}

		private async void Credentials_Clicked(object sender, EventArgs args)
		{
			if (comboCompany.SelectedItem == null) return;
			CredentialPage credentialPage = new CredentialPage(comboCompany.SelectedItem.ToString());
			// The credential list is reloaded when the modal page closes, so usernames added there
			// appear straight away.
			credentialPage.Disappearing += (sender2, e2) =>
			{
				LoadCredentialList();
			};
			await Navigation.PushModalAsync(credentialPage);
		}

		private async void Login_Clicked(object sender, EventArgs args)
		{
			await Login().ConfigureAwait(true);
		}

		private async Task Login()
		{
			bool success = false;

			int index = -1;

			// The profile picker is emptied and hidden at the start, so a failed or skipped login
			// leaves no profiles from an earlier company on screen.
			comboProfile.IsVisible = false;
			comboProfile.ItemsSource = null;
			labelProfile.IsVisible = false;

			CancellationToken token = new CancellationToken();

			try
			{
				if (comboCompany.SelectedItem == null) return;
				if (comboCredential.SelectedItem == null) return;

				// First throws when no stored credential matches both company and username; that
				// reaches the general catch and is shown as an alert.
				DNA_Credential cred = AppSettings.Credentials.Where(x => x.Company == comboCompany.SelectedItem.ToString() && x.Username == comboCredential.SelectedItem.ToString()).First();

				string source = comboCompany.SelectedItem.ToString();

				switch (source)
				{
					case "Ancestry":
						DNAParse.GatherAncestry gedA = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
						success = await gedA.Login(cred.Username, cred.Password, token);
						if (success == true)
						{
							await gedA.GatherProfiles(token);
							comboProfile.IsVisible = true;
							labelProfile.IsVisible = true;

							try
							{
								profileList = gedA.pil.OrderBy(x => x.name).ToList();

								List<string> list = new List<string>();

								int i = 0;

								foreach (ProfileItem p in profileList)
								{
									list.Add(p.name);

									// Remembers where the stored kit's guid sits in the sorted
									// list so it can be preselected; with no match index stays -1.
									if (p.guid == currentSchedulingEntry.Schedule.kitIdentifier)
										index = i;

									i++;
								}

								comboProfile.ItemsSource = list;
							}

							catch
							{
								// periodically ancestry will return credentials ok but system busy
								// so not ok overall
							}
						}
						break;
					case "MyHeritage":
						GatherMH gedM = new GatherMH(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
						success = await gedM.Login(cred.Username, cred.Password, token);
						if (success == true)
						{
							await gedM.GetKits();
							await gedM.GatherProfiles();
							comboProfile.IsVisible = true;
							labelProfile.IsVisible = true;
							profileList = gedM.pil.OrderBy(x => x.name).ToList();
							// FindIndex gives -1 when the stored kit is absent, which leaves no
							// profile selected at the end.
							index = profileList.FindIndex(x => x.guid == currentSchedulingEntry.Schedule.kitIdentifier);
							comboProfile.ItemsSource = profileList.Select(x => x.name).ToList();
						}
						break;
					case "23andMe":
						DNAParse.MeAnd23Parse dai = new DNAParse.MeAnd23Parse(cred.Username, cred.Password, AppSettings.DBFolder, AppSettings.DBName);

						await dai.Init();

						success = await dai.Login(cred.Username, cred.Password, token, true);

						if (success == true)
						{
							comboProfile.IsVisible = true;
							labelProfile.IsVisible = true;

							try
							{
								// The gathered list is sorted in place by name before the names
								// are copied out, so picker positions and profileList stay
								// aligned.
								profileList = dai.pil;
								profileList.Sort((x, y) => x.name.CompareTo(y.name));

								List<string> list = new List<string>();

								int i = 0;

								foreach (ProfileItem p in profileList)
								{
									list.Add(p.name);

									if (p.guid == currentSchedulingEntry.Schedule.kitIdentifier)
										index = i;

									i++;
								}

								comboProfile.ItemsSource = list;
							}

							catch
							{
							}
						}
						break;

					default:
						break;
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				await DisplayAlert("Error", ex.Message, "OK");
			}

			// Reached after the switch completes or an exception is caught, but not after the
			// early returns above; an index of -1 leaves no profile selected.
			comboProfile.SelectedIndex = index;


		}

		private async void Save_Clicked(object sender, EventArgs args)
		{
			if (comboCompany.SelectedItem != null)
				currentSchedulingEntry.Schedule.company = comboCompany.SelectedItem.ToString();
			else
				currentSchedulingEntry.Schedule.company = null;

			if (comboRecur.SelectedItem != null)
				currentSchedulingEntry.Schedule.recurType = comboRecur.SelectedItem.ToString();
			else
				currentSchedulingEntry.Schedule.recurType = null;

			if (comboDay.SelectedItem != null)
				currentSchedulingEntry.Schedule.recurValue = comboDay.SelectedItem.ToString();
			else
				currentSchedulingEntry.Schedule.recurValue = null;

			if (comboTime.SelectedItem != null)
				currentSchedulingEntry.Schedule.runTime = comboTime.SelectedItem.ToString();
			else
				currentSchedulingEntry.Schedule.runTime = null;

			// Unlike the other fields, userID keeps its previous value when no credential is
			// selected.
			if (comboCredential.SelectedItem != null)
				currentSchedulingEntry.Schedule.userID = comboCredential.SelectedItem.ToString();

			try
			{
				// With no selection the index is -1, and before any successful login profileList
				// is null; either case throws and the catch clears both kit fields.
				ProfileItem profile = profileList[comboProfile.SelectedIndex];
				currentSchedulingEntry.Schedule.kitIdentifier = profile.guid;
				currentSchedulingEntry.Schedule.kitDescription = profile.name;
			}

			catch
			{
				currentSchedulingEntry.Schedule.kitIdentifier = null;
				currentSchedulingEntry.Schedule.kitDescription = null;
			}

			currentSchedulingEntry.Schedule.gatherICW = switchICW.IsToggled;
			currentSchedulingEntry.Schedule.gatherChromo = switchChromo.IsToggled;
			currentSchedulingEntry.Schedule.gatherTree = switchTree.IsToggled;

			// The defaults 0 and 4000 stay when a box holds text Int32.Parse rejects, such as an
			// empty string or "abc"; each bound is parsed in its own try, so one bad box doesn't
			// reset the other.
			currentSchedulingEntry.Schedule.minCM = 0;
			currentSchedulingEntry.Schedule.maxCM = 4000;

			try
			{
				currentSchedulingEntry.Schedule.minCM = Int32.Parse(txtMin.Text);
			}
			catch
			{ }

			try
			{
				currentSchedulingEntry.Schedule.maxCM = Int32.Parse(txtMax.Text);
			}
			catch
			{ }

			// Save schedule to DB

			DBManager dba = new DBManager();
			string dbName = AppSettings.DBName;
			string dir = AppSettings.DBFolder;

			dba.ExportDir = dir;
			await dba.InitDB(dbName);

			// The grid is hidden only after the write completes, and the list is then rebuilt from
			// the database so it shows the saved values.
			await dba.UpdateSchedule(currentSchedulingEntry.Schedule);

			gridOptions.IsVisible = false;

			// Refresh list

			await LoadGrid().ConfigureAwait(true);
		}

		/// <summary>
		/// Each credential change signs in again, so the listed profiles belong to the credential
		/// now shown.
		/// </summary>
		private async void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
		{
			await Login().ConfigureAwait(true);
		}

		private void comboCompany_SelectedIndexChanged(object sender, EventArgs e)
		{
			LoadCredentialList();
		}

		/// <summary>
		/// Lists only usernames whose company matches the selection; clearing first means a company
		/// change never keeps usernames from another company.
		/// </summary>
		private void LoadCredentialList()
		{
			comboCredential.Items.Clear();

			try
			{
				if (comboCompany.SelectedItem != null)
				{
					foreach (DNA_Credential cred in AppSettings.Credentials.Where(x => x.Company == comboCompany.SelectedItem.ToString()))
					{
						comboCredential.Items.Add(cred.Username);
					}
				}
			}
			catch
			{ }
		}

		private void comboRecur_SelectedIndexChanged(object sender, EventArgs e)
		{
			labelDay.IsVisible = false;
			comboDay.IsVisible = false;
			comboDay.Items.Clear();

			// The day picker is hidden and emptied first, so Daily, or no selection at all, shows
			// no day choice.
			if (comboRecur.SelectedItem == null) return;

			switch (comboRecur.SelectedItem.ToString())
			{
				case "Monthly":
					comboDay.Items.Clear();
					// Days 1 to 31 are offered regardless of month length.
					for (int i = 1; i < 32; i++)
					{
						comboDay.Items.Add(i.ToString());
					}
					labelDay.IsVisible = true;
					comboDay.IsVisible = true;
					break;
				case "Weekly":
					comboDay.Items.Add("Sunday");
					comboDay.Items.Add("Monday");
					comboDay.Items.Add("Tuesday");
					comboDay.Items.Add("Wednesday");
					comboDay.Items.Add("Thursday");
					comboDay.Items.Add("Friday");
					comboDay.Items.Add("Saturday");
					labelDay.IsVisible = true;
					comboDay.IsVisible = true;
					break;
			}
		}
	}
}
