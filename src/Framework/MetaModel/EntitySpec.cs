/*
 * Builds the reflected model of one entity class. The constructor checks that the class can be
 * instantiated and overridden, reads all its instance properties, then sorts them into standard
 * properties, entity sync properties, master reference, aggregate links, composite links and
 * composite collections. It also finds the application context property, the identity and the
 * validation methods, and finally checks for entity syncs that share a target type. Rule breaches
 * are reported to the shared error manager and not thrown by this class; a step that finds an
 * ambiguity returns early and leaves its property null. EntitySyncs and Compositions are rebuilt
 * from the three link arrays on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;

namespace Zalsabex.ObjectLounge.Framework.MetaModel
{
    /// <summary>
    /// Contains specification and validation for an entity that has to be taken into account when a <see cref="Zalsabex.ObjectLounge.Framework.BaseConcerns.SchemaConcern"/> gets built.
    /// </summary>
    public class EntitySpec
    {
        /// <summary>
        /// Shared with every nested spec built here, so all faults of the model are reported in one
        /// place.
        /// </summary>
        private readonly ModelConfigurationErrorManager _errorManager;

        internal EntitySpec(Type classType, ModelConfigurationErrorManager errorManager, Type contextType)
        {
            _errorManager = errorManager;

            ClassType = classType;
            
            // Order matters: every Build step after BuildAllClassProperties reads
            // AllClassProperties, and the final duplicate check reads the three link arrays
            // through EntitySyncs, so it must run last.
            ValidateDefaultConstructor();
            ValidateTypeAccessible();
            BuildAllClassProperties();
            BuildStandardProperties();
            BuildEntitySyncs();
            BuildMasterRef();
            BuildAggregateLinks();
            BuildCompositeLinks();
            BuildCompositeCollections();
            BuildApplicationContext(contextType);
            BuildEntityID();
            BuildValidationMethodSpecs();

            // Runs only after all three link lists are set, since Cast on a null list would throw.
            ValidateMoreThanOneEquivalentEntitySync();
        }

        /// <summary>
        /// The type of entity.
        /// </summary>
        public Type ClassType { get; private set; }
        
        /// <summary>
        /// List of all properties of the entity.
        /// </summary>
        public IEnumerable<PropertyInfo> AllClassProperties { get; private set; }

        /// <summary>
        /// List of all properties whose type is not EntitySync.
        /// </summary>
        public IEnumerable<PropertyInfo> StandardEntityProperties { get; private set; }

        /// <summary>
        /// List of all properties whose type is EntitySync.
        /// </summary>
        public IEnumerable<PropertyInfo> EntitySyncProperties { get; private set; }

        /// <summary>
        /// True if the entity is a root entity of the model.
        /// </summary>
        public bool IsRoot { get; set; }

        /// <summary>
        /// The Master of the entity unless it is a root entity.
        /// </summary>
        public MasterRefSpec MasterRef { get; private set; }

        /// <summary>
        /// List of all composite collections.
        /// </summary>
        public IEnumerable<CompositeCollectionSpec> CompositeCollections { get; private set; }

        /// <summary>
        /// List of all aggregate links.
        /// </summary>
        public IEnumerable<AggregateLinkSpec> AggregateLinks { get; private set; }

        /// <summary>
        /// List of all composite links.
        /// </summary>
        public IEnumerable<CompositeLinkSpec> CompositeLinks { get; private set; }

        /// <summary>
        /// List of all entity syncs (aggregate links, composite collections, composite links).
        /// </summary>
        public IEnumerable<EntitySyncSpec> EntitySyncs
        {
            get
            {
                // A fresh lazy sequence: composite collections first, then aggregate links, then
                // composite links.
                return CompositeCollections.Cast<EntitySyncSpec>().Concat(AggregateLinks.Cast<EntitySyncSpec>()).Concat(CompositeLinks.Cast<EntitySyncSpec>());
            }
        }
        
        /// <summary>
        /// List of all compositions (composite collections, composite links).
        /// </summary>
        public IEnumerable<EntitySyncSpec> Compositions
        {
            get
            {
                // Same as EntitySyncs without the aggregate links.
                return CompositeCollections.Cast<EntitySyncSpec>().Concat(CompositeLinks.Cast<EntitySyncSpec>());
            }
        }

        /// <summary>
        /// The property holding the context where this entity belongs to.
        /// </summary>
        public PropertyInfo ApplicationContextProperty { get; private set; }

        /// <summary>
        /// True if the entity has an ApplicationContext property.
        /// </summary>
        public bool HasApplicationContext
        {
            // Null when no property carries ApplicationContextAttribute or when more than one
            // does.
            get { return ApplicationContextProperty != null; }
        }

        /// <summary>
        /// Describes the EntityID of the entity.
        /// </summary>
        public EntityIDSpec EntityIDSpec { get; private set; }

        /// <summary>
        /// List of all methods which will be used to validate the entity.
        /// </summary>
        public IEnumerable<ValidationMethodSpec> ValidationMethodSpecs { get; private set; }

        /// <summary>
        /// List of all properties which are not calculated.
        /// </summary>
        public IEnumerable<string> UpdateTriggerPropertyNames { get; set; }

        /// <summary>
        /// True if the entity has an EntityID property.
        /// </summary>
        public bool HasEntityID
        {
            // Null when the class hierarchy has no IdentityAttribute.
            get { return this.EntityIDSpec != null; }
        }

        private void ValidateDefaultConstructor()
        {
            // Only a public parameterless constructor counts, because GetConstructor with
            // EmptyTypes looks only at public constructors.
            if (ClassType.GetConstructor(Type.EmptyTypes) == null)
            {
                _errorManager.ModelTypeHasNoDefaultCtor(ClassType);
            }
        }

        private void ValidateTypeAccessible()
        {
            // A sealed or non-public class gets a separate report for each check, so one class can
            // be reported twice.
            if (ClassType.IsSealed)
            {
                _errorManager.ModelTypeIsSealed(ClassType);
            }

            if (ClassType.IsNotPublic)
            {
                _errorManager.ModelTypeIsNotPublic(ClassType);
            }
        }

        private void ValidateMoreThanOneEquivalentEntitySync()
        {
            // Groups all entity syncs by target type; each type that appears more than once is
            // reported once.
            var equiEntitySyncs = from it in EntitySyncs
                                  group it by it.EntityType
                                      into g
                                      where g.Count() > 1
                                      select g;

            foreach (var equiEntSync in equiEntitySyncs)
            {
                _errorManager.MoreThanOneEquivalentEntitySyncInOneEntity(ClassType, equiEntSync.Key);
            }
        }

        private void BuildAllClassProperties()
        {
            // Includes private and protected instance properties, plus inherited non-private ones.
            AllClassProperties = ClassType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var pi in AllClassProperties)
            {
                // The true argument also returns non-public accessors, so private getters and
                // setters must be virtual too.
                var getMethod = pi.GetGetMethod(true);

                if (getMethod != null)
                {
                    // A property whose getter and setter are both non-virtual gets two reports,
                    // one per accessor.
                    if (!getMethod.IsVirtual)
                    {
                        _errorManager.PropertyIsNotVirtualOrProtected(pi, ClassType, true);
                    }
                }

                var setMethod = pi.GetSetMethod(true);

                if (setMethod != null)
                {
                    if (!setMethod.IsVirtual)
                    {
                        _errorManager.PropertyIsNotVirtualOrProtected(pi, ClassType, false);
                    }
                }
            }
        }

        private void BuildStandardProperties()
        {
            // Standard properties are those with no ApplicationContextAttribute, no attribute
            // derived from EntitySyncAttribute (such as AggregationAttribute) and a type that is
            // not an EntitySync type.
            StandardEntityProperties = AllClassProperties
                .Where(it => !it.GetCustomAttributes(typeof(ApplicationContextAttribute), false).Any())
                .Where(it => !it.GetCustomAttributes(typeof(EntitySyncAttribute), false).Any())
                .Where(it => !it.PropertyType.IsType(typeof(EntitySync), true))
                .ToArray();
        }

        private void BuildEntitySyncs()
        {
            // Selected by property type only, unlike the link lists below, which are selected by
            // attribute.
            EntitySyncProperties = AllClassProperties.Where(pi => pi.PropertyType.IsType(typeof(EntitySync), true)).ToArray();

            foreach (var pi in EntitySyncProperties)
            {
                // A write-only EntitySync property gets a report.
                if (pi.GetGetMethod(true) == null)
                {
                    _errorManager.EntitySyncPropertyHasNoGetMethod(ClassType, pi);
                }
            }
        }

        private void BuildMasterRef()
        {
            var masterRefs = AllClassProperties.Where(it => it.GetCustomAttributes(typeof(MasterRefAttribute), false).Any());

            // With two or more master references, MasterRef stays null after the report.
            if (masterRefs.Count() > 1)
            {
                _errorManager.MoreThanOneMasterRef(ClassType);

                return;
            }

            var masterRef = masterRefs.FirstOrDefault();

            if (masterRef != null)
            {
                MasterRef = new MasterRefSpec(ClassType, masterRef, _errorManager);
            }
            else
            {
                // No master reference found: a spec is still built without a property, so
                // MasterRef is non-null whenever there is at most one.
                MasterRef = new MasterRefSpec(ClassType, _errorManager);
            }
        }

        private void BuildAggregateLinks()
        {
            // Single() is safe here because AggregationAttribute does not allow multiple uses on
            // one property.
            AggregateLinks = AllClassProperties
                .Where(it => it.GetCustomAttributes(typeof(AggregationAttribute), false).Any())
                .Select(it => new AggregateLinkSpec(ClassType, (AggregationAttribute)it.GetCustomAttributes(typeof(AggregationAttribute), false).Single(), it, _errorManager))
                .ToArray();

            // Example: two aggregate properties whose target type is Customer give one
            // AggregationRedundant report for Customer; the same pair is reported again by the
            // combined check at the end of the constructor.
            var equiAggLinks = from it in AggregateLinks
                               group it by it.EntityType
                               into g
                               where g.Count() > 1
                               select g;

            foreach (var equiAggLink in equiAggLinks)
            {
                _errorManager.AggregationRedundant(ClassType, equiAggLink.Key);
            }
        }

        private void BuildCompositeLinks()
        {
            // IsCollection splits properties marked with CompositionAttribute: non-collection
            // types become composite links, and collection types become composite collections
            // below, so each such property lands in exactly one list.
            CompositeLinks = AllClassProperties
                .Where(it => !it.PropertyType.IsCollection())
                .Where(it => it.GetCustomAttributes(typeof(CompositionAttribute), false).Any())
                .Select(it => new CompositeLinkSpec(ClassType, (CompositionAttribute)it.GetCustomAttributes(typeof(CompositionAttribute), false).Single(), it, _errorManager))
                .ToArray();
        }

        private void BuildCompositeCollections()
        {
            CompositeCollections = AllClassProperties
                .Where(it => it.PropertyType.IsCollection())
                .Where(it => it.GetCustomAttributes(typeof(CompositionAttribute), false).Any())
                .Select(it => new CompositeCollectionSpec(ClassType, (CompositionAttribute)it.GetCustomAttributes(typeof(CompositionAttribute), false).Single(), it, _errorManager))
                .ToArray();
        }

        private void BuildApplicationContext(Type contextType)
        {
            var appContextProps = AllClassProperties.Where(it => it.GetCustomAttributes(typeof(ApplicationContextAttribute), false).Any());

            // With more than one such property, ApplicationContextProperty stays null, so
            // HasApplicationContext is false.
            if (appContextProps.Count() > 1)
            {
                _errorManager.MoreThanOneApplicationContextProperty(ClassType);

                return;
            }

            ApplicationContextProperty = appContextProps.FirstOrDefault();

            if (ApplicationContextProperty != null)
            {
                // The property type must match the context type passed in; a mismatch is only
                // reported and the property is kept.
                if (!ApplicationContextProperty.PropertyType.IsType(contextType, false))
                {
                    _errorManager.ApplicationContextTypeMismatch(ClassType, contextType, ApplicationContextProperty.PropertyType);
                }
            }
        }        
        
        private void BuildEntityID()
        {
            // Searched on the class and then its base classes; the first level that has one wins.
            var identityAttribute = this.FindAttribute<IdentityAttribute>(ClassType);

            if (identityAttribute == null)
            {
                _errorManager.EntityIDUndefined(ClassType);

                return;
            }

            // The spec receives only the field name from the attribute.
            this.EntityIDSpec = new EntityIDSpec(ClassType, identityAttribute.FieldName, _errorManager);
        }

        private void BuildValidationMethodSpecs()
        {
            // Scans instance methods of any visibility; private methods declared in base classes
            // are not returned by GetMethods, so they are never picked up.
            ValidationMethodSpecs = ClassType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(it => new
                                  {
                                      MethodInfo = it,
                                      ValidationRuleAttribute = (ValidationRuleAttribute) it.GetCustomAttributes(typeof (ValidationRuleAttribute), true).SingleOrDefault()
                                  })
                .Where(it => it.ValidationRuleAttribute != null)
                .Select(it => new ValidationMethodSpec(ClassType, it.ValidationRuleAttribute, it.MethodInfo, _errorManager))
                .ToArray();
        }

        /// <summary>
        /// Recursion up BaseType also finds attributes not marked as inherited; the search stops at
        /// the first type that has one and returns null when no type up to the hierarchy's root has
        /// one.
        /// </summary>
        private T FindAttribute<T>(Type type) where T : Attribute
        {
            // SingleOrDefault throws if one type yields more than one matching attribute.
            var attr = type.GetCustomAttributes(typeof(T), true).Cast<T>().SingleOrDefault();

            if (attr == null && type.BaseType != null)
            {
                return FindAttribute<T>(type.BaseType);
            }

            return attr;
        }
    }
}
