namespace WelviNia.Defs;

/// <summary>
/// The text a member stands for, e.g. the state name SQL Server returns for a DatabaseState member.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StringValueAttribute : Attribute
{
    public string Value { get; }

    public StringValueAttribute(string value)
    {
        Value = value;
    }
}
