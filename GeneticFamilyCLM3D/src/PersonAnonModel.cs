namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// The names to anonymise, as one JSON string.
    /// </summary>
    public class PersonAnonModel
    {
        public string NameList { get; set; }
    }
}
