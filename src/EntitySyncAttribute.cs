using System;

namespace Zalsabex.ObjectLounge
{
    /// <summary>
    /// Base of the attributes that mark a property as a link to other entities; such a property is
    /// not a standard property of the entity.
    /// </summary>
    public abstract class EntitySyncAttribute : Attribute
    {
    }
}
