namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    /// <summary>
    /// Base of the concerns of an entity; Parent is the entity's proxy, set by its transaction
    /// dispatcher.
    /// </summary>
    public abstract class ConcernBase<TParent>
    {
        internal TParent Parent { get; set; }
    }

    /// <summary>
    /// A concern whose parent is seen through TParent while it stands for an entity of type
    /// TEntity.
    /// </summary>
    public abstract class ConcernBase<TParent, TEntity> : ConcernBase<TParent>
    {
    }
}
