/*
 * Holds one kit identifier and a match-kit identifier string, filled by MVC model binding.
 */
namespace Genetic.Family.CLM3D
{
    using Microsoft.AspNetCore.Mvc;
    [ModelBinder]
    public class KitModel
    {
        public string KitIdentifier { get; set; }

        public string MatchKitIdentifierList { get; set; }
    }
}
