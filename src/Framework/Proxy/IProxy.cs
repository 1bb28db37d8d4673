/*
 * A proxy combines unit-of-work, validation and transaction collection handling contracts, plus an
 * Initialize step.
 */
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace Zalsabex.ObjectLounge.Framework.Proxy
{
    public interface IProxy : IUnitOfWorkConcern, IValidationConcern, ITransactionCollectionHandler
    {
        void Initialize();
    }
}
