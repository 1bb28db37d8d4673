/*
 * Tests the validation concern on shop entities. Broken rules are computed on creation and
 * recomputed after each committed change, with PropertyChanged raised for IsValid. The transaction
 * manager's ValidationTransactionService keeps each invalid object with its broken rules until
 * Reset. A rule marked to throw makes the whole transaction fail and roll back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace Zalsabex.ObjectLounge.Tests
{
    public class ValidationTests
    {
        [Fact]
        public void RulesRerunOnEachChange()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var customer = shop.Engine.CreateInstance<Customer>();
            var validation = ((IValidationConcern)customer).ValidationConcern;
            var changed = new List<string>();
            validation.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // A newly created customer has no name, so exactly one rule, NameIsSet, is broken
            // before any transaction runs.
            Assert.False(validation.IsValid);
            var brokenRule = validation.BrokenRules.Single();
            Assert.Equal("Customer.NameIsSet", brokenRule.Key);
            Assert.Equal("A customer needs a name.", brokenRule.Message);

            shop.Transactions.ExecuteTransaction(() => customer.Name = "Ann");

            Assert.True(validation.IsValid);
            Assert.Empty(validation.BrokenRules);
            Assert.Contains("IsValid", changed);
            // Once the customer is valid, the service also drops it from its invalid objects.
            Assert.False(shop.Transactions.ValidationTransactionService.InvalidObjects.ContainsKey((IValidationConcern)customer));
        }

        [Fact]
        public void InvalidObjectsHoldsTheInvalidUntilReset()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var service = shop.Transactions.ValidationTransactionService;
            var ann = shop.Engine.CreateInstance<Customer>();
            var bob = shop.Engine.CreateInstance<Customer>();
            var product = shop.Engine.CreateInstance<Product>();

            Assert.Equal(new[] { "Customer.NameIsSet" }, service.InvalidObjects[(IValidationConcern)ann].Select(it => it.Key));
            Assert.True(service.InvalidObjects.ContainsKey((IValidationConcern)bob));
            // A product has no broken rule right after creation, so it is not listed.
            Assert.False(service.InvalidObjects.ContainsKey((IValidationConcern)product));

            // Reset empties the list even though no entity has become valid.
            service.Reset();

            Assert.Empty(service.InvalidObjects);
        }

        [Fact]
        public void ARuleMarkedThrowExceptionThrowsWhenItFails()
        {
            var shop = new ShopEngine(new RecordingSyncProvider());
            var product = shop.AddProduct("Chair");

            // A negative price breaks a rule that throws. The message carries the rule's key and
            // text, and the price stays at its committed value of 0.
            var exception = Assert.Throws<InvalidOperationException>(() => shop.Transactions.ExecuteTransaction(() => product.Price = -1));

            Assert.Contains("Product.PriceIsNotNegative", exception.Message);
            Assert.Contains("A price cannot be negative.", exception.Message);
            Assert.Equal(0, product.Price);
        }
    }
}
