
namespace RP.Economy
{
    /// <summary>A plain in-memory wallet: a debit fails when the amount is negative or exceeds the balance;
    /// negative receipts are ignored.</summary>
    public sealed class SimpleWallet : IWallet
    {
        public int Denars { get; set; }
        public SimpleWallet(int denars = 0) => Denars = denars;

        /// <summary>
        /// A refused debit leaves the balance untouched. A debit of 0 always succeeds.
        /// </summary>
        public bool Spend(int d)
        {
            if (d < 0 || d > Denars) return false;
            Denars -= d;
            return true;
        }

        public void Receive(int d) => Denars += System.Math.Max(0, d);
    }
}
