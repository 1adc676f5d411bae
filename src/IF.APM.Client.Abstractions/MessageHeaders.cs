/*
 * Copies the given string dictionary into a dictionary that also serves as IMessageHeaders.
 */
using System.Collections.Generic;

namespace IF.APM.Client.Abstractions
{
    public class MessageHeaders : Dictionary<string, string>, IMessageHeaders
    {
        public MessageHeaders(IDictionary<string, string> headers) : base(headers)
        {
        }
    }
}
