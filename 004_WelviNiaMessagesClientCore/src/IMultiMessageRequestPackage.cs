/*
 * Extends the base request with sequences of message ids and message types to ask for.
 */
using System.Collections.Generic;

namespace WelviNia.Messages.Client.Core;

public interface IMultiMessageRequestPackage : IMessageRequestPackage
{
    IEnumerable<long> MessageIds { get; set; }
    IEnumerable<short> MessageTypes { get; set; }
}
