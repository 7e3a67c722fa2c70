/*
 * Contract for a batch of concrete DataMessage items that share a client key and request tag.
 */
using System.Collections.Generic;

namespace WelviNia.Messages.Client.Core;

public interface IDataMessagesPackage
{
    string ClientKey { get; set; }
    List<DataMessage> Messages { get; set; }
    string RequestTag { get; set; }
}
