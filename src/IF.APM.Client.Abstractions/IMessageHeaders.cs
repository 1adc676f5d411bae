using System.Collections.Generic;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    ///     The string headers of a message
    /// </summary>
    public interface IMessageHeaders : IEnumerable<KeyValuePair<string, string>>
    {
    }
}
