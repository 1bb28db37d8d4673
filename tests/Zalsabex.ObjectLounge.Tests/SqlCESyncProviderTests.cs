/*
 * Tests the SQL CE sync provider against a real .sdf file in the temp folder. One test commits
 * inserts, an update of each value kind and a removal, and rolls back a later change; it then
 * closes the engine and starts a new engine on the same file to compare what comes back. The other
 * test stores one customer, edits the file's tables directly through SqlCeConnection, and expects
 * the reopening engine to refuse the altered data with an InvalidOperationException that names the
 * mismatch.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Xunit;
using Zalsabex.ObjectLounge.SyncProvider.SqlCE;

namespace Zalsabex.ObjectLounge.Tests
{
    public class SqlCESyncProviderTests
    {
        [Fact]
        public void TheFileKeepsWhatWasCommitted()
        {
            // A fresh GUID file name gives each run a store of its own.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var listed = new DateTime(2026, 3, 1, 12, 30, 15);
            var shop = new ShopEngine(new SqlCESyncProvider(path));
            var chair = shop.AddProduct("Chair");
            var table = shop.AddProduct("Table");
            var lamp = shop.AddProduct("Lamp");
            shop.Transactions.ExecuteTransaction(() =>
            {
                chair.Price = 49.95m;
                chair.Available = true;
                chair.Listed = listed;
                chair.Weight = 4.5;
                table.Title = "Oak table";
                // Lamp was already committed by AddProduct, so removing it must delete its stored
                // row; the reopened list holding only Chair and Oak table checks that.
                shop.Context.Products.Remove(lamp);
            });
            // The rolled-back title must never reach the file, so the reopened product is still
            // found by the title Chair.
            var rolledBack = shop.Transactions.BeginTransaction();
            chair.Title = "Rolled back";
            rolledBack.Rollback();
            shop.Engine.Close();

            var reopened = new ShopEngine(new SqlCESyncProvider(path));

            // Titles are sorted so the check does not depend on the order in which the reopened
            // list is filled.
            Assert.Equal(new[] { "Chair", "Oak table" }, reopened.Context.Products.Select(it => it.Title).OrderBy(it => it));
            var stored = reopened.Context.Products.Single(it => it.Title == "Chair");
            Assert.Equal(49.95m, stored.Price);
            Assert.True(stored.Available);
            Assert.Equal(listed, stored.Listed);
            Assert.Equal(4.5, stored.Weight);
            // The entity id survives the round trip, so the stored product is the same entity and
            // not a new one with equal values.
            Assert.Equal(((Framework.BaseConcerns.IUnitOfWorkConcern)chair).KeyManagementConcern.EntityID,
                ((Framework.BaseConcerns.IUnitOfWorkConcern)stored).KeyManagementConcern.EntityID);
            reopened.Engine.Close();
        }

        [Fact]
        public void StoredDataThatNoLongerFitsTheModelIsRefused()
        {
            var movedType = StoreOneCustomer();
            // Rewrites the type name recorded for the Customer list, so it no longer matches the
            // model; the message must name both the list and the stored type.
            Change(movedType, "UPDATE [EntityLists] SET [TypeName] = @p0 WHERE [ListName] = @p1", "Old.Namespace.Customer", "Customer");
            var exception = Assert.Throws<InvalidOperationException>(() => new ShopEngine(new SqlCESyncProvider(movedType)));
            Assert.Contains("'Customer'", exception.Message);
            Assert.Contains("('Old.Namespace.Customer')", exception.Message);

            var droppedField = StoreOneCustomer();
            // The added column gives the stored table a field that the Customer type does not
            // have.
            Change(droppedField, "ALTER TABLE [Customer] ADD [_nickname] ntext NULL");
            exception = Assert.Throws<InvalidOperationException>(() => new ShopEngine(new SqlCESyncProvider(droppedField)));
            Assert.Contains("'_nickname' is not a member", exception.Message);
        }

        private static string StoreOneCustomer()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var shop = new ShopEngine(new SqlCESyncProvider(path));
            shop.AddCustomer("Ann");
            shop.Engine.Close();
            return path;
        }

        private static void Change(string path, string commandText, params object[] values)
        {
            // Opens the file directly, outside any engine. Each value binds to @p plus its index,
            // so the second value goes to @p1.
            using (var connection = new SqlCeConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = commandText;
                    for (var i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
