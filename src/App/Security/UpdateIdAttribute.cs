using System;

namespace App.Security;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class UpdateIdAttribute : Attribute
{
    private readonly Guid id;

    public Guid GetId() => id;

    public UpdateIdAttribute(string value) {
        if (!Guid.TryParse(value, out id) || id == Guid.Empty)
            throw new ArgumentException(cw.Messages.bh(), cw.Messages.BQ());
    }
}
