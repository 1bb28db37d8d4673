/*
 * Handles a child concern's add, remove or state change, each told whether it will be in the DB.
 */
namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal interface IMarkStrategy
    {
        void Add(IUnitOfWorkConcern child, bool willBeInDB);
        void Remove(IUnitOfWorkConcern child, bool willBeInDB);
        void StateChange(IUnitOfWorkConcern child, bool willBeInDB);
    }
}
