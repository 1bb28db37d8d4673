/*
 * Checks that Start examines the model reflected from the application context and throws one
 * ModelConfigurationException whose message names each of the errors that the facts look for, not
 * just the first one found. The error-laden context and entity types are declared below, mostly
 * one error per type, so each expected phrase points at a single cause. A context with no errors
 * starts and gets its collection, and a last fact checks the IsType extension when generic
 * arguments are ignored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xunit;
using Zalsabex.ObjectLounge.Framework;

namespace Zalsabex.ObjectLounge.Tests
{
    public class ModelTests
    {
        [Fact]
        public void StartNamesEveryFaultOfTheModelAndAMendedModelStarts()
        {
            var engine = EngineFactory.CreateEngine(new RecordingSyncProvider(), new FaultyContext());

            // A single Start call gathers all four errors: a sealed type, a non-virtual property,
            // a missing IdentityAttribute, and a type held by two collections.
            var exception = Assert.Throws<ModelConfigurationException>(() => engine.Start());

            Assert.Contains("'SealedEntity' is sealed", exception.Message);
            Assert.Contains("'Name' of 'NonVirtualEntity' is not virtual", exception.Message);
            Assert.Contains("'NoIdentityEntity' has no IdentityAttribute", exception.Message);
            Assert.Contains("'NoIdentityEntity' is registered by more than one entity collection", exception.Message);

            var mended = EngineFactory.CreateEngine(new RecordingSyncProvider(), new MendedContext());
            mended.Start();
            // After a successful Start the context's collection property has been set.
            Assert.NotNull(mended.ApplicationContext.Entities);
        }

        [Fact]
        public void SpecsReportTheirFaults()
        {
            var engine = EngineFactory.CreateEngine(new RecordingSyncProvider(), new BrokenSpecsContext());

            var message = Assert.Throws<ModelConfigurationException>(() => engine.Start()).Message;

            // An EntityCollection property must be a generic type with one type argument;
            // ArrayList has none, so the message reports 0.
            Assert.Contains("'Plain' of 'BrokenSpecsContext' must have exactly one generic type argument, but it has 0", message);
            Assert.Contains("'AbstractEntity' is abstract", message);
            Assert.Contains("'NoDefaultCtorEntity' has no public parameterless constructor", message);
            Assert.Contains("'HiddenEntity' is not public", message);
            // TwoAggregationsEntity appears in two checks, since two aggregations to the same type
            // also count as two links to it.
            Assert.Contains("'TwoMastersEntity' has more than one property marked with MasterRefAttribute", message);
            Assert.Contains("'TwoAggregationsEntity' has more than one aggregation to 'MendedEntity'", message);
            Assert.Contains("'TwoAggregationsEntity' has more than one link or composition to 'MendedEntity'", message);
            Assert.Contains("'Children' of 'NoSetterEntity' holding 'MendedEntity' has no setter", message);
            Assert.Contains("'WrongContextEntity' is of type 'MendedContext', but the application context is of type 'BrokenSpecsContext'", message);
            Assert.Contains("'TwoContextsEntity' has more than one property marked with ApplicationContextAttribute", message);
            // An Identity that names a field the type lacks is reported; only the start of that
            // message is matched.
            Assert.Contains("'_missing' named by 'MissingIdentityFieldEntity'", message);
        }

        [Fact]
        public void IgnoringGenericsMatchesAGenericBaseClass()
        {
            // With generics ignored, ObservableCollection<int> counts as a Collection<string>
            // because its base class is Collection<int>, whatever the type argument.
            Assert.True(typeof(ObservableCollection<int>).IsType(typeof(Collection<string>), true));
        }
    }

    /// <summary>
    /// NoIdentityEntity is listed twice so that, besides lacking an identity, it is also held by
    /// more than one collection.
    /// </summary>
    public class FaultyContext
    {
        [EntityCollection]
        public ICollection<SealedEntity> Sealed { get; set; }

        [EntityCollection]
        public ICollection<NonVirtualEntity> NonVirtual { get; set; }

        [EntityCollection]
        public ICollection<NoIdentityEntity> NoIdentity { get; set; }

        [EntityCollection]
        public ICollection<NoIdentityEntity> NoIdentityAgain { get; set; }
    }

    [Identity("_id")]
    public sealed class SealedEntity
    {
        public System.Guid _id;
    }

    [Identity("_id")]
    public class NonVirtualEntity
    {
        public System.Guid _id;

        /// <summary>
        /// Not virtual, which Start reports for NonVirtualEntity.
        /// </summary>
        public string Name { get; set; }
    }

    public class NoIdentityEntity
    {
    }

    /// <summary>
    /// A context whose single entity type Start accepts, used to show that the model starts once
    /// the errors are gone.
    /// </summary>
    public class MendedContext
    {
        [EntityCollection]
        public ICollection<MendedEntity> Entities { get; set; }
    }

    [Identity("_id")]
    public class MendedEntity
    {
        public System.Guid _id;

        public virtual string Name { get; set; }
    }

    public class BrokenSpecsContext
    {
        [EntityCollection]
        public ArrayList Plain { get; set; }

        [EntityCollection]
        public ICollection<AbstractEntity> Abstract { get; set; }

        [EntityCollection]
        public ICollection<NoDefaultCtorEntity> NoDefaultCtor { get; set; }

        /// <summary>
        /// The property and its entity type are both internal; the expected message reports
        /// HiddenEntity as not public.
        /// </summary>
        [EntityCollection]
        internal ICollection<HiddenEntity> Hidden { get; set; }

        [EntityCollection]
        public ICollection<TwoMastersEntity> TwoMasters { get; set; }

        [EntityCollection]
        public ICollection<TwoAggregationsEntity> TwoAggregations { get; set; }

        [EntityCollection]
        public ICollection<NoSetterEntity> NoSetter { get; set; }

        [EntityCollection]
        public ICollection<WrongContextEntity> WrongContext { get; set; }

        [EntityCollection]
        public ICollection<TwoContextsEntity> TwoContexts { get; set; }

        [EntityCollection]
        public ICollection<MissingIdentityFieldEntity> MissingIdentityField { get; set; }
    }

    [Identity("_id")]
    public abstract class AbstractEntity
    {
        public System.Guid _id;
    }

    [Identity("_id")]
    public class NoDefaultCtorEntity
    {
        public System.Guid _id;

        /// <summary>
        /// The only constructor takes an argument, so there is no public parameterless constructor.
        /// </summary>
        public NoDefaultCtorEntity(int value) { }
    }

    [Identity("_id")]
    internal class HiddenEntity
    {
        public System.Guid _id = System.Guid.Empty;
    }

    [Identity("_id")]
    public class TwoMastersEntity
    {
        public System.Guid _id;

        [MasterRef]
        public virtual MendedEntity First { get; protected set; }

        [MasterRef]
        public virtual MendedEntity Second { get; protected set; }
    }

    [Identity("_id")]
    public class TwoAggregationsEntity
    {
        public System.Guid _id;

        [Aggregation]
        public virtual MendedEntity First { get; set; }

        [Aggregation]
        public virtual MendedEntity Second { get; set; }
    }

    [Identity("_id")]
    public class NoSetterEntity
    {
        public System.Guid _id;

        [Composition]
        public virtual ICollection<MendedEntity> Children { get { return null; } }
    }

    [Identity("_id")]
    public class WrongContextEntity
    {
        public System.Guid _id;

        /// <summary>
        /// Its type differs from BrokenSpecsContext, the context this engine is built with.
        /// </summary>
        [ApplicationContext]
        public virtual MendedContext Context { get; set; }
    }

    [Identity("_id")]
    public class TwoContextsEntity
    {
        public System.Guid _id;

        [ApplicationContext]
        public virtual BrokenSpecsContext Context { get; set; }

        [ApplicationContext]
        public virtual BrokenSpecsContext SameContext { get; set; }
    }

    /// <summary>
    /// Names _missing although the key field is _id.
    /// </summary>
    [Identity("_missing")]
    public class MissingIdentityFieldEntity
    {
        public System.Guid _id;
    }
}
