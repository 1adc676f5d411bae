/*
 * Holds one received message and its delivery details, all fixed by the constructor except
 * Headers.
 */
namespace IF.APM.Client.Abstractions
{
    /// <summary>
    ///     A received message and its delivery details
    /// </summary>
    public class MessageContext<T>
    {
        public MessageContext(string consumerTag, ulong deliveryTag, bool redelivered, string routingKey, T message,
            byte priority)
        {
            ConsumerTag = consumerTag;
            DeliveryTag = deliveryTag;
            Redelivered = redelivered;
            RoutingKey = routingKey;
            Message = message;
            Priority = priority;
        }

        public string ConsumerTag { get; }

        public ulong DeliveryTag { get; }

        public bool Redelivered { get; }

        public string RoutingKey { get; }

        public T Message { get; }

        public byte Priority { get; }

        /// <summary>
        /// Settable so that headers can be attached after construction; it stays null until
        /// something sets it.
        /// </summary>
        public IMessageHeaders Headers { get; set; }
    }
}
