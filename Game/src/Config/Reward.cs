/*
 * Holds the normal and hard coin rewards, 25 and 50, inside CryptInt and exposes them only through
 * read-only static properties.
 */
namespace Config
{
    public class Reward
    {
        private static CryptInt _coin = new CryptInt(25);
        private static CryptInt _coinHard = new CryptInt(50);

        public static int Coin
        {
            get
            {
                return _coin.Get();
            }
        }

        public static int CoinHard
        {
            get
            {
                return _coinHard.Get();
            }
        }
    }
}
