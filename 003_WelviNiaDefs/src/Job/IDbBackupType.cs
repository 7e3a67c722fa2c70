/*
 * Describes a database backup type by name, byte object type, variable name and character.
 */
namespace WelviNia.Defs.Job;

public interface IDbBackupType
{
    string Name       { get; }
    byte   ObjectType { get; }
    string VarName    { get; }
    char   ToChar();
}
