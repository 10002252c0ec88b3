/*
 * Page that gathers DNA match data, runs clustering on it and writes the result to a file. The
 * data comes from one of three sources: embedded JSON assets in demo mode, the database for a kit
 * chosen in comboKit, or a pair of match and ICW files whose paths are typed in or picked. The two
 * lists dkList and dkListFiltered are shared between LoadKits, ComboKit_SelectedIndexChanged and
 * Grouping_Clicked, and the position in comboKit decides whether a kit or a file format was
 * chosen. Grouping_Clicked fills a ClusterTool from the page controls, then runs FindClusters and
 * WriteData on background tasks in that order. Progress is reported in labelStatus, and failures
 * are appended to CLMError.txt.
 */
using RalvoVo.Utilities;
using RalvoVo.ViewModels;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Genetic.Family;
using Genetic.Family.CLM3D;
using Newtonsoft.Json;
using GeneGenie.Gedcom;
using Plugin.FilePicker;
using System.Diagnostics;
using DatabaseCore;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CLM3DPage : ContentPage
	{

		/// <summary>
		/// Holds the Cancel method of the token source created by the most recent grouping run. It
		/// stays null until the first run, so Cancel_Clicked does nothing before then.
		/// </summary>
		private Action _cancelWork;

		/// <summary>
		/// ICW rows for the current run. They are replaced on every run, either from assets or from
		/// the database, or read later by the tool for file runs.
		/// </summary>
		public List<CL_ICW> ICWs;
		public List<CL_Ancestor> Ancestors;
		public List<CMA_Chromo> Chromos;
		/// <summary>
		/// Keyed by MatchID, so a duplicate ID from the database keeps only its first match.
		/// </summary>
		public Dictionary<string, CL_Match> Matches;

		public SortOption SortBy;
		public InclusionThreshold Threshold;

		public bool IncludeOrphans;

		/// <summary>
		/// Lower and upper cM bounds, parsed from txtMin and txtMax in Grouping_Clicked. Example:
		/// if txtMax is blank, TryParse yields 0, which is below 1, so the upper bound becomes 400.
		/// </summary>
		public decimal mincM;
		public decimal maxcM;

		private DBManager dbM;

		/// <summary>
		/// Every kit from the database, loaded in OnAppearing. It is never loaded in demo mode, so
		/// each method that reads it returns early for the "Demo" level.
		/// </summary>
		public List<DNA_Kits> dkList;
		/// <summary>
		/// The subset of kits shown in comboKit. Indices 0 to Count-1 of the combo box match this
		/// list one to one, and any higher index is a file-format entry.
		/// </summary>
		public List<DNA_Kits> dkListFiltered;

		public CLM3DViewModel ViewModel { get; set; }

		public CLM3DPage()
		{
			InitializeComponent();
			dbM = new DBManager();
			ViewModel = new CLM3DViewModel();
			BindingContext = ViewModel;
		}

		/// <summary>
		/// Points the database manager at the configured folder and database name. In demo mode it
		/// is skipped, because no database is used.
		/// </summary>
		public async Task Init()
		{
			if (AppSettings.UserLevel != "Demo")
			{
				string saveFolder = AppSettings.DBFolder;
				string dbName = AppSettings.DBName;
				dbM.ExportDir = saveFolder;
				await dbM.InitDB(dbName, true);
			}
		}

		private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
		{
			ViewModel.OnFilterTextChanged(e.NewTextValue);
		}

		private void ComboKit_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (AppSettings.UserLevel == "Demo") return;
			// An index past the last filtered kit means a file-format entry is chosen, so the file
			// path controls are shown. Example: with 3 kits, indices 0 to 2 hide them and indices
			// 3 and 4 show them.
			if (comboKit.SelectedIndex > (dkListFiltered.Count - 1))
			{
				txtMatch.IsVisible = true;
				txtICW.IsVisible = true;
				labelMatch.IsVisible = true;
				labelICW.IsVisible = true;
				btnBrowseMatch.IsVisible = true;
				btnBrowseICW.IsVisible = true;
			}
			else
			{
				txtMatch.IsVisible = false;
				txtICW.IsVisible = false;
				labelMatch.IsVisible = false;
				labelICW.IsVisible = false;
				btnBrowseMatch.IsVisible = false;
				btnBrowseICW.IsVisible = false;
			}
		}

		private void txtKitSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			LoadKits();
		}

		private void LoadKits()
		{
			if (AppSettings.UserLevel == "Demo") return;

			comboKit.Items.Clear();

			if (!string.IsNullOrEmpty(txtKitSearch.Text))
			{
				// The filter is a case-insensitive substring match, done by upper-casing both the
				// kit name and the search text.
				dkListFiltered = (from x in dkList where x.name.ToUpper().Contains(txtKitSearch.Text.ToUpper()) select x).ToList();
			}
			else
			{
				// ToList makes a new list, so the filtered list is never the same object as
				// dkList.
				dkListFiltered = dkList.ToList();
			}

			foreach (DNA_Kits dk in dkListFiltered)
			{
				comboKit.Items.Add("(" + dk.company + ") " + dk.name);
			}

			// The two file entries are always appended after the kits, so their indices are
			// dkListFiltered.Count and Count+1. The checks in ComboKit_SelectedIndexChanged and
			// Grouping_Clicked depend on that.
			comboKit.Items.Add("Ancestry Match/ICW Files");
			comboKit.Items.Add("FTDNA Match/ICW Files");

			// Each search change resets the selection to index 0. When no kit matches the filter,
			// index 0 is the first file entry.
			comboKit.SelectedIndex = 0;
		}


		protected override async void OnAppearing()
		{
			await ViewModel.Load();

			// Get saved information
			if (AppSettings.UserLevel == "Demo")
			{
				comboKit.Items.Clear();
				comboKit.Items.Add("Demo Data");
				comboKit.SelectedIndex = 0;
			}
			else
			{
				// The kits must be loaded before LoadKits runs, because LoadKits reads dkList.
				dkList = await dbM.GetKits();
				LoadKits();
			}

			// Show advanced or grouping?
			labelAdvanced.IsVisible = !DataGrid.IsVisible;
			labelGrouping.IsVisible = false;
			layoutGrouping.IsVisible = false;

			// When the GFLocal service is running and returns at least one tag, the match file
			// controls are hidden and labelAdvanced follows the grid's visibility instead of its
			// inverse.
			if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
			{
				var tags = await AppSettings.GFLocal.MyTags();

				if (tags != null && tags.Count > 0)
				{
					txtMatch.IsVisible = false;
					labelMatch.IsVisible = false;
					btnBrowseMatch.IsVisible = false;
					labelAdvanced.IsVisible = DataGrid.IsVisible;
					labelGrouping.IsVisible = false;
					layoutGrouping.IsVisible = false;
				}
			}

			base.OnAppearing();
		}

		private void UpdateStatus(object sender, ProgressEventArgs e)
		{
			try
			{
				// A Total of zero means no count is known, so only the substatus is shown.
				// Otherwise the N0 format gives, for example, "1,200/5,000 — substatus".
				var status = e.Total == 0
					? e.Substatus
					: $"{e.Processed:N0}/{e.Total:N0} — {e.Substatus}";

				// The update is moved to the main thread because ProgressChanged can fire from the
				// Task.Run worker. Exceptions are swallowed, so a status update never interrupts
				// the clustering.
				Device.BeginInvokeOnMainThread(() =>
				{
					try
					{
						labelStatus.FormattedText = status;
						labelStatus.TextColor = CommonFields.GreenTextColor;
					}
					catch { }
				});
			}
			catch { }
		}

		private async void btnBrowseMatch_Clicked(object sender, EventArgs args)
		{
			var crossFilePicker = CrossFilePicker.Current;
			var myResult = await crossFilePicker.PickFile();
			if (myResult != null)
			{
				txtMatch.Text = myResult.FilePath;
				// Fills the ICW path only when it is empty. Example: "kit_m.csv" splits into
				// ["kit","m"], the last part is "m", so the result is "kit_icw" with the ".csv"
				// extension, in the same directory.
				if (string.IsNullOrEmpty(txtICW.Text))
				{
					var fileNameBase = Path.GetFileNameWithoutExtension(myResult.FilePath);
					var fileNameParts = fileNameBase.Split("_");
					var lastPart = fileNameParts.LastOrDefault();
					if (lastPart.ToLowerInvariant() == "m" || lastPart.ToLowerInvariant() == "matches")
					{
						var icw_fileNameBase = string.Join("_", fileNameParts, 0, (fileNameParts.Length - 1)) + "_icw";
						var icw_fileName = Path.ChangeExtension(icw_fileNameBase, Path.GetExtension(myResult.FilePath));
						txtICW.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), icw_fileName);
					}
				}
			}
		}

		private async void btnBrowseICW_Clicked(object sender, EventArgs args)
		{
			var crossFilePicker = CrossFilePicker.Current;
			var myResult = await crossFilePicker.PickFile();
			if (myResult != null)
			{
				txtICW.Text = myResult.FilePath;
				// This mirrors the match browse handler. Example: "kit_icw.txt" becomes
				// "kit_m.txt" in the same folder, but only when the match path is still empty.
				if (string.IsNullOrEmpty(txtMatch.Text))
				{
					var fileNameBase = Path.GetFileNameWithoutExtension(myResult.FilePath);
					var fileNameParts = fileNameBase.Split("_");
					var lastPart = fileNameParts.LastOrDefault();
					if (lastPart.ToLowerInvariant() == "icw")
					{
						var matches_fileNameBase = string.Join("_", fileNameParts, 0, (fileNameParts.Length - 1)) + "_m";
						var matches_fileName = Path.ChangeExtension(matches_fileNameBase, Path.GetExtension(myResult.FilePath));
						txtMatch.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), matches_fileName);
					}
				}
			}
		}

		private async void Help_Clicked(object sender, EventArgs args)
		{
			try
			{
				// Opens the help file if possible
				string link = "https://docs.example/help/collins-leeds-method-clm/";
				// If starting the process fails, the button is hidden and the in-page help label
				// and text are shown instead.
				Process.Start(link);
			}
			catch
			{
				btnHelp.IsVisible = false;
				lblHelp.IsVisible = true;
				txtHelp.IsVisible = true;
			}
			await Task.CompletedTask;
		}

		private async void Grouping_Clicked(object sender, EventArgs args)
		{

			string saveFolder = string.Empty;

			try
			{
				// Get data
				Ancestors = new List<CL_Ancestor>();
				// The button stays disabled until the finally block re-enables it, so this button
				// can start only one run at a time.
				btnGroup.IsEnabled = false;
				var cts = new CancellationTokenSource();
				_cancelWork = cts.Cancel;

				saveFolder = AppSettings.DBFolder;

				// delete existing error file
				try
				{
					// The previous error file is removed, so CLMError.txt holds only entries
					// appended during this run. If the delete fails, it is ignored.
					File.Delete(Path.Combine(saveFolder, "CLMError.txt"));
				}
				catch { }

				decimal.TryParse(txtMin.Text, out mincM);
				decimal.TryParse(txtMax.Text, out maxcM);
				// TryParse leaves 0 when the text is not a number, and that case is caught by
				// these lower limits.
				if (mincM < 1) mincM = 1;
				if (maxcM < 1) maxcM = 400;

				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.FormattedText = "Loading matches...";
					labelStatus.TextColor = CommonFields.GreenTextColor;
				});
				// do work

				Matches = new Dictionary<string, CL_Match>();
				ICWs = new List<CL_ICW>();
				string KitID = string.Empty;
				string name = string.Empty;
				string company = "From File";

				if (AppSettings.UserLevel == "Demo")
				{
					// Deserialize common ICW
					ICWs = JsonConvert.DeserializeObject<List<CL_ICW>>(GetAsset("iSerCLM"));
					Matches = JsonConvert.DeserializeObject<Dictionary<string, CL_Match>>(GetAsset("mSerCLM"));
					Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(GetAsset("cSerCLM"));
					name = "Demo Data";
					if (SwitchAncestors.IsToggled) Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(GetAsset("aSerCLM"));
					// remove matches outside the cM range
					var removeMatches = Matches.Values.Where(x => (x.SharedCM < mincM) || (x.SharedCM > maxcM)).ToList();
					foreach (CL_Match m in removeMatches)
					{
						if (Matches.ContainsKey(m.MatchID)) Matches.Remove(m.MatchID);
					}
					removeMatches = null;
				}
				else if (comboKit.SelectedIndex < dkListFiltered.Count)
				{
					// Real data from a kit
					List<CL_Match> cl_Matches = new List<CL_Match>();
					List<CL_Ancestor> cl_Ancestors = new List<CL_Ancestor>();
					List<CMA_Chromo> cma_Chromos = new List<CMA_Chromo>();

					// build data from database
					if (comboKit.SelectedIndex < 0) comboKit.SelectedIndex = 0;
					var dk = dkListFiltered[comboKit.SelectedIndex];

					KitID = dk.guid;
					name = dk.name;
					company = dk.company;
					// The database key is the kit guid with its prefix replaced. For one company
					// value it is id3 instead.
					string kitDbField = KitID.Replace("dnakit-", "D-");
					if (dk.company == "FTDNA")
					{
						kitDbField = dk.id3;
					}
					if (SwitchChromo.IsToggled)
					{
						try
						{
							// The range 0 to 9999 is passed with the kit key. Any failure is
							// ignored, which leaves an empty chromo list.
							cma_Chromos = await dbM.GetCMAChromo(kitDbField, company, 0, 9999);
						}
						catch { } // I don't care if this fails
					}

					// get the kit matches
					string surnames = string.Empty;
					try
					{
						// Builds a comma-separated list of lowercased, trimmed, single-quoted
						// surnames, with each inner single quote doubled. Example: "ab, c'd"
						// becomes "'ab','c''d'". Empty text leaves the list empty.
						if (txtSurname.Text != string.Empty)
						{
							var split = txtSurname.Text.Split(',');
							foreach (string s in split)
							{
								var surname = s.ToLower().Trim().Replace("'", "''");
								if (surnames == string.Empty) surnames = "'" + surname + "'";
								else surnames = surnames + ",'" + surname + "'";
							}
						}
					}
					catch
					{
						surnames = string.Empty;
					}
					cl_Matches = await dbM.GetCLMatch(kitDbField, dk.company, mincM, maxcM, surnames);

					foreach (var m in cl_Matches)
					{
						// The range is checked again here, and a MatchID that was already added is
						// skipped.
						if (m.SharedCM >= mincM && m.SharedCM <= maxcM) // for safety
							if (!Matches.Keys.Contains(m.MatchID)) Matches.Add(m.MatchID, m);
					}

					// get the ancestors
					if (SwitchAncestors.IsToggled == true && AppSettings.UserLevel != "Demo")
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.FormattedText = "Loading ancestors...";
							labelStatus.TextColor = CommonFields.GreenTextColor;
						});

						// get the kit ancestors
						cl_Ancestors = await dbM.GetCLAncestor(kitDbField, dk.company, mincM, maxcM, surnames);
						Ancestors = cl_Ancestors;

						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.FormattedText = "Preparing to analyze ancestors...";
							labelStatus.TextColor = CommonFields.GreenTextColor;
						});

						// do a date parse to remove time and time zone to make string comparison consistent
						foreach (var a in cl_Ancestors)
						{
							var parser = new GedcomDate();

							parser.ParseDateString(a.BirthDate);
							DateTime? dateTime = parser.DateTime1;
							if (dateTime != null) a.BirthDate = ((DateTime)dateTime).ToString("yyyy-MM-dd");

							parser.ParseDateString(a.DeathDate);
							dateTime = parser.DateTime1;
							if (dateTime != null && dateTime.HasValue) a.DeathDate = ((DateTime)dateTime).ToString("yyyy-MM-dd");

							parser = null;
							dateTime = null;
						}
					}
					Chromos = cma_Chromos;

					// get the ICW overlaps
					Device.BeginInvokeOnMainThread(() =>
					{
						labelStatus.FormattedText = "Loading ICW... (Please be patient.)";
						labelStatus.TextColor = CommonFields.GreenTextColor;
					});

					ICWs = await dbM.GetCLICW(kitDbField, mincM, maxcM, dk.company);
					// With no ICW rows, the run stops here with a red status. The finally block
					// still re-enables the button.
					if (ICWs.Count == 0) // check to see if we have any results
					{

						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.FormattedText = "No ICW found. Check the cM range and try again.";
							labelStatus.TextColor = CommonFields.RedTextColor;
						});
						return;
					}

					// clear memory
					cl_Matches = null;
					cl_Ancestors = null;
					cma_Chromos = null;
					dk = null;
					kitDbField = null;
					surnames = null;
				}

				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.FormattedText = "Preparing to run clustering...";
					labelStatus.TextColor = CommonFields.GreenTextColor;
				});

				// The tool receives the collections loaded above and the token of this run's
				// source, so Cancel_Clicked can stop it.
				ClusterTool tool = new ClusterTool { ICWs = ICWs, Matches = Matches, Ancestors = Ancestors, Chromos = Chromos, Cancellation = cts.Token };

				tool.Options.KitID = KitID;
				tool.Options.mincM = mincM;
				tool.Options.maxcM = maxcM;
				tool.Options.Company = company;

				// from file — read match/ICW data from paths supplied in the page
				if (AppSettings.UserLevel != "Demo")
				{
					// File-format entry: the text of the selected item chooses the format string.
					// If no case matches, the first format is used.
					if (comboKit.SelectedIndex >= dkListFiltered.Count)
					{
						var err = String.Empty;
						var fmt = "Ancestry";
						switch (comboKit.SelectedItem.ToString())
						{
							case "Ancestry Match/ICW Files":
								fmt = "Ancestry";
								break;
							case "FTDNA Match/ICW Files":
								fmt = "FTDNA";
								break;
							case "GEDmatch Match/ICW Files":
								fmt = "GEDmatch";
								break;
						}

						// Read in matches
						err = tool.ReadMatches(txtMatch.Text, fmt);
						if (!string.IsNullOrEmpty(err))
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								labelStatus.FormattedText = err;
								labelStatus.TextColor = CommonFields.RedTextColor;
							});
							return;
						}

						// Read in ICW
						Device.BeginInvokeOnMainThread(() =>
						{
							labelStatus.FormattedText = "Loading ICW... (Please be patient.)";
							labelStatus.TextColor = CommonFields.GreenTextColor;
						});
						err = tool.ReadICWs(txtICW.Text, fmt);
						if (!string.IsNullOrEmpty(err))
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								labelStatus.FormattedText = err;
								labelStatus.TextColor = CommonFields.RedTextColor;
							});
							return;
						}
						if (tool.ICWs.Count == 0)
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								labelStatus.FormattedText = "No ICW found. Check the cM range and try again.";
								labelStatus.TextColor = CommonFields.RedTextColor;
							});
							return;
						}

						// Do our best to get some names from the file name
						var fmtname = Path.GetFileNameWithoutExtension(txtMatch.Text);
						var parts = fmtname.Split("_", StringSplitOptions.None);
						switch (fmt)
						{
							case "Ancestry":
								name = string.Join(" ", parts, 0, Math.Max(0, parts.Length - 2));
								break;
							case "FTDNA":
								name = string.Join(" ", parts, 0, Math.Max(0, parts.Length - 3));
								break;
							case "GEDmatch":
								name = string.Join(" ", parts, 0, Math.Max(0, parts.Length - 3));
								break;
							case "Genesis":
								name = string.Join(" ", parts, 0, Math.Max(0, parts.Length - 3));
								break;
						}
					}
				}

				// Set Clustering Options
				tool.Options.IncludeOrphans = SwitchUncluster.IsToggled;
				tool.ProgressChanged += UpdateStatus;
				// An index that matches none of these cases leaves the tool's existing option
				// value in place.
				if (comboSort.SelectedIndex == 0) tool.Options.SortBy = SortOption.Match;
				else if (comboSort.SelectedIndex == 1) tool.Options.SortBy = SortOption.ICW;
				if (comboInclusion.SelectedIndex == 0) tool.Options.Threshold = InclusionThreshold.Top5;
				else if (comboInclusion.SelectedIndex == 1) tool.Options.Threshold = InclusionThreshold.TopCount;
				if (comboCluster.SelectedIndex == 0) tool.Options.ClusterSort = ClusterSortOption.Kit;
				else if (comboCluster.SelectedIndex == 1) tool.Options.ClusterSort = ClusterSortOption.Ancestor;
				else if (comboCluster.SelectedIndex == 2) tool.Options.ClusterSort = ClusterSortOption.BranchSize;
				else if (comboCluster.SelectedIndex == 3) tool.Options.ClusterSort = ClusterSortOption.Number;
				tool.Options.HighlightMidline = SwitchMidline.IsToggled;

				// Set filter options
				if (ViewModel.TagCollection != null)
				{
					foreach (TagSelection ts in ViewModel.TagCollection.Where(x => x.Include))
					{
						tool.Options.IncludeTags.Add(ts.Name);
					}
					foreach (TagSelection ts in ViewModel.TagCollection.Where(x => x.Exclude))
					{
						tool.Options.ExcludeTags.Add(ts.Name);
					}
				}

				// get information from GF Desktop
				if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
				{
					// Tag information is fetched for the current match IDs. KitID is the kit guid
					// for kit runs and an empty string for demo and file runs.
					tool.TagInfo = await AppSettings.GFLocal.MatchTags(tool.Options.KitID, tool.Matches.Keys.ToList());
				}

				// anonymize names
				if (AppSettings.Anon && AppSettings.Token != null)
				{
					// Match names are sent to GFDirect.AnonNames and replaced through the returned
					// map. A name that is missing from the map is left as it is.
					var l = tool.Matches.Select(x => x.Value.Name).ToList();
					var map = await GFDirect.AnonNames(AppSettings.Token, l);
					// swap names
					foreach (var m in tool.Matches)
					{
						if (map.ContainsKey(m.Value.Name ?? "")) m.Value.Name = map[m.Value.Name];
					}
					// ancestors
					if (tool.Ancestors != null && tool.Ancestors.Count > 0)
					{
						// given
						l = tool.Ancestors.Select(x => x.Given).ToList();
						map = await GFDirect.AnonNames(AppSettings.Token, l);
						// swap given names
						foreach (var m in tool.Ancestors)
						{
							if (map.ContainsKey(m.Given ?? ""))
							{
								var newname = map[m.Given];
								// Given names keep the first word of the anonymized name, and
								// surnames keep the last word. For example, "x y" gives given "x"
								// and surname "y".
								if (newname.Contains(" ")) m.Given = newname.Split(' ')[0];
								else m.Given = newname;
							}
						}
						// surnames
						l = tool.Ancestors.Select(x => x.Surname).ToList();
						map = await GFDirect.AnonNames(AppSettings.Token, l);
						// swap surnames
						foreach (var m in tool.Ancestors)
						{
							if (map.ContainsKey(m.Surname ?? ""))
							{
								var newname = map[m.Surname];
								if (newname.Contains(" ")) m.Surname = newname.Split(' ').ToList().Last();
								else m.Surname = newname;
							}
						}
					}
					l = null;
					map = null;
				}

				// Cluster data
				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.FormattedText = "Starting clustering...";
					labelStatus.TextColor = CommonFields.GreenTextColor;
				});

				try
				{
					// FindClusters runs on the thread pool. Cancellation through the token
					// surfaces here as OperationCanceledException.
					await Task.Run(tool.FindClusters);
				}
				catch (OperationCanceledException)
				{
					labelStatus.FormattedText = "Cancelled.";
					return;
				}
				catch (Exception Ex)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						labelStatus.FormattedText = "Error clustering.";
						labelStatus.TextColor = CommonFields.RedTextColor;
					});

					// The error is appended with its message and stack trace, and the run then
					// ends.
					using (StreamWriter writer = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
					{
						writer.WriteLine("Error clustering — " + Ex.Message + " / " + Ex.StackTrace);
					}
					return;
				}

				// write file
				string fileName = string.Empty;
				// TagWeight is set only after FindClusters has finished and before WriteData runs.
				if (comboTagWeight.SelectedIndex == 0) tool.Options.TagWeight = TagWeightOption.None;
				if (comboTagWeight.SelectedIndex == 1) tool.Options.TagWeight = TagWeightOption.Light;
				if (comboTagWeight.SelectedIndex == 2) tool.Options.TagWeight = TagWeightOption.Moderate;
				if (comboTagWeight.SelectedIndex == 3) tool.Options.TagWeight = TagWeightOption.Heavy;

				try
				{
					// WriteData sets fileName through ref on the captured local, so the path can
					// be read once the task has completed.
					await Task.Run(() => tool.WriteData(name, saveFolder, ref fileName));
				}
				catch (OperationCanceledException)
				{
					labelStatus.FormattedText = "Cancelled.";
					return;
				}
				catch (Exception Ex)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						labelStatus.FormattedText = "Error writing file.";
						labelStatus.TextColor = CommonFields.RedTextColor;
					});

					using (StreamWriter writer = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
					{
						writer.WriteLine("Error writing file — " + Ex.Message + " / " + Ex.StackTrace);
					}
					return;
				}

				// open file
				try
				{
					// The written file is opened only when SwitchHTML is on and a path was
					// returned. Failures to open it are ignored.
					if (SwitchHTML.IsToggled && !string.IsNullOrEmpty(fileName))
					{
						Process.Start(fileName); // html
					}
				}
				catch
				{

				}

			}
			catch (Exception Ex)
			{
				// Outer catch: any failure outside the two inner try blocks is reported
				// generically and appended to the same error file.
				Device.BeginInvokeOnMainThread(() =>
				{
					labelStatus.FormattedText = "Error processing data.";
					labelStatus.TextColor = CommonFields.RedTextColor;
				});

				using (StreamWriter writer = new StreamWriter(Path.Combine(saveFolder, "CLMError.txt"), true))
				{
					writer.WriteLine("Error processing data — " + Ex.Message + " / " + Ex.StackTrace);
				}
				return;
			}
			finally
			{
				// This runs on every exit, including the early returns and the logged errors.
				btnGroup.IsEnabled = true;
			}
		}


		private string GetAsset(string name)
		{
			// load assembly resources static - only allow within this page/class
			var assembly = Assembly.GetExecutingAssembly();
			// Single requires exactly one resource whose name ends with the given name plus
			// ".txt". Zero or several matches throw, and in Grouping_Clicked the outer catch
			// handles that.
			var resourceName = assembly.GetManifestResourceNames().Single(x => x.EndsWith(name + ".txt"));
			using (var stream = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
				return stream.ReadToEnd();
			}
		}

		/// <summary>
		/// Invokes the stored Cancel of the latest run, which makes the running tool throw
		/// OperationCanceledException.
		/// </summary>
		private void Cancel_Clicked(object sender, EventArgs args)
		{
			// Does nothing unless a run has assigned _cancelWork.
			if (_cancelWork != null)
				_cancelWork();
		}


	}
}
