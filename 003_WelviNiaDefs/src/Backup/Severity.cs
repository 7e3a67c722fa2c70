/*
 * Severity levels from 1 (Debug) to 4 (Error); default zero matches no member.
 */
namespace WelviNia.Defs.Backup;

public enum Severity
{
    Debug   = 1,
    Info    = 2,
    Warning = 3,
    Error   = 4
}
