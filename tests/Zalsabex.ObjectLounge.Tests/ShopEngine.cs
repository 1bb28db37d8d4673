/*
 * Wraps an engine over a ShopContext for the tests: the constructor creates and starts the engine.
 * The Add and New helpers create each instance first, then set and attach it inside a committed
 * transaction of its own, because entity setters refuse changes outside a transaction. MarkOf
 * reads an entity's change-tracking mark, and Holds checks what a sync provider received in one
 * commit.
 */
using System.Linq;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.Transactions;
using Zalsabex.ObjectLounge.SyncProvider;

namespace Zalsabex.ObjectLounge.Tests
{
    // Starts an engine on the shop model and builds stored entities as a caller would.
    public class ShopEngine
    {
        public readonly Engine<ShopContext> Engine;
        public readonly ShopContext Context = new ShopContext();

        public ShopEngine(ISyncProvider syncProvider)
        {
            Engine = EngineFactory.CreateEngine(syncProvider, Context);
            Engine.Start();
        }

        public TransactionManager Transactions
        {
            get { return Engine.TransactionManager; }
        }

        public Customer AddCustomer(string name, params Order[] orders)
        {
            // The instance is created before the transaction, so only the name, the place in
            // Customers and the orders are set inside it. Adding an order to customer.Orders also
            // sets order.Customer, as the transaction tests show.
            var customer = Engine.CreateInstance<Customer>();
            Transactions.ExecuteTransaction(() =>
            {
                customer.Name = name;
                Context.Customers.Add(customer);
                foreach (var order in orders)
                    customer.Orders.Add(order);
            });
            return customer;
        }

        public Product AddProduct(string title)
        {
            var product = Engine.CreateInstance<Product>();
            Transactions.ExecuteTransaction(() =>
            {
                product.Title = title;
                Context.Products.Add(product);
            });
            return product;
        }

        public Order NewOrder(Product product = null)
        {
            var order = Engine.CreateInstance<Order>();
            // With no product, no transaction runs and the order is returned merely created.
            if (product != null)
                Transactions.ExecuteTransaction(() => order.Product = product);
            return order;
        }

        public static SynchronizationOperation MarkOf(object entity)
        {
            return ((IUnitOfWorkConcern)entity).ChangeTrackingConcern.SynchronizationOperation;
        }

        public static bool Holds(IUnitOfWorkConcern[] entities, params object[] expected)
        {
            // True when both hold the same number of items and every expected item is among the
            // entities; order is ignored. Only containment is checked, so expected [ann, ann] also
            // matches entities [ann, bob].
            return entities.Length == expected.Length && expected.All(it => entities.Contains(it));
        }
    }
}
