/*
 * Contract for the outcome of cancelling a message: a cancelled flag, the affected message and any
 * error.
 */
using System;

namespace WelviNia.Messages.Client.Core;

public interface IMessageCancelResult
{
    Exception Error { get; set; }
    bool IsCancelled { get; set; }
    DataMessage Message { get; set; }
}
