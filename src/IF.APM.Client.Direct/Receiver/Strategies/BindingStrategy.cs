/*
 * Supplies the suffix appended to a receiver's type routing key. The options are none, ".*" for
 * exactly one more word, ".#" for zero or more words, or a custom pattern.
 */
namespace IF.APM.Client.Direct.Receiver
{
    public struct BindingStrategy
    {
        public static readonly BindingStrategy Exact = default;
        public static readonly BindingStrategy One = new(".*");
        public static readonly BindingStrategy ZeroOrMore = new(".#");

        public static BindingStrategy Custom(string match)
        {
            return new(match);
        }

        public string AdditionalRoutingKeyComponents { get; }

        private BindingStrategy(string additionalRoutingKeyComponents)
        {
            AdditionalRoutingKeyComponents = additionalRoutingKeyComponents;
        }
    }
}
