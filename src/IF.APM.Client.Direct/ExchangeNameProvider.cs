/*
 * Holds one exchange name fixed at construction.
 */
namespace IF.APM.Client.Direct
{
    public class ExchangeNameProvider
    {
        public ExchangeNameProvider(string exchange)
        {
            Exchange = exchange;
        }

        public string Exchange { get; }
    }
}
