/*
 * Six fowl kinds in pairs: hen and cock, duck and drake, goose and gander.
 */
namespace Animals
{
    public enum FowlKind
    {
        Hen = 0,
        Cock = 1,
        Duck = 2,
        Drake = 3,
        Goose = 4,
        Gander = 5,
    }
}
