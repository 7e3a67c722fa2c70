using WelviNia.Messages.Client.Core;

namespace WelviNia.Defs.Service;

/// <summary>
/// SendMessage returns a DataMessageRef that later GetMessage and CancelMessage calls use to refer
/// to the same message.
/// </summary>
public interface IClientTrace
{
    /// <summary> Mesajı istemci mesaj sunucusuna koyar/gönderir </summary>
    DataMessageRef SendMessage(DataMessage message);

    /// <summary> Mesaj sunucudan mesajı alır </summary>
    DataMessage GetMessage(DataMessageRef messageRef);

    /// <summary> Mesajı iptal eder </summary>
    MessageCancelResult CancelMessage(DataMessageRef messageRef, bool cancelProcess);
}
