/*
 * Two view models that push status text to a bound Instructions property on the UI thread.
 * GedcomToWatoViewModel gets a parsed GEDCOM through LoadIndividuals, which keeps it and lists its
 * individuals that have a surname. Selecting a row, through the command or
 * DataGrid_SelectionChanged, writes a .wato file for that person into the database folder and
 * reports it. LoadIndividuals must run before any selection, because IndividualTapped uses the
 * stored gedcom.
 */
using DatabaseCore;
using DNAParse;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class GedcomEndogamyViewModel : ViewModelBase
    {
        public GedcomEndogamyViewModel()
        {
        }

        public void UpdateInstructions(string instructions)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                this.Instructions = instructions;
                this.OnPropertyChanged("Instructions");
            });
        }
    }


    public partial class GedcomToWatoViewModel : ViewModelBase
    {
        public DGIndividual SelectedDGIndividual
        {
            get { return this._selectedDGIndividual; }
            set { this._selectedDGIndividual = value; OnPropertyChanged("SelectedDGIndividual"); }
        }

        /// <summary>
        /// This is async void so it can be wired as a UI event handler; it awaits the same work the
        /// command runs.
        /// </summary>
        public async void DataGrid_SelectionChanged()
        {
            await IndividualTapped();
        }


        public GedcomToWatoViewModel()
        {
            this.DGIndividualCollection = new ObservableCollection<DGIndividual>();
            this.IndividualTappedCommand = new Xamarin.Forms.Command(async () => await IndividualTapped());
        }

        public void LoadIndividuals(DGedcom gedcom)
        {
            // Clearing first makes a reload replace the earlier file's rows instead of appending
            // to them.
            this.DGIndividualCollection.Clear();
            this.gedcom = gedcom;
            foreach (var dgi in gedcom.dgil)
            {
                // Individuals with a null or empty surname are skipped, so they can never be
                // picked for export.
                if (!String.IsNullOrEmpty(dgi.Value.surname)) this.DGIndividualCollection.Add(dgi.Value);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                this.Instructions = "Click on a line to generate a WATO file, or choose another GEDCOM file above.";
                this.OnPropertyChanged("Instructions");

            });
        }

        private async Task IndividualTapped()
        {
            // With no selection nothing happens: no file is written and no message is shown.
            if (_selectedDGIndividual != null)
            {
                // For example, Ann, Lee, "1 JAN 1900" and an empty death date give
                // AlnoTro_Ann_Lee_1 JAN 1900_.wato. A file with the same name is overwritten, and
                // the using block closes the file before the status is updated.
                using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(AppSettings.DBFolder, "AlnoTro_" + FormatFilename(_selectedDGIndividual.given + "_" + _selectedDGIndividual.surname + "_" + _selectedDGIndividual.birthdate + "_" + _selectedDGIndividual.deathdate) + ".wato")))
                {
                    gedcom.DGCreateWATO(sw, _selectedDGIndividual.personId);
                }

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    this.Instructions = "File generated for " + _selectedDGIndividual.given + " " + _selectedDGIndividual.surname;
                    this.OnPropertyChanged("Instructions");
                
                });
            }
        }

        /// <summary>
        /// Removes characters that Windows forbids in file names and keeps everything else, spaces
        /// included, so "a/b:c" becomes "abc".
        /// </summary>
        private string FormatFilename(string filename)
        {
            string formatted = filename;


            formatted = formatted.Replace("*", "");
            formatted = formatted.Replace("<", "");
            formatted = formatted.Replace(">", "");
            formatted = formatted.Replace("/", "");
            formatted = formatted.Replace("\\", "");
            formatted = formatted.Replace("\"", "");
            formatted = formatted.Replace("|", "");
            formatted = formatted.Replace("?", "");
            formatted = formatted.Replace(":", "");
            return (formatted);
        }
    }


}
