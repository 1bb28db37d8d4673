/*
 * Factory methods that build the exceptions the framework raises, each with a message naming the
 * entities, types, fields or states involved. They return the exception instead of throwing it, so
 * callers write "throw Error.X(...)", as the aggregate strategy does. Entity arguments go through
 * one shared formatter, so every entity appears in messages the same way. The nested enum names
 * the state operation reported by the two entity-state factories.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;

namespace Zalsabex.ObjectLounge.Framework.BaseConcerns
{
    internal static class Error
    {
        /// <summary>
        /// Formats an entity as its ToString text followed by its runtime type name in parentheses.
        /// </summary>
        private static string GetObjectDescription(object entity)
        {
            // Example: an Order instance whose ToString returns "42" gives "42(Order)"; null gives
            // "UNDEFINED(UNDEFINED)".
            var idString = entity != null ? entity.ToString() : "UNDEFINED";

            var typeName = entity != null ? entity.GetType().Name : "UNDEFINED";

            return idString + "(" + typeName + ")";
        }

        /// <summary>
        /// Raised when a master that will be stored tries to link a child that will not be stored;
        /// both sides are named.
        /// </summary>
        public static StateException AggregationSlaveNotInDB(object master, object child)
        {
            return new StateException("Cannot create link between '" + GetObjectDescription(master) + "' and '" + GetObjectDescription(child) + "'.");
        }

        /// <summary>
        /// The operation and the current state are concatenated as enum names, for example
        /// "Insert".
        /// </summary>
        public static InvalidOperationException InvalidEntityStateOperation(object entity, EntityStateOperation operation,
                                                                            SynchronizationOperation currentState)
        {
            return new InvalidOperationException("Cannot perform the operation '" + operation + "' of the entity '" + GetObjectDescription(entity) + "' because it is currently in state '" + currentState + "'.");
        }

        /// <summary>
        /// Same message pattern as the method above, but returned as NotImplementedException for a
        /// state value with no handling.
        /// </summary>
        public static NotImplementedException EntityStateUnknown(object entity, EntityStateOperation operation,
                                                                 SynchronizationOperation currentState)
        {
            return new NotImplementedException("Cannot perform the operation '" + operation + "' of the entity '" + GetObjectDescription(entity) + "' because the currently state '" + currentState + "' is unknown.");
        }

        public static InvalidOperationException EntityTypeNotRegistered(Type type)
        {
            // The hint names the attribute class by its full type name, including the "Attribute"
            // suffix.
            return new InvalidOperationException("There was an attempt to access an entity of type '" + type.Name + "', but it is not registered as an entity type. To register it, create a list in your application context and mark it with " + typeof(EntityCollectionAttribute).Name + ".");
        }

        public static InvalidOperationException CollectionElementInconsistent(object master, object child, bool isAdding)
        {
            // The flag switches both the verb and the reason: true reports that the child is
            // already contained, false that it is missing.
            return new InvalidOperationException((isAdding ? "Adding" : "Removing") + " the elemenmt '" + GetObjectDescription(child) + "' to the collection of the master '" + GetObjectDescription(master) + "' failed because the collection " + (isAdding ? "already contains" : "does not contain") + " the child.");
        }
        
        /// <summary>
        /// Lists every compiler error from the results, each on its own line after the heading.
        /// </summary>
        public static ModelConfigurationException ProxyCompilation(CompilerResults results)
        {
            string message = "Error in generating an entity proxy: ";

            foreach (CompilerError error in results.Errors)
            {
                // CRLF is prepended, so the heading stays on the first line and each error starts
                // a new one.
                message += "\r\n" + error.ToString();
            }

            return new ModelConfigurationException(message);
        }

        /// <summary>
        /// Joins all collected faults with CRLF under one heading; with no faults the message is
        /// just the heading and a trailing line break.
        /// </summary>
        public static ModelConfigurationException ModelConfigurationInvalid(IEnumerable<string> faults)
        {
            return new ModelConfigurationException("The model is not valid:\r\n" + string.Join("\r\n", faults));
        }

        /// <summary>
        /// Reports the type name read from storage next to the name of the type being loaded.
        /// </summary>
        public static InvalidOperationException ListLoadTypeMismatch(string typeNameInList, Type typeToLoad)
        {
            return new InvalidOperationException("Could not load the type '" + typeToLoad.Name + "' from the filesystem because the stored type does not match ('" + typeNameInList + "').");
        }

        public static InvalidOperationException ListLoadFieldMismatch(string fieldNameInList, Type typeToLoad)
        {
            return new InvalidOperationException("Could not load the type '" + typeToLoad.Name + "' from the filesystem because the stored field '" + fieldNameInList + "' is not a member of that type.");
        }

        /// <summary>
        /// Names the field, its declaring type and its field type, so the type that cannot be
        /// stored is visible in the message.
        /// </summary>
        public static NotSupportedException DataFieldTypeNotSupported(FieldInfo field)
        {
            return new NotSupportedException("The data field '" + field.Name + "' of the type '" + field.DeclaringType.Name + "' is of the type '" + field.FieldType.Name + "', which cannot be stored.");
        }

        public static ModelConfigurationException EntitySyncNull(PropertyInfo entitySyncProperty)
        {
            return new ModelConfigurationException("The property '" + entitySyncProperty.Name + "' of the type '" + entitySyncProperty.DeclaringType.Name + "' is null. Try to instanciate it in the entity class constructor.");
        }

        /// <summary>
        /// Raised when an entity is not a generated proxy; the message points to the proxy
        /// generator and the context's CreateInstance.
        /// </summary>
        public static StateException ProxyExpected(object entity)
        {
            return new StateException("There was an attempt to perform an operation with the object '" + GetObjectDescription(entity) + "' which does not implement the IProxy interface. Try using the proxy generator or the CreateInstance factory method of the context to create new entities.");
        }

        /// <summary>
        /// Context lifecycle errors: one for starting twice, one for use before Start.
        /// </summary>
        public static InvalidOperationException ContextAlreadyStarted()
        {
            return new InvalidOperationException("This context is already started.");
        }

        public static InvalidOperationException ContextNotStarted()
        {
            return new InvalidOperationException("This context is not started yet. Use the 'Start' method of the entity context.");
        }
 
        /// <summary>
        /// Transaction guards for the current thread: a transaction is already running, none is
        /// running, or it has already committed or rolled back.
        /// </summary>
        public static InvalidOperationException TransactionRunning()
        {
            return new InvalidOperationException("Cannot perform the operation because there is a transaction running for the current thread.");
        }

        public static InvalidOperationException TransactionNotRunning()
        {
            return new InvalidOperationException("Cannot perform the operation because there is no transaction running for the current thread.");
        }

        public static InvalidOperationException NoTransactionRunning()
        {
            return new InvalidOperationException("Cannot perform the operation because there is no transaction running for the current thread.");
        }
        
        public static InvalidOperationException TransactionCommitted()
        {
            return new InvalidOperationException("Cannot perform the operation because the transaction because it is committed.");
        }

        public static InvalidOperationException TransactionRolledBack()
        {
            return new InvalidOperationException("Cannot perform the operation because the transaction because it is rolled back.");
        }

        public static InvalidOperationException ValidationRuleBroken(string ruleKey, string message)
        {
            return new InvalidOperationException("The validation rule '" + ruleKey + "' is broken: " + message);
        }

        public static InvalidOperationException EntityAlreadyInserted(object entity)
        {
            return new InvalidOperationException("Cannot insert the entity '" + GetObjectDescription(entity) + "' because it is already inserted.");
        }

        /// <summary>
        /// Explicit values 0 to 2; messages show the member name, not the number.
        /// </summary>
        public enum EntityStateOperation
        {
            Update = 0,
            Insert = 1,
            Delete = 2
        }
    }
}
