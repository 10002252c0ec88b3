/*
 * View model for a page that lists, edits, adds and removes the saved logins of one company, held
 * in the shared AppSettings.Credentials list. Load fills the bound collection with that company's
 * entries, sorted by user name. Each save or removal writes the settings with SaveSettings and
 * then reloads, so the list shown is rebuilt from AppSettings. Selecting an entry copies its
 * fields into Username and Password, which the page edits until SaveTapped writes them back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DatabaseCore;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    /// <summary>
    /// Edits the saved site logins of one company in AppSettings.Credentials.
    /// </summary>
    public class CredentialPageViewModel : ViewModelBase
    {
        /// <summary>
        /// The entry being edited; null means the fields describe a new login.
        /// </summary>
        private DNA_Credential selectedCredential;
        private string username = string.Empty;
        private string password = string.Empty;

        public CredentialPageViewModel(string company)
        {
            Company = company;
            Credentials = new ObservableCollection<DNA_Credential>();
            RemoveCommand = new Command(Remove);
            Load();
        }

        public string Company { get; }
        public ObservableCollection<DNA_Credential> Credentials { get; }
        public Command RemoveCommand { get; }

        /// <summary>
        /// Selecting a saved login copies it into the fields for editing.
        /// </summary>
        public DNA_Credential SelectedCredential
        {
            get => selectedCredential;
            set
            {
                selectedCredential = value;
                OnPropertyChanged("SelectedCredential");
                // Clearing the selection keeps the current field text, which is why NewTapped
                // resets the fields itself.
                if (value != null)
                {
                    Username = value.Username;
                    Password = value.Password;
                }
            }
        }

        public string Username
        {
            get => username;
            set
            {
                username = value;
                OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            get => password;
            set
            {
                password = value;
                OnPropertyChanged("Password");
            }
        }

        void Load()
        {
            // The collection is cleared and refilled in place, so bindings keep the same instance.
            Credentials.Clear();
            foreach (var c in AppSettings.Credentials.Where(x => x.Company == Company).OrderBy(x => x.Username))
                Credentials.Add(c);
        }

        public Task NewTapped()
        {
            SelectedCredential = null;
            Username = string.Empty;
            Password = string.Empty;
            return Task.CompletedTask;
        }

        public async Task CloseTapped()
        {
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Updates the selected login, or the one with the same user name, else adds a new one.
        /// </summary>
        public Task SaveTapped()
        {
            // A blank user name saves nothing.
            if (string.IsNullOrWhiteSpace(Username))
                return Task.CompletedTask;

            // With nothing selected, typing an existing user name for this company updates that
            // login instead of adding a second one. For example, saving "ann" twice leaves one
            // entry.
            var cred = selectedCredential ?? AppSettings.Credentials.FirstOrDefault(x => x.Company == Company && x.Username == Username);
            if (cred == null)
            {
                cred = new DNA_Credential { Company = Company };
                AppSettings.Credentials.Add(cred);
            }
            cred.Username = Username;
            cred.Password = Password;
            AppSettings.SaveSettings();

            // Reload first, then select. That way the selection is an item of the rebuilt
            // collection, and the fields are refilled from the saved entry.
            Load();
            SelectedCredential = cred;
            return Task.CompletedTask;
        }

        void Remove()
        {
            // Removing with nothing selected does nothing.
            if (selectedCredential == null)
                return;

            AppSettings.Credentials.Remove(selectedCredential);
            AppSettings.SaveSettings();

            Load();
            // Clears the selection and both fields once the entry is gone.
            NewTapped();
        }
    }
}
