/*
 * Declares the entity model that the engine and composition facts store. ShopContext's collections
 * register the five entity types, and attributes tell the engine which fields to persist and how
 * entities link. Customer owns its Orders, Address and Notes by composition, Order and Address
 * point back to it through MasterRef properties with protected setters, and Order and Product
 * point at each other through aggregations. Persisted state sits in DataField fields and the
 * public properties are virtual, since Start reports a non-virtual property as a model error.
 */
using System;
using System.Collections.Generic;
using Zalsabex.ObjectLounge;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace Zalsabex.ObjectLounge.Tests
{
    // The model that the tests store: a customer owns orders, an order points at a product.
    public class ShopContext
    {
        [EntityCollection]
        public virtual ICollection<Customer> Customers { get; set; }

        [EntityCollection]
        public virtual ICollection<Order> Orders { get; set; }

        [EntityCollection]
        public virtual ICollection<Product> Products { get; set; }

        [EntityCollection]
        public virtual ICollection<Address> Addresses { get; set; }

        [EntityCollection]
        public virtual ICollection<Note> Notes { get; set; }
    }

    /// <summary>
    /// Identity names the field that holds the key; every entity in this model gives it a new Guid
    /// when the object is made.
    /// </summary>
    [Identity("_id")]
    public class Customer : IEntity
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();

        [DataField]
        protected string _name;

        /// <summary>
        /// Only EndInitialize sets this, so a fact reads it to see that EndInitialize ran for an
        /// instance made by CreateInstance.
        /// </summary>
        public bool Initialized;

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [Composition]
        public virtual ICollection<Order> Orders { get; set; }

        [Composition]
        public virtual Address Address { get; set; }

        [Composition]
        public virtual ICollection<Note> Notes { get; set; }

        [ApplicationContext]
        public virtual ShopContext Context { get; set; }

        /// <summary>
        /// Fails for a null or empty name; a customer loaded with its stored name passes it.
        /// </summary>
        [ValidationRule]
        public virtual ValidationResult NameIsSet()
        {
            return string.IsNullOrEmpty(Name)
                ? new ValidationResult(ValidationResultStates.Failure, "A customer needs a name.")
                : new ValidationResult(ValidationResultStates.Success);
        }

        public void EndInitialize()
        {
            Initialized = true;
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
        /// The setter is protected; the engine fills it in when the order is added to a customer's
        /// Orders.
        /// </summary>
        [MasterRef]
        public virtual Customer Customer { get; protected set; }

        /// <summary>
        /// Points at a product without owning it: clearing it leaves the product stored, and a
        /// stored product it names cannot be removed.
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

        [DataField]
        protected decimal _price;

        [DataField]
        protected bool _available;

        [DataField]
        protected DateTime _listed;

        [DataField]
        protected double _weight;

        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public virtual decimal Price
        {
            get { return _price; }
            set { _price = value; }
        }

        public virtual bool Available
        {
            get { return _available; }
            set { _available = value; }
        }

        public virtual DateTime Listed
        {
            get { return _listed; }
            set { _listed = value; }
        }

        public virtual double Weight
        {
            get { return _weight; }
            set { _weight = value; }
        }

        /// <summary>
        /// Points back at an order, which lets a fact keep that order's customer from being
        /// removed.
        /// </summary>
        [Aggregation]
        public virtual Order LastOrder { get; set; }

        /// <summary>
        /// Only this rule sets ThrowException; the customer's name rule leaves it at its default.
        /// </summary>
        [ValidationRule(ThrowException = true)]
        public virtual ValidationResult PriceIsNotNegative()
        {
            return Price < 0
                ? new ValidationResult(ValidationResultStates.Failure, "A price cannot be negative.")
                : new ValidationResult(ValidationResultStates.Success);
        }
    }

    [Identity("_id")]
    public class Address
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();

        /// <summary>
        /// Master of an Address held in Customer's single-valued Address composition.
        /// </summary>
        [MasterRef]
        public virtual Customer Customer { get; protected set; }
    }

    // A child without master reference.
    [Identity("_id")]
    public class Note
    {
        [DataField]
        protected Guid _id = Guid.NewGuid();
    }
}
