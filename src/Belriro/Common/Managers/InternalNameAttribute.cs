using System;

namespace Belriro.Common.Managers;

/// <summary>
/// The game's own name (prefab or global key) of the enum member it marks.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class InternalNameAttribute : Attribute
{
    public readonly string internalName;

    public InternalNameAttribute(string internalName)
    {
        this.internalName = internalName;
    }
}
