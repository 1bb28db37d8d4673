using System;
using System.Collections.Generic;
using System.Linq;
using Zalsabex.ObjectLounge;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace ShopExample
{
    /// <summary>
    /// The context of the engine. Each entity collection registers one entity type, and a type
    /// registered by more than one collection is a model configuration fault.
    /// </summary>
    public class Shop
    {
        [EntityCollection]
        public virtual ICollection<Customer> Customers { get; set; }

        [EntityCollection]
        public virtual ICollection<Order> Orders { get; set; }

        [EntityCollection]
        public virtual ICollection<Product> Products { get; set; }
    }

    /// <summary>
    /// Names the field used as the entity's key. The named field must be a field of this type.
    /// </summary>
    [Identity("_id")]
    public class Customer
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();

        [DataField]
        protected string _name;

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Orders added here belong to this customer, and each order's Customer points back to it.
        /// </summary>
        [Composition]
        public virtual ICollection<Order> Orders { get; set; }

        [ValidationRule]
        public virtual ValidationResult NameIsSet()
        {
            return string.IsNullOrEmpty(Name)
                ? new ValidationResult(ValidationResultStates.Failure, "A customer needs a name.")
                : new ValidationResult(ValidationResultStates.Success);
        }
    }

    [Identity("_id")]
    public class Order
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();

        [DataField]
        protected int _quantity;

        public virtual int Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        /// <summary>
        /// Filled from the composition that holds the order. The protected setter keeps callers
        /// from assigning it, and a type may have at most one master reference.
        /// </summary>
        [MasterRef]
        public virtual Customer Customer { get; protected set; }

        /// <summary>
        /// Points at a product without owning it. The product stays in Shop.Products whether or not
        /// an order points at it.
        /// </summary>
        [Aggregation]
        public virtual Product Product { get; set; }
    }

    [Identity("_id")]
    public class Product
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();

        [DataField]
        protected string _title;

        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exits with 2 on a usage error, and with 0 after a normal run.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ShopExample.exe DATABASE_PATH");
                return 2;
            }

            var shop = new Shop();
            var engine = EngineFactory.CreateEngine(args[0], shop);
            engine.Start();

            // Seeds the store only when it has no customers. On later runs the listing below shows
            // what was loaded from the file.
            if (shop.Customers.Count == 0)
            {
                // The new customer is in no collection yet and has no name, so NameIsSet is its
                // one broken rule. Single() would throw if it broke none or more than one.
                var customer = engine.CreateInstance<Customer>();
                var validation = ((IValidationConcern)customer).ValidationConcern;
                Console.WriteLine("A new customer: " + (validation.IsValid ? "valid" : validation.BrokenRules.Single().Message));

                var chair = engine.CreateInstance<Product>();
                var table = engine.CreateInstance<Product>();
                var order = engine.CreateInstance<Order>();
                // Nothing is stored until the transaction commits. At commit Ann, her order and
                // both products are written together.
                engine.TransactionManager.ExecuteTransaction(() =>
                {
                    chair.Title = "Chair";
                    table.Title = "Table";
                    shop.Products.Add(chair);
                    shop.Products.Add(table);
                    customer.Name = "Ann";
                    shop.Customers.Add(customer);
                    order.Quantity = 4;
                    order.Product = chair;
                    customer.Orders.Add(order);
                });
                Console.WriteLine("Committed Ann with one order.");

                // Changes made after BeginTransaction are undone by Rollback, so the listing still
                // shows Ann with four chairs.
                var transaction = engine.TransactionManager.BeginTransaction();
                customer.Name = "Bob";
                order.Product = table;
                transaction.Rollback();
                Console.WriteLine("Rolled back renaming Ann to Bob and her order to a table.");
            }
            else
            {
                Console.WriteLine("Loaded from " + args[0] + ":");
            }

            foreach (var customer in shop.Customers)
            {
                Console.WriteLine("Customer " + customer.Name);
                foreach (var order in customer.Orders)
                {
                    // order.Customer is the master reference, set when the order was added to
                    // customer.Orders.
                    Console.WriteLine("  " + order.Quantity + " x " + order.Product.Title + " for " + order.Customer.Name);
                }
            }
            Console.WriteLine("Products: " + string.Join(", ", shop.Products.Select(it => it.Title).OrderBy(it => it)));

            engine.Close();
            return 0;
        }
    }
}
