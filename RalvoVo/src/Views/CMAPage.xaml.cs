/*
 * Lets the user pick a DNA kit stored in the local database, or three exported files (match, ICW
 * and chromosome), and builds a CMATool from that data to write a report. OnAppearing loads the
 * view model and the kit list. LoadKits fills comboKit with the filtered kits plus one trailing
 * file entry, and ComboKit_SelectedIndexChanged shows the file inputs only while that trailing
 * entry is selected. Grouping_Clicked loads matches, ICWs, chromosome rows and optional ancestors
 * from embedded JSON in demo mode, from dbM for a kit, or through the tool's readers for files. It
 * then adds tag filters and optional name replacement and runs WriteData on a worker thread.
 * Progress reaches labelStatus through UpdateStatus, and Cancel_Clicked calls the Cancel of the
 * last tool built.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using DatabaseCore;
using RalvoVo.Utilities;
using Plugin.FilePicker;
using System.IO;
using System.Diagnostics;
using Xamarin.Essentials;
using GeneGenie.Gedcom;

using Genetic.Family.ASDA;
using Genetic.Family.CLM3D;

namespace RalvoVo.Views
{
    public partial class CMAPage : ContentPage
    {
        // members
        private Action _cancelWork;
        /// <summary>
        /// Filled on each Grouping_Clicked run and handed to the CMATool; in file mode it stays
        /// empty here and the tool reads its own ICWs.
        /// </summary>
        public List<CMA_ICW> ICWs;
        /// <summary>
        /// Keyed by MatchID; the database path keeps only the first match seen for each ID.
        /// </summary>
        public Dictionary<string, CMA_Match> Matches;
        public List<CMA_Chromo> Chromos;
        /// <summary>
        /// Reset to an empty list at the start of every run and filled only when SwitchAncestors is
        /// on.
        /// </summary>
        public List<CL_Ancestor> Ancestors;
        public bool IncludeOrphans;
        /// <summary>
        /// Parsed from txtMin on each run; any value below 1, including a failed parse (0), becomes
        /// 1.
        /// </summary>
        public int minCm;
        /// <summary>
        /// Parsed from txtMax on each run; any value below 1 becomes 1500, so an empty box means an
        /// upper bound of 1500.
        /// </summary>
        public int maxCm;
        /// <summary>
        /// Parsed from txtSNPs with no clamp, so an empty box gives 0 and the demo-mode SNP filter
        /// then removes nothing.
        /// </summary>
        public int minSNPs;
        DBManager dbM;
        /// <summary>
        /// dkList holds every kit from GetCMAKits and dkListFiltered holds the search subset.
        /// comboKit positions 0 to dkListFiltered.Count-1 map one-to-one onto dkListFiltered, and
        /// position dkListFiltered.Count is the trailing file entry.
        /// </summary>
        public List<DNA_Kits> dkList, dkListFiltered;

        public ViewModels.CMAViewModel ViewModel { get; set; }

        public CMAPage()
        {
            // Creates the XAML controls and the database manager, and binds the page to a new
            // CMAViewModel so the tag list and filter text reach it.
            InitializeComponent();
            dbM = new DBManager();
            ViewModel = new ViewModels.CMAViewModel();
            BindingContext = ViewModel;
        }

        /// <summary>
        /// Outside demo mode, points dbM at the configured folder and opens the configured
        /// database; demo mode never touches dbM here.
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

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            // Passes only the new text to the view model, which does the filtering.
            ViewModel.OnFilterTextChanged(e.NewTextValue);
        }

        /// <summary>
        /// Shows the three file boxes, their labels and their browse buttons only when the
        /// selection lies past the last kit. For example, with 3 filtered kits, index 3 is the file
        /// entry (3 &gt; 2), so the file inputs appear; index 0 to 2 hides them. Demo mode returns
        /// at once and leaves visibility unchanged.
        /// </summary>
        void ComboKit_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (AppSettings.UserLevel == "Demo")
                return;
            if (comboKit.SelectedIndex > dkListFiltered.Count - 1)
            {
                txtMatch.IsVisible = true;
                txtICW.IsVisible = true;
                txtChromo.IsVisible = true;

                labelMatch.IsVisible = true;
                labelICW.IsVisible = true;
                labelChromo.IsVisible = true;

                btnBrowseMatch.IsVisible = true;
                btnBrowseICW.IsVisible = true;
                btnBrowseChromo.IsVisible = true;
            }
            else
            {
                txtMatch.IsVisible = false;
                txtICW.IsVisible = false;
                txtChromo.IsVisible = false;

                labelMatch.IsVisible = false;
                labelICW.IsVisible = false;
                labelChromo.IsVisible = false;

                btnBrowseMatch.IsVisible = false;
                btnBrowseICW.IsVisible = false;
                btnBrowseChromo.IsVisible = false;
            }
        }

        void txtKitSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke in the search box rebuilds the kit list and resets the selection to
            // the first item.
            LoadKits();
        }

        /// <summary>
        /// Rebuilds comboKit from dkList. The search is a case-insensitive substring test on the
        /// kit name, done by upper-casing both sides. Each kit appears as its company in brackets
        /// followed by its name, and the file entry always comes last. If the search matches no
        /// kit, index 0 is the file entry itself.
        /// </summary>
        void LoadKits()
        {
            // Load kits
            if (AppSettings.UserLevel == "Demo")
                return;

            comboKit.Items.Clear();

            if (!string.IsNullOrEmpty(txtKitSearch.Text))
            {
                dkListFiltered = dkList.Where(x => x.name.ToUpper().Contains(txtKitSearch.Text.ToUpper())).ToList();
            }
            else
            {
                // An empty search copies the full list so that later index lookups always use
                // dkListFiltered.
                dkListFiltered = dkList.ToList();
            }

            foreach (DNA_Kits k in dkListFiltered)
            {
                comboKit.Items.Add("(" + k.company + ") " + k.name);
            }
            comboKit.Items.Add("FTDNA Match/ICW Files");
            // Selecting index 0 picks the first kit, or the file entry when no kit matched.
            comboKit.SelectedIndex = 0;
        }

        /// <summary>
        /// Loads the view model before filling the kit picker. dkList must be fetched before
        /// LoadKits runs, because LoadKits filters it.
        /// </summary>
        protected override async void OnAppearing()
        {
            await ViewModel.Load();

            if (AppSettings.UserLevel == "Demo")
            {
                // Demo mode shows a single placeholder item instead of database kits.
                comboKit.Items.Clear();
                comboKit.Items.Add("Demo Data");
                comboKit.SelectedIndex = 0;
            }
            else
            {
                dkList = await dbM.GetCMAKits();
                LoadKits();
            }
            // Defaults the chromosome picker to its first item so Grouping_Clicked always finds a
            // SelectedItem.
            comboChromo.SelectedIndex = 0;

            // The advanced label starts hidden each time the page appears.
            labelAdvanced.IsVisible = false;

            base.OnAppearing();       // Call the base method
        }

        /// <summary>
        /// Handler for the tool's ProgressChanged. With Total 0 only the substatus is shown.
        /// Otherwise counts are grouped, so Processed 1234 and Total 5000 give "1,234/5,000 —
        /// substatus". The label update is posted to the main thread because WriteData raises
        /// progress from a Task.Run worker.
        /// </summary>
        void UpdateStatus(object sender, ProgressEventArgs e)
        {
            string status = e.Total == 0 ? e.Substatus : $"{e.Processed:N0}/{e.Total:N0} — {e.Substatus}";

            Device.BeginInvokeOnMainThread(() =>
            {
                labelStatus.FormattedText = status;
                labelStatus.TextColor = CommonFields.GreenTextColor;
            });
        }

        /// <summary>
        /// Sets the match path and, if the file name's last underscore-separated part is "m" or
        /// "matches" in any case, derives the sibling ICW and chromosome paths in the same folder.
        /// For example, Kit_A_m.csv gives Kit_A_ICW.csv and Kit_A_chromosomes.csv. Sibling boxes
        /// the user already filled are left alone.
        /// </summary>
        async void btnBrowseMatch_Clicked(object sender, EventArgs args)
        {
            var crossFilePicker = CrossFilePicker.Current;
            var myResult = await crossFilePicker.PickFile();
            if (myResult != null)
            {
                txtMatch.Text = myResult.FilePath;

                string fileNameBase = Path.GetFileNameWithoutExtension(myResult.FilePath);
                string[] fileNameParts = fileNameBase.Split("_");
                string lastPart = fileNameParts.LastOrDefault();

                // Split always returns at least one element, so lastPart is the whole base name
                // when it has no underscore, and the suffix test then fails.
                if (lastPart.ToLowerInvariant() == "m" || lastPart.ToLowerInvariant() == "matches")
                {
                    // Rejoins every part except the last, so the original prefix keeps its
                    // underscores before the new suffix is added.
                    string icw_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_ICW";
                    string icw_fileName = Path.ChangeExtension(icw_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtICW.Text))
                        txtICW.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), icw_fileName);

                    string chromo_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_chromosomes";
                    string chromo_fileName = Path.ChangeExtension(chromo_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtChromo.Text))
                        txtChromo.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), chromo_fileName);
                }
            }
        }

        /// <summary>
        /// Mirror of the match picker for ICW files. A name ending in "_icw" (any case) fills empty
        /// match ("_m") and chromosome ("_chromosomes") boxes with paths in the same folder and
        /// with the same extension.
        /// </summary>
        async void btnBrowseICW_Clicked(object sender, EventArgs args)
        {
            var crossFilePicker = CrossFilePicker.Current;
            var myResult = await crossFilePicker.PickFile();
            if (myResult != null)
            {
                txtICW.Text = myResult.FilePath;

                string fileNameBase = Path.GetFileNameWithoutExtension(myResult.FilePath);
                string[] fileNameParts = fileNameBase.Split("_");
                string lastPart = fileNameParts.LastOrDefault();

                if (lastPart.ToLowerInvariant() == "icw")
                {
                    string matches_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_m";
                    string matches_fileName = Path.ChangeExtension(matches_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtMatch.Text))
                        txtMatch.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), matches_fileName);

                    string chromo_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_chromosomes";
                    string chromo_fileName = Path.ChangeExtension(chromo_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtChromo.Text))
                        txtChromo.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), chromo_fileName);
                }
            }
        }

        /// <summary>
        /// Mirror of the match picker for chromosome files. A name ending in "_chromosomes" (any
        /// case) fills empty match ("_m") and ICW ("_ICW") boxes with sibling paths.
        /// </summary>
        async void btnBrowseChromo_Clicked(object sender, EventArgs args)
        {
            var crossFilePicker = CrossFilePicker.Current;
            var myResult = await crossFilePicker.PickFile();
            if (myResult != null)
            {
                txtChromo.Text = myResult.FilePath;

                string fileNameBase = Path.GetFileNameWithoutExtension(myResult.FilePath);
                string[] fileNameParts = fileNameBase.Split("_");
                string lastPart = fileNameParts.LastOrDefault();

                if (lastPart.ToLowerInvariant() == "chromosomes")
                {
                    string matches_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_m";
                    string matches_fileName = Path.ChangeExtension(matches_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtMatch.Text))
                        txtMatch.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), matches_fileName);

                    string icw_fileNameBase = string.Join("_", fileNameParts, 0, fileNameParts.Length - 1) + "_ICW";
                    string icw_fileName = Path.ChangeExtension(icw_fileNameBase, Path.GetExtension(myResult.FilePath));
                    if (string.IsNullOrEmpty(txtICW.Text))
                        txtICW.Text = Path.Join(Path.GetDirectoryName(myResult.FilePath), icw_fileName);
                }
            }
        }

        /// <summary>
        /// Tries to open the help page with Process.Start. If that throws, the button is swapped
        /// for a label and text box that show the help location instead.
        /// </summary>
        void Help_Clicked(object sender, EventArgs args)
        {
            try
            {
                string URI = "https://docs.matrix-help.example/help/chromosome-matrix-app-cma/";

                Process.Start(URI);
            }
            catch
            {
                btnHelp.IsVisible = false;
                lblHelp.IsVisible = true;
                txtHelp.IsVisible = true;
            }
        }

        /// <summary>
        /// Runs one full analysis. The order of steps is: read the numeric filters, load data from
        /// one source, configure a new CMATool, read file inputs if chosen, apply tags and name
        /// replacement, then write the report off the UI thread. Any early return still reaches the
        /// finally block that re-enables btnGroup.
        /// </summary>
        async void Grouping_Clicked(object sender, EventArgs args)
        {
            CMATool tool;

            // Declared outside the try so both catch blocks can append to CMAError.txt in the same
            // folder.
            string saveFolder = string.Empty;

            try
            {
                // Load matches
                Ancestors = new List<CL_Ancestor>();

                // Disabled so a second click cannot start an overlapping run; the finally block
                // turns it back on.
                btnGroup.IsEnabled = false;

                saveFolder = AppSettings.DBFolder;
                try
                {
                    // Clears the previous run's error log; any failure here is ignored so it
                    // cannot stop the run.
                    File.Delete(Path.Combine(saveFolder, "CMAError.txt"));
                }
                catch { }

                // TryParse writes 0 on failure, so the clamps below turn empty or bad min and max
                // boxes into 1 and 1500.
                int.TryParse(txtMin.Text, out minCm);
                int.TryParse(txtMax.Text, out maxCm);
                int.TryParse(txtSNPs.Text, out minSNPs);
                if (maxCm < 1)
                    maxCm = 1500;
                if (minCm < 1)
                    minCm = 1;

                Device.BeginInvokeOnMainThread(() =>
                {
                    labelStatus.FormattedText = "Loading matches...";
                    labelStatus.TextColor = CommonFields.GreenTextColor;
                });

                // Fresh collections each run, so data from an earlier kit cannot leak into this
                // one.
                Matches = new Dictionary<string, CMA_Match>();
                ICWs = new List<CMA_ICW>();

                // kit stays empty in demo and file modes, and that empty value becomes
                // tool.Options.KitID.
                string kit = string.Empty, name = string.Empty;

                if (AppSettings.UserLevel == "Demo")
                {
                    // Each dataset comes from an embedded resource through GetAsset. A missing or
                    // duplicated resource throws into the outer catch.
                    ICWs = JsonConvert.DeserializeObject<List<CMA_ICW>>(GetAsset("iSerCMA"));
                    Matches = JsonConvert.DeserializeObject<Dictionary<string, CMA_Match>>(GetAsset("mSerCMA"));
                    Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(GetAsset("cSerCMA"));
                    name = "Demo Data";
                    if (SwitchAncestors.IsToggled)
                        Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(GetAsset("aSerCMA"));

                    // Matches outside the inclusive cM range are gathered first and then removed
                    // by key. With minCm 20 and maxCm 400, a 15 cM match is dropped and a 400 cM
                    // match is kept.
                    List<CMA_Match> removeMatches = Matches.Values.Where(x => (x.SharedCM < minCm || x.SharedCM > maxCm)).ToList();
                    foreach (CMA_Match o in removeMatches)
                    {
                        if (Matches.ContainsKey(o.MatchID))
                            Matches.Remove(o.MatchID);
                    }

                    // Chromosome rows below minSNPs are removed in the same two-step way;
                    // List.Remove drops the first equal element.
                    List<CMA_Chromo> removeChromos = Chromos.Where(x => (x.SNPS < minSNPs)).ToList();
                    foreach (CMA_Chromo o in removeChromos)
                    {
                        if (Chromos.Contains(o))
                            Chromos.Remove(o);
                    }
                    removeMatches = null;
                    removeChromos = null;
                }
                else if (comboKit.SelectedIndex < dkListFiltered.Count)
                {
                    List<CMA_Match> lstMatches = new List<CMA_Match>();
                    List <CL_Ancestor> lstAnc = new List<CL_Ancestor>();

                    if (comboKit.SelectedIndex == -1)
                        comboKit.SelectedIndex = 0;

                    // Only valid while dkListFiltered matches the items currently in comboKit,
                    // which LoadKits rebuilds together.
                    DNA_Kits k = dkListFiltered[comboKit.SelectedIndex];
                    kit = k.guid;

                    name = k.name;

                    // Builds the lookup ID from the kit guid by replacing its "dnakit-" prefix, so
                    // "dnakit-123" becomes "D-123". For one company's kits, id3 is used instead.
                    string atID = kit.Replace("dnakit-", "D-");
                    if (k.company == "FTDNA")
                    {
                        atID = k.id3;
                    }

                    // Get Matches
                    lstMatches = await dbM.GetCMAMatch(atID, k.company);
                    // Keeps matches within the inclusive cM range; on a repeated MatchID the first
                    // one wins.
                    foreach (CMA_Match m in lstMatches)
                    {
                        if ((m.SharedCM >= minCm) && (m.SharedCM <= maxCm))
                            if (!Matches.Keys.Contains(m.MatchID))
                                Matches.Add(m.MatchID, m);
                    }

                    // Get ancestors
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        labelStatus.FormattedText = "Loading ancestors...";
                        labelStatus.TextColor = CommonFields.GreenTextColor;
                    });

                    // Ancestors are queried with the same cM range, and only when the switch is
                    // on; otherwise the list stays empty.
                    if (SwitchAncestors.IsToggled)
                    {
                        lstAnc = await dbM.GetCLAncestor(atID, k.company, minCm, maxCm, string.Empty);
                        Ancestors = lstAnc;
                    }

                    // Get ICWs
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        labelStatus.FormattedText = "Loading ICW... (Please be patient.)";
                        labelStatus.TextColor = CommonFields.GreenTextColor;
                    });
                    // ICWs are filtered by the cM range in the query itself. If none come back,
                    // the run stops with a red message, since there is nothing to group.
                    ICWs = await dbM.GetCMAICW(atID, minCm, maxCm, k.company);

                    if (ICWs.Count == 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = "No ICW found. Did you gather ICW for this kit?";
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }
                    // Chromosome rows are fetched with fixed bounds 0 and 9999, not with the cM
                    // range; minSNPs reaches the tool only through Options.
                    Chromos = await dbM.GetCMAChromo(atID, k.company, 0, 9999);

                    // Drops references to the per-kit temporaries before the long-running write.
                    lstMatches = null;
                    lstAnc = null;
                    k = null;
                    atID = null;
                }  // end of (comboKit.SelectedIndex < dkListFiltered.Count)

                // The tool receives the page's collections. In file mode these are still the empty
                // lists from above, which the Read calls below fill.
                tool = new CMATool
                {
                    ICWs = ICWs,
                    Matches = Matches,
                    Chromos = Chromos,
                    Ancestors = Ancestors
                };
                // Stored so Cancel_Clicked can stop this tool; it keeps pointing at the most
                // recent tool after the run ends.
                _cancelWork = tool.Cancel;
                tool.Options.KitID = kit;
                tool.Options.mincM = minCm;
                tool.Options.maxcM = maxCm;
                tool.Options.minSNPs = minSNPs;
                tool.Options.IncludeNonICW = SwitchNonICW.IsToggled;

                // "All" leaves Chromosome unset. "X" is mapped to 23, and any other item is parsed
                // as its number, so "7" gives 7.
                string chromo = comboChromo.SelectedItem.ToString();
                if (chromo != "All")
                {
                    // This is a hack for X
                    if (chromo == "X")
                        chromo = "23";
                    tool.Options.Chromosome = int.Parse(chromo);
                }

                // Default source, kept when the file-entry label matches no case below.
                string sourceCompany = "Ancestry";
                // File mode only: maps the selected entry's label to a source company, then reads
                // matches, ICWs and chromosome rows in that order. Each read returns an error
                // text, and any non-empty text stops the run.
                if (AppSettings.UserLevel != "Demo" && (comboKit.SelectedIndex >= dkListFiltered.Count))
                {
                    string company = ((string)comboKit.SelectedItem).ToString();
                    switch (company)
                    {
                        case "Ancestry Match/ICW Files":
                            sourceCompany = "Ancestry";
                            break;
                        case "FTDNA Match/ICW Files":
                            sourceCompany = "FTDNA";
                            break;
                        case "GEDmatch Match/ICW Files":
                            sourceCompany = "GEDmatch";
                            break;
                    }

                    string err = tool.ReadMatches(txtMatch.Text, sourceCompany);
                    if (!string.IsNullOrEmpty(err))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = err;
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        labelStatus.FormattedText = "Loading ICW... (Please be patient.)";
                        labelStatus.TextColor = CommonFields.GreenTextColor;
                    });

                    err = tool.ReadICWs(txtICW.Text, sourceCompany);
                    if (!string.IsNullOrEmpty(err))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = err;
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }
                    // Zero ICWs after reading stops the run, because grouping needs them.
                    if (tool.ICWs.Count == 0) 
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = "No ICW found. Check the cM range and try again.";
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }
                    err = tool.ReadChromos(txtChromo.Text, sourceCompany);
                    if (!string.IsNullOrEmpty(err))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = err;
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }
                    // The chromosome list is checked for both null and empty before going on.
                    if (tool.Chromos == null || tool.Chromos.Count == 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatus.FormattedText = "No chromosome data found. Please check the cM range and try again.";
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        });
                        return;
                    }

                    // Derives the report name from the match file name by dropping trailing
                    // underscore parts: two for the default source, three for the others. For
                    // example, Kit_A_x_m gives "Kit A". A name with fewer parts than are dropped
                    // makes string.Join throw, which the outer catch reports as a processing
                    // error.
                    string fileName = Path.GetFileNameWithoutExtension(txtMatch.Text);
                    string[] parts = fileName.Split("_");
                    switch (sourceCompany)
                    {
                        case "Ancestry":
                            name = string.Join(" ", parts, 0, parts.Length - 2);
                            break;
                        case "FTDNA":
                            name = string.Join(" ", parts, 0, parts.Length - 3);
                            break;
                        case "GEDmatch":
                        case "Genesis":
                            name = string.Join(" ", parts, 0, parts.Length - 3);
                            break;
                    }
                }

                // Subscribed on this tool instance only, so progress shows for the write step
                // below.
                tool.ProgressChanged += UpdateStatus;

                // TagCollection holds the user's tag choices. A tag flagged both Include and Exclude
                // is added to both lists.
                if (ViewModel.TagCollection != null)
                {
                    // Only the names are passed; the tool holds the include and exclude lists in
                    // its Options.
                    foreach (TagSelection ts in ViewModel.TagCollection.Where(x => (x.Include)))
                    {
                        tool.Options.IncludeTags.Add(ts.Name);
                    }
                    foreach (TagSelection ts in ViewModel.TagCollection.Where(x => (x.Exclude)))
                    {
                        tool.Options.ExcludeTags.Add(ts.Name);
                    }
                }

                // Load the tags
                if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
                    tool.TagInfo = await AppSettings.GFLocal.MatchTags(tool.Options.KitID, tool.Matches.Keys.ToList());

                // Strip out real names
                if (AppSettings.Anon && (AppSettings.Token != null))
                {
                    // Sends all match names to the name service and replaces only the names found
                    // in the returned map. Matches with a null name or no entry keep their name.
                    List<string> name_list = tool.Matches.Select(x => x.Value.Name).ToList();
                    Dictionary<string, string> map = await GFDirect.AnonNames(AppSettings.Token, name_list);
                    foreach (KeyValuePair<string,CMA_Match> o in tool.Matches)
                    {
                        if (o.Value.Name != null && map.ContainsKey(o.Value.Name))
                            o.Value.Name = map[o.Value.Name];
                    }
                    // Ancestors
                    if (tool.Ancestors != null && tool.Ancestors.Count > 0)
                    {
                        // Given names take the first word of a multi-word replacement, and
                        // surnames (below) take the last word. For example, a replacement "A B"
                        // gives Given "A" and Surname "B".
                        name_list = tool.Ancestors.Select(x => x.Given).ToList<string>();
                        map = await GFDirect.AnonNames(AppSettings.Token, name_list);
                        foreach (CL_Ancestor o in tool.Ancestors)
                        {
                            if (o.Given != null && map.ContainsKey(o.Given))
                            {
                                string newname = map[o.Given];
                                if (newname.Contains(" "))
                                    o.Given = newname.Split(' ')[0];
                                else
                                    o.Given = newname;
                            }
                        }
                        name_list = tool.Ancestors.Select(x => x.Surname).ToList<string>();
                        map = await GFDirect.AnonNames(AppSettings.Token, name_list);
                        foreach (CL_Ancestor o in tool.Ancestors)
                        {
                            if (o.Surname != null && map.ContainsKey(o.Surname))
                            {
                                string newname = map[o.Surname];
                                if (newname.Contains(" "))
                                    o.Surname = newname.Split(' ').ToList<string>().Last();
                                else
                                    o.Surname = newname;
                            }
                        }
                    }
                    // Releases the name lists and maps before the write step.
                    name_list = null;
                    map = null;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    labelStatus.FormattedText = "Starting organizing...";
                    labelStatus.TextColor = CommonFields.GreenTextColor;
                });

                // Filled by WriteData through ref.
                string reportFileName = string.Empty;

                try
                {
                    // WriteData runs off the UI thread. reportFileName is a local, so the ref
                    // assignment is visible after the await. It stays empty if no file path is
                    // returned.
                    await Task.Run(() => tool.WriteData(name, saveFolder, ref reportFileName));
                }
                catch (Exception ex)
                {
                    // A write failure is shown in red and appended with its stack trace to
                    // CMAError.txt, and the run ends there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        labelStatus.FormattedText = "Error writing file.";
                        labelStatus.TextColor = CommonFields.RedTextColor;
                    });
                    using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(saveFolder, "CMAError.txt"), true))
                    {
                        writer.WriteLine("Error writing file — " + ex.Message + " / " + ex.StackTrace);
                    }
                    return;
                }

                try
                {
                    // Opens the report only when the HTML switch is on and WriteData gave back a
                    // path. A failure to open is ignored, because the report is already written.
                    if (this.SwitchHTML.IsToggled && !string.IsNullOrEmpty(reportFileName))
                    {
                        // Open the file
                        Process.Start(reportFileName);
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any other failure in loading or configuring ends up here. It shows a generic red
                // message and appends the exception to CMAError.txt in saveFolder.
                Device.BeginInvokeOnMainThread(() =>
                {
                    labelStatus.FormattedText = "Error processing data.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                });
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(saveFolder, "CMAError.txt"), true))
                {
                    writer.WriteLine("Error processing data — " + ex.Message + " / " + ex.StackTrace);
                }
                return;
            }
            finally
            {
                // Runs after every return path above, so the button is never left disabled.
                btnGroup.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the text of the one embedded resource whose name ends with the given name plus
        /// ".txt", so "iSerCMA" matches a resource ending in "iSerCMA.txt". Single throws if no
        /// resource or more than one matches.
        /// </summary>
        private string GetAsset(string name)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().Single(x => x.EndsWith(name + ".txt"));

            using (var sr = new System.IO.StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Does nothing before the first run has built a tool; afterwards it calls Cancel on the
        /// latest tool.
        /// </summary>
        void Cancel_Clicked(object sender, EventArgs args)
        {
            if (_cancelWork != null)
                _cancelWork();
        }
    }
}
