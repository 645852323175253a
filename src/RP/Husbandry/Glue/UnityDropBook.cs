namespace RP.Husbandry.Glue
{
    /// <summary>The authored drop table as the sim's drop book: whether a body of the
    /// given kind, sex and age drops at the given stage.</summary>
    public sealed class UnityDropBook : IDropBook
    {
        /// <summary>
        /// The stage is cast by value to DropTable.When, and the body is always passed false for
        /// its last flag.
        /// </summary>
        public bool Has(string kind, bool female, bool male, bool young, DropStage stage)
            => Animals.Drops.Has(new Animals.Drops.Body(kind, female, male, young, false), (Animals.DropTable.When)stage);
    }
}
