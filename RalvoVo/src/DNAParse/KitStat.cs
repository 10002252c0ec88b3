namespace DNAParse
{
    /// <summary>
    /// One row of a kit's stats; its name also picks that one report.
    /// </summary>
    public class KitStat
    {
        public string name { get; set; }
    }
}
