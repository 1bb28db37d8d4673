using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalsabex.ObjectLounge;

namespace Zalsabex.ObjectLounge.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void StartsAndStores()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            var context = new ShopContext();
            var engine = EngineFactory.CreateEngine(path, context);
            engine.Start();
            var customer = engine.CreateInstance<Customer>();
            var order = engine.CreateInstance<Order>();
            var product = engine.CreateInstance<Product>();
            engine.TransactionManager.ExecuteTransaction(() =>
            {
                customer.Name = "Ann";
                context.Customers.Add(customer);
                context.Products.Add(product);
                customer.Orders.Add(order);
                order.Product = product;
            });
            engine.Close();

            var context2 = new ShopContext();
            var engine2 = EngineFactory.CreateEngine(path, context2);
            engine2.Start();
            Assert.Equal("Ann", context2.Customers.Single().Name);
            Assert.Same(context2.Products.Single(), context2.Customers.Single().Orders.Single().Product);
            engine2.Close();
        }
    }
}
