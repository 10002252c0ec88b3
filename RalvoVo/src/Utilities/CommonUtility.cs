using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace RalvoVo.Utilities
{
    #region Class - CommonUtility
    /// <summary>
    /// CommonUtility - functions used in all windows
    /// </summary>
    public class CommonUtility
    {
        #region Method - Validation
        /// <summary>
        /// IsUserAndPasswordValid - validate username and password fields
        /// </summary>
        /// <param name="username">The username</param>
        /// <param name="password">The password</param>
        /// <returns>true for valid</returns>
        public static bool IsUserAndPasswordValid(string username, string password)
        {
            // Whitespace-only input passes this check; only null or empty strings are rejected.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return false;
            else
                return true;
        }
        #endregion
        #region Method - UserControl
        /// <summary>
        /// DisplayAlert - message alert
        /// </summary>
        /// <param name="message">message to be displayed</param>
        public static void DisplayAlert(string message)
        {
            // Any failure, such as a null MainPage before the window exists, is swallowed so that
            // an alert never crashes the caller.
            try
            {
                // The returned task is not awaited, so this returns before the user dismisses the
                // alert.
                Application.Current.MainPage.DisplayAlert("Validation", message, "OK");
            }
            catch
            {

            }
        }
        /// <summary>
        /// IsLabelVisible - Show and hide label text
        /// </summary>
        public static bool IsLabelVisible(Label myLabel, string labelText)
        {
            // Every Is... toggle below always returns false; the result carries no success
            // information, and callers should not branch on it.
            bool isSuccess = false;

            // Toggles the label: an enabled label is disabled and cleared, a disabled one is
            // enabled and given labelText.
            if (myLabel.IsEnabled == true)
            {
                myLabel.IsEnabled = false;
                myLabel.Text = "";
            }
            else
            {
                myLabel.IsEnabled = true;
                myLabel.Text = labelText;
            }

            return isSuccess;
        }
        /// <summary>
        /// IsButtonEnable - Enables or disables button
        /// </summary>
        public static bool IsButtonEnable(Button myButton)
        {
            // Flips IsEnabled each call, so two calls restore the original state.
            bool isSuccess = false;

            if (myButton.IsEnabled == true)
            {
                myButton.IsEnabled = false;
            }
            else
            {
                myButton.IsEnabled = true;
            }

            return isSuccess;
        }
        /// <summary>
        /// IsTextBoxEnable - Is disable or enable textbox
        /// </summary>
        public static bool IsTextBoxEnable(Entry myEntry)
        {
            bool isSuccess = false;

            if (myEntry.IsEnabled == true)
            {
                myEntry.IsEnabled = false;
            }
            else
            {
                myEntry.IsEnabled = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// IsSwitchEnable - Is disable or enable switch
        /// </summary>
        public static bool IsSwitchEnable(Switch mySwitch)
        {
            bool isSuccess = false;

            if (mySwitch.IsEnabled == true)
            {
                mySwitch.IsEnabled = false;
            }
            else
            {
                mySwitch.IsEnabled = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// IsPickerEnable - Is disable or enable Picker
        /// </summary>
        public static bool IsPickerEnable(Picker myPicker)
        {
            bool isSuccess = false;

            if (myPicker.IsEnabled == true)
            {
                myPicker.IsEnabled = false;
            }
            else
            {
                myPicker.IsEnabled = true;
            }

            return isSuccess;
        }
        #endregion
        #region Method - Api
        /// <summary>
        /// Post call api with data
        /// </summary>
        public static object PostAsJsonAsync(string url, object data)
        {
            // A new HttpClient is created per call and is not disposed.
            var client = new HttpClient();
            var content = new StringContent(JsonConvert.SerializeObject(data));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Blocks the calling thread until the response arrives; exceptions surface wrapped in
            // an AggregateException.
            var task = client.PostAsync(url, content);
            task.Wait();
            // The HTTP status is not checked, so an error body is deserialized like a success
            // body.
            var response = task.Result.Content.ReadAsStringAsync().Result;
            // Deserializing to object yields a JSON token tree, or null for an empty body.
            var result = JsonConvert.DeserializeObject<object>(response);
            return result;
        }
        #endregion
    }
    #endregion
}
