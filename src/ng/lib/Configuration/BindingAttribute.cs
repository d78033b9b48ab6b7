namespace ng.lib.Configuration;

/// <summary>
/// Ties a setting to the permission it is named after.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class BindingAttribute : Attribute
{
    /// <summary>
    /// Only properties take this attribute, and the permission name is stored without any check.
    /// </summary>
    public BindingAttribute(string permission)
    {
        Permission = permission;
    }

    public string Permission { get; }
}
