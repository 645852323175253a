using Games;
using Player;
using RP.Economy;

namespace RP.Glue
{
    /// <summary>A body's coin as a wallet: the coin items in its bag, counted and paid out by
    /// <see cref="Money"/>.</summary>
    public sealed class RpCoinWallet : IWallet
    {
        readonly CharacterInventory _bag;

        public RpCoinWallet(CharacterInventory bag)
        {
            _bag = bag;
        }

        public int Denars => _bag != null ? Money.Total(_bag) : 0;

        /// <summary>A negative sum, or one the bag cannot cover, takes nothing.</summary>
        public bool Spend(int d)
        {
            if (d < 0 || _bag == null) return false;
            return Money.Pay(d, _bag);
        }

        public void Receive(int d)
        {
            if (d > 0 && _bag != null) Money.Give(d, _bag);
        }
    }
}
