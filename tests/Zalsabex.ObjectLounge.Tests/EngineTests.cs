/*
 * Checks the engine's life cycle and what it passes to a sync provider. Starting fills the
 * context's entity collections; entities made by CreateInstance join the store through collections
 * and compositions; each commit passes the marked entities with their relationship targets to the
 * provider; and a failed persist rolls the transaction back. Most facts use RecordingSyncProvider,
 * while the loading fact writes a temporary .sdf file through SqlCESyncProvider and reopens it
 * with two more engines, one after another.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.SyncProvider;

namespace Zalsabex.ObjectLounge.Tests
{
    public class EngineTests
    {
        [Fact]
        public void StartGivesTheContextItsCollectionsAndCloseClosesTheProvider()
        {
            var provider = new RecordingSyncProvider();
            // The engine is built from a provider and an application context instance, and none of
            // its work is available until Start.
            var engine = EngineFactory.CreateEngine(provider, new ShopContext());

            engine.Start();

            Assert.Empty(engine.ApplicationContext.Customers);
            Assert.Empty(engine.ApplicationContext.Products);
            // Start is refused a second time on the same engine.
            Assert.Throws<InvalidOperationException>(() => engine.Start());
            engine.Close();
            Assert.True(provider.IsClosed);
        }

        [Fact]
        public void CreatedEntitiesAreInsertedAndDeletedThroughTheirCollections()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            // An instance from CreateInstance is initialized and already has its
            // ApplicationContext property set to the engine's context, yet it is stored only once
            // it is added to a collection.
            var customer = shop.Engine.CreateInstance<Customer>();
            var order = shop.NewOrder();

            Assert.True(customer.Initialized);
            Assert.Same(shop.Context, customer.Context);

            shop.Transactions.ExecuteTransaction(() =>
            {
                customer.Name = "Ann";
                shop.Context.Customers.Add(customer);
                customer.Orders.Add(order);
            });
            Assert.True(ShopEngine.Holds(provider.Last.Inserted, customer, order));
            // Orders reached only through a composition are kept in the engine's Order collection,
            // while the context's Orders collection stays empty.
            Assert.Equal(new IUnitOfWorkConcern[] { (IUnitOfWorkConcern)order }, shop.Engine.GetEntityCollection(typeof(Order)));
            Assert.Empty(shop.Context.Orders);

            // Removing the master deletes its composed order as well, and leaves the engine's
            // Customer collection empty.
            shop.Transactions.ExecuteTransaction(() => shop.Context.Customers.Remove(customer));
            Assert.True(ShopEngine.Holds(provider.Last.Deleted, customer, order));
            Assert.Empty(shop.Engine.GetEntityCollection(typeof(Customer)));
        }

        [Fact]
        public void CommitHandsTheMarkedEntitiesAndTheirRelationshipsToTheProvider()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var first = shop.NewOrder();
            var second = shop.NewOrder();
            var customer = shop.AddCustomer("Ann", first, second);

            Assert.True(ShopEngine.Holds(provider.Last.Inserted, customer, first, second));
            // Each relationship record names an entity and, for each target type, the EntityIDs it
            // points at: the customer lists its orders in the order they were added, and each
            // order lists its master as its single Customer target.
            var orderIDs = provider.Last.Relationships.Single(it => it.Entity == customer).RelationshipHolder.Single(it => it.TargetType == typeof(Order)).Targets;
            Assert.Equal(new[] { first, second }.Select(it => ((IUnitOfWorkConcern)it).KeyManagementConcern.EntityID), orderIDs);
            var masterIDs = provider.Last.Relationships.Single(it => it.Entity == first).RelationshipHolder.Single(it => it.TargetType == typeof(Customer)).Targets;
            Assert.Equal(((IUnitOfWorkConcern)customer).KeyManagementConcern.EntityID, masterIDs.Single());

            shop.Transactions.ExecuteTransaction(() => customer.Name = "Anne");
            Assert.True(ShopEngine.Holds(provider.Last.Updated, customer));
            Assert.Empty(provider.Last.Inserted.Concat(provider.Last.Deleted));

            // With FailPersisting set the provider throws during the commit; the transaction is
            // rolled back, so the name returns to Anne and the mark is cleared, and the same
            // change commits once the failure is switched off.
            provider.FailPersisting = true;
            Assert.Throws<InvalidOperationException>(() => shop.Transactions.ExecuteTransaction(() => customer.Name = "Bob"));
            Assert.Equal("Anne", customer.Name);
            Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(customer));

            provider.FailPersisting = false;
            shop.Transactions.ExecuteTransaction(() => customer.Name = "Bob");
            Assert.True(ShopEngine.Holds(provider.Last.Updated, customer));
        }

        [Fact]
        public void StartLoadsTheStoredEntitiesAndLinksThemWithoutMarks()
        {
            // A new Guid in the file name keeps each run's database apart.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var shop = new ShopEngine(new SyncProvider.SqlCE.SqlCESyncProvider(path));
            var chair = shop.AddProduct("Chair");
            // The first order aggregates the chair and the second has no product, so both a set
            // and an empty aggregation are saved.
            shop.AddCustomer("Ann", shop.NewOrder(chair), shop.NewOrder());
            // Each engine is closed before the next one opens the same path.
            shop.Engine.Close();

            var loaded = new ShopEngine(new SyncProvider.SqlCE.SqlCESyncProvider(path));
            var customer = loaded.Context.Customers.Single();
            var product = loaded.Context.Products.Single();

            Assert.Equal("Ann", customer.Name);
            // Links are rebuilt on load: every order's master is the loaded customer object, the
            // first order points at the loaded product object itself, and the children keep the
            // order in which they were saved.
            Assert.Equal(2, customer.Orders.Count);
            Assert.All(customer.Orders, it => Assert.Same(customer, it.Customer));
            Assert.Same(product, customer.Orders.First().Product);
            Assert.Null(customer.Orders.Last().Product);
            Assert.Empty(loaded.Context.Orders);
            Assert.Equal(2, loaded.Engine.GetEntityCollection(typeof(Order)).Count());
            // Loaded entities carry no marks, and the customer passes its name rule because the
            // name was stored.
            Assert.All(new object[] { customer, product }.Concat(customer.Orders), it => Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(it)));
            Assert.True(((Framework.Validation.IValidated)((Framework.Validation.IValidationConcern)customer).ValidationConcern).IsValid);

            // Removing the loaded customer deletes both orders from the file, while the product,
            // which was only aggregated, is still there for the third engine.
            loaded.Transactions.ExecuteTransaction(() => loaded.Context.Customers.Remove(customer));
            loaded.Engine.Close();

            var emptied = new ShopEngine(new SyncProvider.SqlCE.SqlCESyncProvider(path));
            Assert.Empty(emptied.Context.Customers);
            Assert.Empty(emptied.Engine.GetEntityCollection(typeof(Order)));
            Assert.Single(emptied.Context.Products);
            emptied.Engine.Close();
        }

        [Fact]
        public void WorkBeforeStartAndUnregisteredTypesAreRefused()
        {
            var engine = EngineFactory.CreateEngine(new RecordingSyncProvider(), new ShopContext());

            // Before Start, both CreateInstance and reading TransactionManager throw with a
            // message containing "not started".
            Assert.Contains("not started", Assert.Throws<InvalidOperationException>(() => engine.CreateInstance<Customer>()).Message);
            Assert.Contains("not started", Assert.Throws<InvalidOperationException>(() => engine.TransactionManager).Message);

            engine.Start();

            // MendedEntity is held by no collection of ShopContext, so after Start it is reported
            // as not registered.
            Assert.Contains("not registered", Assert.Throws<InvalidOperationException>(() => engine.CreateInstance<MendedEntity>()).Message);
        }
    }
}
