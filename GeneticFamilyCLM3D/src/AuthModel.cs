namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// The GF account that GF/Authenticate posts on.
    /// </summary>
    public class AuthModel
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
