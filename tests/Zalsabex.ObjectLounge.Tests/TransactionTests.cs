/*
 * Tests the engine's transactions against a RecordingSyncProvider, which records commits in
 * memory. The tests cover rollback restoring scalars, references, collections, the hidden entity
 * id and the change marks. They check the errors raised for writes outside a transaction, for a
 * second BeginTransaction on one thread and for reuse of an ended transaction. They check
 * isolation, where other threads read committed values until Commit, and that a second writing
 * thread blocks until the first writer ends. The helpers run a delegate on a new thread and join
 * it, so the caller's transaction stays on the calling thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void RollbackPutsBackAndCommitKeeps()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var chair = shop.AddProduct("Chair");
            var table = shop.AddProduct("Table");
            // The order gets its product in one transaction and its customer in the next, so both
            // links are committed before the test begins.
            var order = shop.NewOrder(chair);
            var customer = shop.AddCustomer("Ann", order);

            var transaction = shop.Transactions.BeginTransaction();
            customer.Name = "Bob";
            order.Product = table;
            // Rollback must undo both the scalar change and the reference change.
            transaction.Rollback();

            Assert.Equal("Ann", customer.Name);
            Assert.Same(chair, order.Product);

            shop.Transactions.ExecuteTransaction(() =>
            {
                customer.Name = "Bob";
                order.Product = table;
            });

            Assert.Equal("Bob", customer.Name);
            Assert.Same(table, order.Product);
        }

        [Fact]
        public void RollbackRestoresEveryKindOfValue()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var chair = shop.AddProduct("Chair");
            var order = shop.NewOrder(chair);
            var ann = shop.AddCustomer("Ann", order);
            var bob = shop.AddCustomer("Bob");
            // The id property is found by its name prefix through reflection; exactly one property
            // must match, or Single throws.
            var idProperty = ann.GetType().GetProperties().Single(it => it.Name.StartsWith("EntityID_"));
            var id = idProperty.GetValue(ann);

            var transaction = shop.Transactions.BeginTransaction();
            idProperty.SetValue(ann, Guid.NewGuid());
            // Moving the order to bob touches the collections on both sides. Clearing its product
            // and removing chair from the context change a reference and the context list. All
            // must come back, including order.Customer returning to ann.
            bob.Orders.Add(order);
            order.Product = null;
            shop.Context.Products.Remove(chair);
            transaction.Rollback();

            Assert.Equal(id, idProperty.GetValue(ann));
            Assert.Same(order, ann.Orders.Single());
            Assert.Empty(bob.Orders);
            Assert.Same(ann, order.Customer);
            Assert.Same(chair, order.Product);
            Assert.Contains(chair, shop.Context.Products);
            // Rollback also resets each entity's change mark to Nothing, so none of them counts as
            // changed afterwards.
            Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(ann));
            Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(bob));
            Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(order));
            Assert.Equal(SynchronizationOperation.Nothing, ShopEngine.MarkOf(chair));
        }

        [Fact]
        public void TransactionsRefuseWhatTheirStateForbids()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var customer = shop.AddCustomer("Ann");

            // A write with no open transaction throws.
            Assert.Throws<InvalidOperationException>(() => customer.Name = "Bob");

            var committed = shop.Transactions.BeginTransaction();
            // A second BeginTransaction on the same thread throws while one is open.
            Assert.Throws<InvalidOperationException>(() => shop.Transactions.BeginTransaction());
            committed.Commit();
            // An ended transaction can be neither committed nor rolled back again, and the message
            // names the state it ended in.
            Assert.Contains("committed", Assert.Throws<InvalidOperationException>(() => committed.Commit()).Message);
            Assert.Contains("committed", Assert.Throws<InvalidOperationException>(() => committed.Rollback()).Message);

            var rolledBack = shop.Transactions.BeginTransaction();
            rolledBack.Rollback();
            Assert.Contains("rolled back", Assert.Throws<InvalidOperationException>(() => rolledBack.Commit()).Message);

            // ExecuteTransaction rolls back when the delegate throws, lets the exception through
            // and leaves no transaction open.
            Assert.Throws<TimeoutException>(() => shop.Transactions.ExecuteTransaction(() =>
            {
                customer.Name = "Bob";
                throw new TimeoutException();
            }));
            Assert.Equal("Ann", customer.Name);
            Assert.False(shop.Transactions.HasTransaction);
        }

        [Fact]
        public void OtherThreadsReadTheCommittedValue()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var customer = shop.AddCustomer("Ann");
            var order = shop.NewOrder();

            var transaction = shop.Transactions.BeginTransaction();
            customer.Name = "Bob";
            customer.Orders.Add(order);

            // The transaction's own thread sees the new values, while another thread still sees
            // the committed ones: the old name, an empty Orders list and no order.Customer.
            Assert.Equal("Bob", customer.Name);
            Assert.Equal("Ann", ReadOnOtherThread(() => customer.Name));
            Assert.Equal(0, ReadOnOtherThread(() => customer.Orders.Count));
            Assert.Null(ReadOnOtherThread(() => order.Customer));

            transaction.Commit();

            Assert.Equal("Bob", ReadOnOtherThread(() => customer.Name));
            Assert.Equal(1, ReadOnOtherThread(() => customer.Orders.Count));
            Assert.Same(customer, ReadOnOtherThread(() => order.Customer));
        }

        [Fact]
        public void ASecondWriterWaitsForTheFirstToEnd()
        {
            var provider = new RecordingSyncProvider();
            var shop = new ShopEngine(provider);
            var ann = shop.AddCustomer("Ann");
            var bob = shop.AddCustomer("Bob");
            // Counting the commits made so far makes provider.Commits[commits] the next commit.
            var commits = provider.Commits.Count;

            var first = shop.Transactions.BeginTransaction();
            ann.Name = "Anne";

            // A transaction that only reads ends without freeing the first one's write slot or
            // committing its changes.
            RunOnOtherThread(() => shop.Transactions.BeginTransaction().Commit());
            Assert.Equal(commits, provider.Commits.Count);

            var written = new ManualResetEvent(false);
            var writer = new Thread(() => shop.Transactions.ExecuteTransaction(() =>
            {
                bob.Name = "Bobby";
                written.Set();
            }));
            writer.Start();

            // Half a second without the signal shows that the writer is held back by the open
            // first transaction. Committing that transaction then lets the writer finish within
            // five seconds.
            Assert.False(written.WaitOne(500));
            first.Commit();
            Assert.True(written.WaitOne(5000));
            writer.Join();
            Assert.Equal("Bobby", bob.Name);
            // The first commit after the count belongs to the first transaction and holds only ann
            // as updated; the writer's commit follows it.
            Assert.True(ShopEngine.Holds(provider.Commits[commits].Updated, ann));
        }

        [Fact]
        public void OtherThreadsRollbacksLeaveTheWritesOfTheWriterToItsOwnRollback()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            // The customers are created outside any transaction and never named, so null is their
            // committed name.
            var customers = Enumerable.Range(0, 500).Select(it => shop.Engine.CreateInstance<Customer>()).ToArray();
            var stop = new ManualResetEvent(false);
            // Three threads keep beginning and rolling back transactions that write nothing, until
            // stop is set.
            var others = Enumerable.Range(0, 3).Select(it => new Thread(() =>
            {
                while (!stop.WaitOne(0))
                    shop.Transactions.BeginTransaction().Rollback();
            })).ToList();
            others.ForEach(it => it.Start());

            // While other threads roll back units that only read, each round's writes must
            // still be put back by its own rollback.
            var watch = Stopwatch.StartNew();
            // The loop ends after one second, or as soon as any name survives a rollback, which
            // the final assertion then reports.
            while (watch.ElapsedMilliseconds < 1000 && customers.All(it => it.Name == null))
            {
                var transaction = shop.Transactions.BeginTransaction();
                foreach (var customer in customers)
                    customer.Name = "Ann";
                transaction.Rollback();
            }
            stop.Set();
            others.ForEach(it => it.Join());

            Assert.All(customers, it => Assert.Null(it.Name));
        }

        private static T ReadOnOtherThread<T>(Func<T> read)
        {
            // The other thread writes the value, and it is read only after Join has waited for
            // that thread to finish.
            var value = default(T);
            RunOnOtherThread(() => value = read());
            return value;
        }

        private static void RunOnOtherThread(Action action)
        {
            // Join blocks until the action has run, so the caller goes on only afterwards.
            var thread = new Thread(() => action());
            thread.Start();
            thread.Join();
        }
    }
}
