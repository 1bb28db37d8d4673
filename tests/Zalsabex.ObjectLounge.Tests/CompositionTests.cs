/*
 * Checks how compositions and aggregations between shop entities behave inside transactions: which
 * entities a commit reports as inserted, updated or deleted, how a child moves between masters,
 * what a removal cascades to, and which changes are refused with an exception. Each fact builds
 * its own RecordingSyncProvider and ShopEngine, so no state carries from one fact to another.
 * Within a fact, provider.Last is read after each transaction to see what the provider was given,
 * and ShopEngine.MarkOf reads an entity's pending operation while the transaction is still open.
 */
using System;
using System.Linq;
using Xunit;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Tests
{
    public class CompositionTests
    {
        [Fact]
        public void CompositionsInsertMoveAndDeleteTheirChildren()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var ann = shop.AddCustomer("Ann");
            var bob = shop.AddCustomer("Bob");
            // The two orders and the note are created but not stored yet; the Inserted check below
            // shows they only reach the store once they are added to ann.
            var first = shop.NewOrder();
            var second = shop.NewOrder();
            var note = shop.Engine.CreateInstance<Note>();

            // All three adds happen in one transaction, so a single commit reports first, second
            // and note as inserted and ann as updated.
            shop.Transactions.ExecuteTransaction(() =>
            {
                ann.Orders.Add(first);
                ann.Orders.Add(second);
                ann.Notes.Add(note);
                // Marks are set as soon as a change is made, before the commit: adding a child
                // marks the child Inserted and its master Updated.
                Assert.Equal(SynchronizationOperation.Inserted, ShopEngine.MarkOf(first));
                Assert.Equal(SynchronizationOperation.Updated, ShopEngine.MarkOf(ann));
            });
            Assert.True(ShopEngine.Holds(provider.Last.Inserted, first, second, note));
            Assert.True(ShopEngine.Holds(provider.Last.Updated, ann));
            // Adding the order to the composition also sets its Customer master reference, which
            // the model gives only a protected setter.
            Assert.Same(ann, first.Customer);

            // Adding an order that is already stored to another customer's Orders moves it: it
            // leaves ann.Orders, its Customer becomes bob, and the commit has no insert or delete,
            // only updates for the child and both masters.
            shop.Transactions.ExecuteTransaction(() => bob.Orders.Add(first));
            Assert.Same(bob, first.Customer);
            Assert.Same(second, ann.Orders.Single());
            Assert.Empty(provider.Last.Inserted.Concat(provider.Last.Deleted));
            Assert.True(ShopEngine.Holds(provider.Last.Updated, first, ann, bob));

            // Removing the master from its entity collection cascades to the children it still
            // composes, so second and note are deleted along with ann.
            shop.Transactions.ExecuteTransaction(() => shop.Context.Customers.Remove(ann));
            Assert.True(ShopEngine.Holds(provider.Last.Deleted, ann, second, note));
            // A deleted child is no longer due for the database and leaves the engine's own Order
            // collection, which holds orders even though the context's Orders collection stays
            // empty.
            Assert.False(((IUnitOfWorkConcern)second).ChangeTrackingConcern.WillBeInDB);
            Assert.DoesNotContain((IUnitOfWorkConcern)second, shop.Engine.GetEntityCollection(typeof(Order)));
        }

        [Fact]
        public void AggregationsLinkStoredEntitiesAndCanBeCleared()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var chair = shop.AddProduct("Chair");
            var order = shop.NewOrder();
            // The order becomes a stored child of the customer, and chair is stored through
            // AddProduct, so both ends of the aggregation below are already in the store.
            var customer = shop.AddCustomer("Ann", order);

            // Setting an aggregation marks only its holder as updated and inserts nothing; the
            // relationship record lists the product's EntityID as the single target of type
            // Product.
            shop.Transactions.ExecuteTransaction(() => order.Product = chair);
            Assert.True(ShopEngine.Holds(provider.Last.Updated, order));
            Assert.Equal(new[] { ((IUnitOfWorkConcern)chair).KeyManagementConcern.EntityID },
                provider.Last.Relationships.Single().RelationshipHolder.Single(it => it.TargetType == typeof(Product)).Targets);
            Assert.Empty(provider.Last.Inserted);
            Assert.Contains(chair, shop.Context.Products);

            // Clearing the aggregation leaves the product in its collection, because an
            // aggregation does not own its target the way a composition does.
            shop.Transactions.ExecuteTransaction(() => order.Product = null);
            Assert.Null(order.Product);
            Assert.Contains(chair, shop.Context.Products);

            // A master that is not in the store may point at anything.
            var draft = shop.NewOrder(shop.Engine.CreateInstance<Product>());
            // draft is not stored, so pointing it at an unstored product is accepted, while the
            // next fact shows the same assignment on a stored order throws StateException.
            Assert.NotNull(draft.Product);
        }

        [Fact]
        public void CompositionsAndAggregationsRefuseWhatWouldBreakTheStore()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var chair = shop.AddProduct("Chair");
            var order = shop.NewOrder(chair);
            var customer = shop.AddCustomer("Ann", order);
            var commits = provider.Commits.Count;

            // Removing a product that a stored order still points at throws StateException, and
            // the failed transaction leaves the product in its collection.
            Assert.Throws<StateException>(() => shop.Transactions.ExecuteTransaction(() => shop.Context.Products.Remove(chair)));
            Assert.Contains(chair, shop.Context.Products);

            // Pointing a stored order at an unstored product is refused too, and the order keeps
            // chair, so the failed transaction undoes the assignment.
            Assert.Throws<StateException>(() => shop.Transactions.ExecuteTransaction(() => order.Product = shop.Engine.CreateInstance<Product>()));
            Assert.Same(chair, order.Product);

            // A product that points at the customer's order keeps the customer from being removed.
            shop.Transactions.ExecuteTransaction(() => chair.LastOrder = order);
            // The count is taken after the successful link, so the equality check below shows the
            // refused removal produced no commit.
            commits = provider.Commits.Count;
            // Removing the customer would also delete order by cascade, but chair.LastOrder still
            // refers to that order, so the removal throws.
            Assert.Throws<StateException>(() => shop.Transactions.ExecuteTransaction(() => shop.Context.Customers.Remove(customer)));
            Assert.Contains(customer, shop.Context.Customers);
            Assert.Equal(commits, provider.Commits.Count);

            // Adding an entity that is already in its collection throws InvalidOperationException
            // rather than the StateException used for broken links.
            Assert.Throws<InvalidOperationException>(() => shop.Transactions.ExecuteTransaction(() => shop.Context.Customers.Add(customer)));
            // An Order made with new rather than through the engine's CreateInstance is refused
            // when it is added to a stored composition.
            Assert.Throws<StateException>(() => shop.Transactions.ExecuteTransaction(() => customer.Orders.Add(new Order())));
        }

        [Fact]
        public void ACompositionLinkMovesItsChild()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var ann = shop.AddCustomer("Ann");
            var bob = shop.AddCustomer("Bob");
            var address = shop.Engine.CreateInstance<Address>();

            // Assigning an unstored child to a single-valued composition inserts it and sets its
            // master reference.
            shop.Transactions.ExecuteTransaction(() => ann.Address = address);
            Assert.True(ShopEngine.Holds(provider.Last.Inserted, address));
            Assert.Same(ann, address.Customer);

            // Assigning the same child to another master clears the first master's property and
            // reports the child and both masters as updated.
            shop.Transactions.ExecuteTransaction(() => bob.Address = address);
            Assert.Null(ann.Address);
            Assert.Same(bob, address.Customer);
            Assert.True(ShopEngine.Holds(provider.Last.Updated, address, ann, bob));
        }

        [Fact]
        public void MarksFollowTheStateAndRefuseWhatItForbids()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var stored = shop.AddCustomer("Ann");
            // fresh is made by the engine but not added anywhere, so it is not due for the
            // database and carries no mark.
            var fresh = shop.Engine.CreateInstance<Customer>();
            var storedTracking = ((IUnitOfWorkConcern)stored).ChangeTrackingConcern;
            var freshTracking = ((IUnitOfWorkConcern)fresh).ChangeTrackingConcern;

            Assert.False(freshTracking.WillBeInDB);
            Assert.Equal(SynchronizationOperation.Nothing, freshTracking.SynchronizationOperation);

            shop.Transactions.ExecuteTransaction(() =>
            {
                // A change on an unstored entity leaves it unmarked, and adding and then removing
                // it in the same transaction cancels the pending insert, so its mark returns to
                // Nothing.
                fresh.Name = "Bob";
                Assert.Equal(SynchronizationOperation.Nothing, freshTracking.SynchronizationOperation);
                shop.Context.Customers.Add(fresh);
                shop.Context.Customers.Remove(fresh);
                Assert.Equal(SynchronizationOperation.Nothing, freshTracking.SynchronizationOperation);

                // An entity with no pending insert cannot be marked for update or delete, and an
                // entity that is already stored cannot be marked for insert.
                Assert.Throws<InvalidOperationException>(() => freshTracking.MarkForUpdate());
                Assert.Throws<InvalidOperationException>(() => freshTracking.MarkForDelete());
                Assert.Contains("already inserted", Assert.Throws<InvalidOperationException>(() => storedTracking.MarkForInsert()).Message);

                // A change on a stored entity marks it Updated; MarkForDelete then replaces that
                // mark, after which neither an update nor a second delete is accepted.
                stored.Name = "Anne";
                Assert.Equal(SynchronizationOperation.Updated, storedTracking.SynchronizationOperation);
                storedTracking.MarkForDelete();
                Assert.Throws<InvalidOperationException>(() => storedTracking.MarkForUpdate());
                Assert.Throws<InvalidOperationException>(() => storedTracking.MarkForDelete());
            });

            // Only the delete of stored reaches the commit; fresh was added and removed again, so
            // it is never inserted.
            Assert.True(ShopEngine.Holds(provider.Last.Deleted, stored));
            Assert.Empty(provider.Last.Inserted);
        }
    }
}
