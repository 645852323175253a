namespace RP.Economy
{
    /// <summary>Coin someone pays from and is paid into, in denars.</summary>
    public interface IWallet
    {
        int Denars { get; }

        /// <summary>Takes d out, or nothing when it is negative or more than there is.</summary>
        bool Spend(int d);

        /// <summary>Puts d in; a negative sum is ignored.</summary>
        void Receive(int d);
    }
}
