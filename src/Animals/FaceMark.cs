/*
 * Seven face markings, from None as the zero default to BaldFace.
 */
namespace Animals
{
    public enum FaceMark
    {
        None = 0,
        Star = 1,
        Stripe = 2,
        StarStripe = 3,
        Blaze = 4,
        Snip = 5,
        BaldFace = 6,
    }
}
