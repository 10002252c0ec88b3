namespace DatabaseCore
{
    /// <summary>
    /// Carries a progress report; cnt and tot start at zero, so a caller computing percent from
    /// them must guard against a zero total.
    /// </summary>
    public class ProgressClass
    {
        public string type { get; set; }
        public string message { get; set; }

        /// <summary>
        /// Percent of it all
        /// </summary>
        public float percent { get; set; }

        /// <summary>
        /// Count
        /// </summary>
        public int cnt { get; set; }
        /// <summary>
        /// Total
        /// </summary>
        public int tot { get; set; }

        /// <summary>
        /// Initialize a progress object.
        /// </summary>
        public ProgressClass()
        {
            message = string.Empty;
            cnt = 0;
            tot = 0;
            percent = 0;
        }

    }
}
