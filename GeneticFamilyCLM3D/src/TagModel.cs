namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// A tag on a pair of kits, as Match/AssociateTag and Match/DisassociateTag forward it.
    /// </summary>
    public class TagModel
    {
        public string Kit1Identifier { get; set; }
        public string Kit2Identifier { get; set; }
        public string TagText { get; set; }
        public string TagShape { get; set; }
        public string TagColor { get; set; }
        public string KitIdentifierList { get; set; }
    }
}
