/*
 * Contract for messages that carry a domain, user name and password.
 */
namespace WelviNia.Defs.Messasges.Data.Credentials;

public interface IMessageWithCredentials
{
    string Domain   { get; set; }
    string Password { get; set; }
    string UserName { get; set; }
}
