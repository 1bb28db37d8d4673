/*
 * Builds one runtime subclass per registered entity class, compiles all of them into a single
 * in-memory assembly, and hands out proxy instances of those subclasses. The constructor drives
 * the work: GenerateAssembly calls AssembleNewType for each entity spec, and the helper methods
 * add members and constructor statements to the type under construction through shared scratch
 * fields. Each intercepted property is rewritten so that reads first ask the transaction
 * dispatcher for a committed value, and writes pass a delegate, the property name, the new value
 * and the old value to the dispatcher instead of writing directly. The generated source is
 * compiled with CodeDom against every loaded assembly. CreateProxy then pairs a new
 * TransactionDispatcher with an instance of the matching generated type.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;
using Zalsabex.ObjectLounge.Framework.Transactions;
using Zalsabex.ObjectLounge.Framework.Validation;

namespace Zalsabex.ObjectLounge.Framework.Proxy
{
  /// <summary>
  /// Does all code generation and compilation inside its constructor, so a constructed instance
  /// always holds a compiled proxy assembly.
  /// </summary>
  public class ProxyGenerator
  {
    private readonly ModelSpec _modelSpec;
    private readonly TransactionManager _transactionManager;

    /// <summary>
    /// Scratch state for the one type being assembled; AssembleNewType replaces these objects for
    /// each entity, and the helper methods read them, so helpers are only valid while a type is
    /// being built.
    /// </summary>
    private CodeTypeDeclaration _newTypeDeclaration;
    private CodeConstructor _constructor;
    /// <summary>
    /// Points to the generated `_transactionDispatcher` field; nearly every generated statement
    /// goes through it.
    /// </summary>
    private CodeFieldReferenceExpression _transactionDispatcherFieldReferenceExpression;
    /// <summary>
    /// The four concern references are generated as `((IProxy)this).&lt;ConcernName&gt;` and are
    /// only set once AddConcern has run for the current type.
    /// </summary>
    private CodePropertyReferenceExpression _changeTrackingConcernPropertyReferenceExpression;
    private CodePropertyReferenceExpression _keyManagementConcernPropertyReferenceExpression;
    private CodePropertyReferenceExpression _navigationConcernPropertyReferenceExpression;
    private CodePropertyReferenceExpression _validationConcernPropertyReferenceExpression;

    public ProxyGenerator(ModelSpec modelSpec, TransactionManager transactionManager)
    {
      // Both fields are set before GenerateAssembly runs, because type assembly reads the model
      // spec.
      _modelSpec = modelSpec;
      _transactionManager = transactionManager;

      this.DynamicProxyAssembly = this.GenerateAssembly();

      foreach (var it in _modelSpec.EntitySpecs.Values)
      {
        // Single throws if no generated type, or more than one, has this entity class as its
        // direct base.
        var dynProxyType = DynamicProxyAssembly.GetTypes().Single(it2 => it2.BaseType == it.ClassType);
        // Records every instance property name on the proxy type except those whose type is
        // EntitySync or derives from it, so link and collection holders are left out of the update
        // triggers.
        it.UpdateTriggerPropertyNames = dynProxyType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(it2 => it2.PropertyType != typeof(EntitySync))
            .Where(it2 => it2.PropertyType.IsSubclassOf(typeof(EntitySync)) == false)
            .Select(it2 => it2.Name)
            .ToArray();
      }
    }

    public Assembly DynamicProxyAssembly { get; private set; }


    public IProxy CreateProxy(Type type, SynchronizationOperation initialSynchronizationOperation, bool triggerValidationRules)
    {
      // Finds the generated type by direct base type; for example, asking for Order finds
      // Order_proxy, and a class that was never registered yields null.
      var dynType = DynamicProxyAssembly.GetTypes().FirstOrDefault(it => it.BaseType == type);

      if (dynType == null)
      {
        throw Error.EntityTypeNotRegistered(type);
      }

      // Each proxy gets its own dispatcher, built with the requested initial synchronization
      // operation and validation flag.
      var transactionDispatcher = new TransactionDispatcher(_modelSpec, initialSynchronizationOperation, _transactionManager, type, triggerValidationRules);

      // Runs the generated constructor, whose only parameter is the dispatcher; every constructor
      // statement executes here.
      var proxy = (IProxy)Activator.CreateInstance(dynType, transactionDispatcher);

      // Parent is assigned only after the constructor returns, so nothing in the generated
      // constructor can see it yet.
      transactionDispatcher.Parent = proxy;

      return proxy;
    }

    /// <summary>
    /// Produces a class named after the entity, such as Customer_proxy, that derives from the
    /// entity class and implements IProxy. The order matters: the dispatcher field and its
    /// constructor assignment come first, and the concern properties are created next, because
    /// later steps emit constructor statements that use both references. EndInitialize is added
    /// last, so it runs only after all link, collection, ID and validation setup in the
    /// constructor.
    /// </summary>
    private void AssembleNewType(EntitySpec entitySpec)
    {
      _newTypeDeclaration = new CodeTypeDeclaration(entitySpec.ClassType.Name + "_proxy");
      _newTypeDeclaration.IsClass = true;
      _newTypeDeclaration.BaseTypes.Add(entitySpec.ClassType);
      _newTypeDeclaration.BaseTypes.Add(typeof(IProxy));

      // The generated constructor's statements build up as each later step appends to it, so the
      // order of calls below is the order of execution at run time.
      _constructor = new CodeConstructor();
      _constructor.Attributes = MemberAttributes.Public;
      _newTypeDeclaration.Members.Add(_constructor);

      AddTransactionDispatcher();

      CodeMemberMethod initializeMethod = new CodeMemberMethod();
      initializeMethod.Name = "Initialize";
      initializeMethod.Attributes = MemberAttributes.Public;
      // Implemented explicitly as IProxy.Initialize and only forwards to the dispatcher's
      // Initialize.
      initializeMethod.PrivateImplementationType = new CodeTypeReference(typeof(IProxy));

      initializeMethod.Statements.Add(
          new CodeMethodInvokeExpression(_transactionDispatcherFieldReferenceExpression, "Initialize"));

      _newTypeDeclaration.Members.Add(initializeMethod);

      string delegateVarName = "del";
      string propertyNameParamName = "propertyName";
      string newValueParamName = "newValue";
      string oldValueParamName = "oldValue";
      // The explicit ExecuteListOperation forwards its four arguments unchanged to the
      // dispatcher's ExecutePropertySetter, the same call that intercepted property setters make.
      CodeMemberMethod executeListOperationMethod = new CodeMemberMethod();
      executeListOperationMethod.Name = "ExecuteListOperation";
      executeListOperationMethod.PrivateImplementationType = new CodeTypeReference(typeof(ITransactionCollectionHandler));
      executeListOperationMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(System.Action), delegateVarName));
      executeListOperationMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), propertyNameParamName));
      executeListOperationMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), newValueParamName));
      executeListOperationMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), oldValueParamName));
      executeListOperationMethod.Statements.Add(new CodeMethodInvokeExpression(
          _transactionDispatcherFieldReferenceExpression,
          "ExecutePropertySetter",
          new CodeVariableReferenceExpression(delegateVarName),
          new CodeVariableReferenceExpression(propertyNameParamName),
          new CodeVariableReferenceExpression(newValueParamName),
          new CodeVariableReferenceExpression(oldValueParamName)));

      _newTypeDeclaration.Members.Add(executeListOperationMethod);

      string valueVarName = "value";
      // The explicit TryGetCommittedValue returns the dispatcher's result and passes the out
      // parameter straight through.
      CodeMemberMethod tryGetCommittedValueMethod = new CodeMemberMethod();
      tryGetCommittedValueMethod.Name = "TryGetCommittedValue";
      tryGetCommittedValueMethod.PrivateImplementationType = new CodeTypeReference(typeof(ITransactionCollectionHandler));
      tryGetCommittedValueMethod.ReturnType = new CodeTypeReference(typeof(bool));
      tryGetCommittedValueMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), propertyNameParamName));
      tryGetCommittedValueMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), valueVarName) { Direction = FieldDirection.Out });
      tryGetCommittedValueMethod.Statements.Add(new CodeMethodReturnStatement(
          new CodeMethodInvokeExpression(_transactionDispatcherFieldReferenceExpression, "TryGetCommittedValue",
              new CodeVariableReferenceExpression(propertyNameParamName),
              new CodeDirectionExpression(FieldDirection.Out, new CodeVariableReferenceExpression(valueVarName)))));

      _newTypeDeclaration.Members.Add(tryGetCommittedValueMethod);


      string restoreValueMethodParamName = "restoreValueMethod";
      // The explicit RegisterRollbackAction forwards a property name and a restore delegate to the
      // dispatcher.
      CodeMemberMethod registerRollbackActionMethod = new CodeMemberMethod();
      registerRollbackActionMethod.Name = "RegisterRollbackAction";
      registerRollbackActionMethod.PrivateImplementationType = new CodeTypeReference(typeof(ITransactionCollectionHandler));
      registerRollbackActionMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), propertyNameParamName));
      registerRollbackActionMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(Action<object>), restoreValueMethodParamName));
      registerRollbackActionMethod.Statements.Add(new CodeMethodInvokeExpression(
          _transactionDispatcherFieldReferenceExpression,
          "RegisterRollbackAction",
          new CodeVariableReferenceExpression(propertyNameParamName),
          new CodeVariableReferenceExpression(restoreValueMethodParamName)));

      _newTypeDeclaration.Members.Add(registerRollbackActionMethod);


      // The three unit-of-work concerns and the validation concern become public properties that
      // cast the dispatcher's GetConcern result to the concern type.
      _navigationConcernPropertyReferenceExpression = AddConcern("NavigationConcern", typeof(NavigationConcern), typeof(IUnitOfWorkConcern));
      _changeTrackingConcernPropertyReferenceExpression = AddConcern("ChangeTrackingConcern", typeof(ChangeTrackingConcern), typeof(IUnitOfWorkConcern));
      _keyManagementConcernPropertyReferenceExpression = AddConcern("KeyManagementConcern", typeof(KeyManagementConcern), typeof(IUnitOfWorkConcern));
      _validationConcernPropertyReferenceExpression = AddConcern("ValidationConcern", typeof(ValidationConcern), typeof(IValidationConcern));

      // The entity ID is handled before the other members, so the key management concern gets its
      // getter method early in the constructor.
      if (entitySpec.HasEntityID)
      {
        ProcessEntityIDProperty(entitySpec.EntityIDSpec);
      }

      foreach (var validationMethodInfo in entitySpec.ValidationMethodSpecs)
      {
        ProcessValidationMethods(validationMethodInfo);
      }

      foreach (var pi in entitySpec.StandardEntityProperties)
      {
        ProcessStandardProperties(pi);
      }

      if (entitySpec.MasterRef.HasMasterRefProperty)
      {
        ProcessOneBaseProperties(entitySpec.MasterRef);
      }

      foreach (var aggregateLinkInfo in entitySpec.AggregateLinks)
      {
        ProcessOneBaseProperties(aggregateLinkInfo);
      }

      foreach (var compositeLinkInfo in entitySpec.CompositeLinks)
      {
        ProcessOneBaseProperties(compositeLinkInfo);
      }

      foreach (var compositeCollectionInfo in entitySpec.CompositeCollections)
      {
        ProcessCompositeCollectionProperties(compositeCollectionInfo);
      }

      // Only the interfaces the entity class itself implements are checked here; IProxy, added to
      // the generated type, does not count.
      if (entitySpec.ClassType.GetInterfaces().Contains(typeof(IEntity)))
      {
        _constructor.Statements.Add(
            new CodeMethodInvokeExpression(
                new CodeThisReferenceExpression(), "EndInitialize"));
      }
    }

    private void AddTransactionDispatcher()
    {
      // Adds the `_transactionDispatcher` field, a constructor parameter of the same type, and the
      // assignment between them as the first constructor statement.
      _transactionDispatcherFieldReferenceExpression = AddPrivateField("_transactionDispatcher", typeof(TransactionDispatcher), _newTypeDeclaration);

      string transactionDispatcherParamName = "transactionDispatcher";
      _constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(TransactionDispatcher), transactionDispatcherParamName));
      _constructor.Statements.Add(
          new CodeAssignStatement(
              _transactionDispatcherFieldReferenceExpression,
              new CodeVariableReferenceExpression(transactionDispatcherParamName)));
    }

    /// <summary>
    /// Emits `public ConcernType Name { get { return
    /// (ConcernType)_transactionDispatcher.GetConcern(typeof(ConcernType)); } }`. The third
    /// parameter is not used in the body.
    /// </summary>
    private CodePropertyReferenceExpression AddConcern(string concernName, Type concernType, Type explicitInterfaceImplementationType)
    {
      var concernMemberProperty = new CodeMemberProperty
      {
        Type = new CodeTypeReference(concernType),
        Name = concernName,
        Attributes = MemberAttributes.Public
      };

      concernMemberProperty.GetStatements.Add(new CodeMethodReturnStatement(
          new CodeCastExpression(concernType,
              new CodeMethodInvokeExpression(
                  _transactionDispatcherFieldReferenceExpression, "GetConcern",
                  new CodeTypeOfExpression(concernType)))));

      _newTypeDeclaration.Members.Add(concernMemberProperty);
      // Callers get a reference through a cast to IProxy rather than the property itself, so
      // generated statements read `((IProxy)this).NavigationConcern`.
      return new CodePropertyReferenceExpression(new CodeCastExpression(typeof(IProxy), new CodeThisReferenceExpression()), concernMemberProperty.Name);
    }

    private CodeFieldReferenceExpression AddPrivateField(string fieldName, Type fieldType, CodeTypeDeclaration newTypeDeclaration)
    {
      // The field gets CodeDom's default member attributes; only the returned `this.<name>`
      // reference is used by callers.
      var fieldMember = new CodeMemberField(fieldType, fieldName);
      var result = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), fieldName);
      newTypeDeclaration.Members.Add(fieldMember);
      return result;
    }

    /// <summary>
    /// Emits an override of the base property, so the entity's property must be virtual, abstract
    /// or override for the generated source to compile.
    /// </summary>
    private void ProcessStandardProperties(PropertyInfo pi)
    {
      var property = MakeProperty(pi.PropertyType, pi.Name, true);
      // A getter is generated only when a public get accessor exists; when the dispatcher has no
      // committed value, it falls back to `base.Name`.
      if (pi.CanRead && pi.GetGetMethod() != null)
      {
        var assignStatement = new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeBaseReferenceExpression(), property.Name));
        this.MakeInterceptingGetter(pi.PropertyType, property, assignStatement);
      }

      // GetSetMethod() returns only a public setter, so a property with a non-public setter gets a
      // getter-only override.
      if (pi.CanWrite && pi.GetSetMethod() != null)
      {
        var assignStatement = new CodeAssignStatement(new CodePropertyReferenceExpression(new CodeBaseReferenceExpression(), property.Name), new CodePropertySetValueReferenceExpression());
        this.MakeInterceptingSetter(pi.PropertyType, property, assignStatement);
      }

      // Copies the base property's attributes onto the override, so attribute lookups on the proxy
      // property still find them.
      var customAttributes = MakeMemberAttributes(pi);
      property.CustomAttributes.AddRange(customAttributes);
      _newTypeDeclaration.Members.Add(property);
    }

    /// <summary>
    /// Handles one-to-one relations: master references, aggregate links and composite links. Each
    /// one gets a private holder field of type MasterRef&lt;T&gt;, AggregateLink&lt;T&gt; or
    /// CompositeLink&lt;T&gt;, which is created in the constructor with the proxy as its argument.
    /// The holder is registered with the navigation concern, and when the spec has a wrapper
    /// property, that property is overridden to read and write the holder's Value.
    /// </summary>
    private void ProcessOneBaseProperties(OneBaseSpec oneBaseInfo)
    {

      // A GUID with its hyphens removed adds 32 hex characters, so several links to the same
      // entity type get distinct, valid field names, for example `_aggregateLink_Customer_` plus
      // those characters.
      string varName = oneBaseInfo.EntityType.Name + "_" + Guid.NewGuid().ToString().Replace("-", string.Empty);

      AggregateLinkSpec aggregateLinkInfo = oneBaseInfo as AggregateLinkSpec;
      CompositeLinkSpec compositeLinkInfo = oneBaseInfo as CompositeLinkSpec;
      MasterRefSpec masterRefInfo = oneBaseInfo as MasterRefSpec;

      Type oneBaseType;
      if (oneBaseInfo is AggregateLinkSpec)
      {
        oneBaseType = typeof(AggregateLink<>);
        varName = "_aggregateLink_" + varName;
      }
      else if (oneBaseInfo is MasterRefSpec)
      {
        oneBaseType = typeof(MasterRef<>);
        varName = "_masterRef_" + varName;
      }
      else if (oneBaseInfo is CompositeLinkSpec)
      {
        oneBaseType = typeof(CompositeLink<>);
        varName = "_compositeLink_" + varName;
      }
      else
      {
        throw new ArgumentException("Cannot intercept unknown OneBase type '" + oneBaseInfo.GetType().Name + "'.");
      }

      // Closes the open generic over the target entity; a link to Customer becomes
      // AggregateLink<Customer>.
      oneBaseType = oneBaseType.MakeGenericType(oneBaseInfo.EntityType);

      var oneBaseMember = new CodeMemberField(oneBaseType, varName);
      var oneBaseMemberReference = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), varName);
      _constructor.Statements.Add(new CodeAssignStatement(
          oneBaseMemberReference,
          new CodeObjectCreateExpression(oneBaseType, new CodeThisReferenceExpression())));
      _newTypeDeclaration.Members.Add(oneBaseMember);

      CodeMemberProperty masterRefProperty = null;

      if (masterRefInfo != null)
      {
        // The master reference gets its own hidden, non-override property with a random name, and
        // its getter and setter are both intercepted over the holder's Value.
        var masterRefPropertyName = "MasterRef_" + Guid.NewGuid().ToString().Replace("-", string.Empty);
        masterRefProperty = MakeProperty(oneBaseInfo.EntityType, masterRefPropertyName, false);

        this.MakeInterceptingGetter(oneBaseInfo.EntityType, masterRefProperty, new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), varName), "Value")));
        this.MakeInterceptingSetter(oneBaseInfo.EntityType, masterRefProperty, new CodeAssignStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), varName), "Value"), new CodePropertySetValueReferenceExpression()));

        _newTypeDeclaration.Members.Add(masterRefProperty);

        // The navigation concern receives a lambda that reads the hidden property cast to
        // IUnitOfWorkConcern, and another that casts a value to the entity type and assigns it, so
        // navigation reads and writes pass through the intercepted accessors.
        _constructor.Statements.Add(
            new CodeAssignStatement(
                new CodePropertyReferenceExpression(
                    _navigationConcernPropertyReferenceExpression,
                    "GetMasterRefValueMethod"),
                new CodeSnippetExpression(string.Format("() => ({0}){1};", typeof(IUnitOfWorkConcern).FullName, masterRefPropertyName))));

        _constructor.Statements.Add(
            new CodeAssignStatement(
                new CodePropertyReferenceExpression(
                    _navigationConcernPropertyReferenceExpression,
                    "SetMasterRefValueMethod"),
                new CodeSnippetExpression(string.Format("(value) => {0} = ({1})value;", masterRefPropertyName, oneBaseInfo.EntityType))));
      }

      // Registered for every one-to-one kind, whether or not a wrapper property exists.
      RegisterEntitySync(oneBaseInfo, oneBaseMemberReference);

      var wrapperProperty = MakeProperty(oneBaseInfo.WrapperProperty.PropertyType, oneBaseInfo.WrapperProperty.Name, true);

      if (oneBaseInfo.HasWrapperProperty)
      {
        if (oneBaseInfo.WrapperProperty.CanRead)
        {
          // For a master reference, the wrapper getter delegates to the hidden property, which is
          // already intercepted, so no second interception is added.
          if (masterRefInfo != null)
          {
            wrapperProperty.GetStatements.Add(new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), masterRefProperty.Name)));
          }
          else
          {
            this.MakeInterceptingGetter(oneBaseInfo.EntityType, wrapperProperty, new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), varName), "Value")));
          }
        }

        // Only aggregate and composite links get a wrapper setter, so a master-reference wrapper
        // is overridden as getter-only.
        if (aggregateLinkInfo != null || compositeLinkInfo != null)
        {
          if (oneBaseInfo.WrapperProperty.CanWrite && oneBaseInfo.WrapperProperty.GetSetMethod() != null)
          {
            // The deferred write sets both the holder's Value and `base.<Wrapper>`, keeping the
            // entity's own property in step with the link.
            this.MakeInterceptingSetter(oneBaseInfo.EntityType, wrapperProperty,
                new CodeAssignStatement(new CodePropertyReferenceExpression(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), varName), "Value"), new CodePropertySetValueReferenceExpression()),
                new CodeAssignStatement(new CodePropertyReferenceExpression(new CodeBaseReferenceExpression(), wrapperProperty.Name), new CodePropertySetValueReferenceExpression()));
          }
        }

        var customAttributes = MakeMemberAttributes(oneBaseInfo.WrapperProperty);

        wrapperProperty.CustomAttributes.AddRange(customAttributes);
        _newTypeDeclaration.Members.Add(wrapperProperty);
      }
    }

    /// <summary>
    /// Emits `this.&lt;Collection&gt; = new CompositeCollection&lt;T&gt;(this, this);` in the
    /// constructor and registers the collection with the navigation concern, so the base class
    /// property must be settable from a derived class.
    /// </summary>
    private void ProcessCompositeCollectionProperties(CompositeCollectionSpec compositeCollectionInfo)
    {
      var compositeCollectionCodePropertyReference = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), compositeCollectionInfo.CompositeCollectionProperty.Name);
      _constructor.Statements.Add(new CodeAssignStatement(
          compositeCollectionCodePropertyReference,
          new CodeObjectCreateExpression(
              typeof(CompositeCollection<>).MakeGenericType(compositeCollectionInfo.EntityType),
              new CodeThisReferenceExpression(), new CodeThisReferenceExpression())));
      RegisterEntitySync(compositeCollectionInfo, compositeCollectionCodePropertyReference);
    }

    /// <summary>
    /// Wraps the entity's ID field in a hidden property, `EntityID_&lt;guid&gt;`, with an
    /// intercepted getter and setter over `this.&lt;field&gt;`. A companion method,
    /// `GetEntityID_&lt;guid&gt;`, returns that property and is handed to the key management
    /// concern as EntityIDGetMethod. The field must be accessible from a derived class for the
    /// generated code to compile.
    /// </summary>
    private void ProcessEntityIDProperty(EntityIDSpec entityIDSpec)
    {
      // One GUID is shared by the property and the method, so the pair can be matched by suffix.
      var guid = Guid.NewGuid().ToString().Replace("-", string.Empty);
      var memberName = "EntityID_" + guid;

      var getEntityIDMethod = new CodeMemberMethod();
      getEntityIDMethod.ReturnType = new CodeTypeReference(entityIDSpec.IDField.FieldType);
      getEntityIDMethod.Name = "GetEntityID_" + guid;
      getEntityIDMethod.Statements.Add(new CodeMethodReturnStatement(new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), memberName)));
      _newTypeDeclaration.Members.Add(getEntityIDMethod);

      this._constructor.Statements.Add(
          new CodeAssignStatement(
              new CodePropertyReferenceExpression(
                  _keyManagementConcernPropertyReferenceExpression,
                  "EntityIDGetMethod"),
              new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), getEntityIDMethod.Name)));


      var memberProperty = MakeProperty(entityIDSpec.IDField.FieldType, memberName, false);
      var returnStmt = new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), entityIDSpec.IDField.Name));
      this.MakeInterceptingGetter(entityIDSpec.IDField.FieldType, memberProperty, returnStmt);

      var assignStmt = new CodeAssignStatement(
          new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), entityIDSpec.IDField.Name),
          new CodePropertySetValueReferenceExpression());
      this.MakeInterceptingSetter(entityIDSpec.IDField.FieldType, memberProperty, assignStmt);

      _newTypeDeclaration.Members.Add(memberProperty);
    }

    /// <summary>
    /// Emits `ValidationConcern.RegisterValidationMethod("Name", this.Name)`, relying on
    /// method-group conversion to the parameter's delegate type.
    /// </summary>
    private void ProcessValidationMethods(ValidationMethodSpec validationMethodInfo)
    {
      // call registervalidationmethod
      _constructor.Statements.Add(
          new CodeMethodInvokeExpression(
              _validationConcernPropertyReferenceExpression,
              "RegisterValidationMethod",
              new CodePrimitiveExpression(validationMethodInfo.ValidationMethod.Name),
              new CodeMethodReferenceExpression(
                  new CodeThisReferenceExpression(),
                  validationMethodInfo.ValidationMethod.Name)));
    }


    /// <summary>
    /// Every generated property is public; isOverride adds `override` for properties that replace
    /// base members, and hidden helper properties leave it off.
    /// </summary>
    private CodeMemberProperty MakeProperty(Type t, string name, bool isOverride)
    {
      var property = new CodeMemberProperty();
      property.Name = name;
      property.Type = new CodeTypeReference(t);
      property.Attributes = MemberAttributes.Public;
      if (isOverride)
      {
        property.Attributes = property.Attributes | MemberAttributes.Override;
      }
      return property;
    }

    /// <summary>
    /// Rebuilds each attribute on the member as CodeDom from its custom attribute data. Arguments
    /// of type Type become typeof expressions, and every other argument becomes a primitive
    /// expression of its raw value. Named arguments are appended after the positional ones, which
    /// matches C# attribute syntax.
    /// </summary>
    private CodeAttributeDeclaration[] MakeMemberAttributes(MemberInfo mi)
    {
      var cadList = new List<CodeAttributeDeclaration>();

      foreach (var ca in CustomAttributeData.GetCustomAttributes(mi))
      {
        var codeConstructorArgumentList = new List<CodeAttributeArgument>();
        foreach (var ctorArg in ca.ConstructorArguments)
        {
          if (ctorArg.ArgumentType == typeof(Type))
          {
            codeConstructorArgumentList.Add(new CodeAttributeArgument(new CodeTypeOfExpression((Type)ctorArg.Value)));
          }
          else
          {
            codeConstructorArgumentList.Add(new CodeAttributeArgument(new CodePrimitiveExpression(ctorArg.Value)));
          }
        }

        var attribute = new CodeAttributeDeclaration(new CodeTypeReference(ca.Constructor.DeclaringType),
                                                     codeConstructorArgumentList.ToArray());

        var codeNamedArgumentList = new List<CodeAttributeArgument>();
        foreach (var namedArg in ca.NamedArguments)
        {
          var namedArgVal = namedArg.TypedValue;
          if (namedArgVal.ArgumentType == typeof(Type))
          {
            codeNamedArgumentList.Add(new CodeAttributeArgument(namedArg.MemberInfo.Name,
                                                                new CodeTypeOfExpression((Type)namedArg.TypedValue.Value)));
          }
          else
          {
            codeNamedArgumentList.Add(new CodeAttributeArgument(namedArg.MemberInfo.Name,
                                                                new CodePrimitiveExpression(namedArg.TypedValue.Value)));
          }
        }

        attribute.Arguments.AddRange(codeNamedArgumentList.ToArray());

        cadList.Add(attribute);
      }

      return cadList.ToArray();
    }

    /// <summary>
    /// The actual write goes into a separate method,
    /// `PropertySetMethod_&lt;Name&gt;_&lt;guid&gt;(value)`, that holds the default assignments.
    /// The setter then reads the old value through `this.&lt;Name&gt;`, so the intercepting getter
    /// is used when one exists. It wraps the helper call in an Action and passes the Action, the
    /// name, the new value and the old value to ExecutePropertySetter, so the field changes only if
    /// the dispatcher invokes the delegate.
    /// </summary>
    private void MakeInterceptingSetter(Type propertyType, CodeMemberProperty property, params CodeAssignStatement[] defaultAssignStatements)
    {
      var propertyMethodMember = new CodeMemberMethod();
      var propertyMethodMemberName = "PropertySetMethod_" + property.Name + "_" + Guid.NewGuid().ToString().Replace("-", string.Empty);
      propertyMethodMember.Name = propertyMethodMemberName;
      propertyMethodMember.Parameters.Add(new CodeParameterDeclarationExpression(property.Type, "value"));
      propertyMethodMember.Statements.AddRange(defaultAssignStatements);
      _newTypeDeclaration.Members.Add(propertyMethodMember);

      var oldValueReference = new CodeVariableReferenceExpression("oldValue");
      property.SetStatements.Add(new CodeVariableDeclarationStatement(
          property.Type,
          oldValueReference.VariableName,
          new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), property.Name)));

      var delegateReference = new CodeVariableReferenceExpression("del");
      property.SetStatements.Add(new CodeVariableDeclarationStatement(typeof(System.Action), delegateReference.VariableName, new CodeSnippetExpression(string.Format("() => {0}(value);", propertyMethodMemberName))));

      property.SetStatements.Add(new CodeMethodInvokeExpression(
          _transactionDispatcherFieldReferenceExpression,
          "ExecutePropertySetter",
          delegateReference,
          new CodePrimitiveExpression(property.Name),
          new CodePropertySetValueReferenceExpression(),
          oldValueReference));

      // Builds the C# spelling of the property type for the rollback cast; a non-generic type uses
      // its full name.
      var castTypeName = propertyType.FullName;

      if (propertyType.GetGenericArguments().Length > 0)
      {
        if (propertyType.GetGenericArguments().Length > 1)
        {
          throw new NotSupportedException("Properties with more than one generic type argument cannot be intercepted.");
        }

        // Turns a one-argument generic such as List`1 of String into
        // `System.Collections.Generic.List<System.String>`; types with two or more arguments were
        // rejected just above.
        castTypeName = propertyType.GetGenericTypeDefinition().FullName.Replace("`1", string.Empty);
        castTypeName += "<" + propertyType.GetGenericArguments().First().FullName + ">";
      }

      // The constructor registers `(o) => Name = (T)o` as the property's rollback action, so a
      // restore assigns through the property's own setter.
      this._constructor.Statements.Add(
          new CodeMethodInvokeExpression(
              _transactionDispatcherFieldReferenceExpression,
              "RegisterRollbackAction",
              new CodePrimitiveExpression(property.Name),
              new CodeSnippetExpression(
                  string.Format(
                      "(o) => {0} = ({1})o", property.Name, castTypeName)
              )));
    }

    /// <summary>
    /// Emits `T value; if (_transactionDispatcher.TryGetCommittedValue("Name", out value)) return
    /// value; else &lt;default&gt;;`. The dispatcher's value wins whenever it reports one.
    /// </summary>
    private void MakeInterceptingGetter(Type propertyType, CodeMemberProperty property, CodeMethodReturnStatement defaultReturnStatement)
    {
      var valueVariable = new CodeVariableDeclarationStatement(propertyType, "value");
      property.GetStatements.Add(valueVariable);
      property.GetStatements.Add(
          new CodeConditionStatement(
              new CodeMethodInvokeExpression(
                  _transactionDispatcherFieldReferenceExpression,
                  "TryGetCommittedValue",
                  new CodePrimitiveExpression(property.Name),
                  new CodeDirectionExpression(FieldDirection.Out,
                      new CodeVariableReferenceExpression(valueVariable.Name))),
              new CodeStatement[] { new CodeMethodReturnStatement(
                  new CodeVariableReferenceExpression(valueVariable.Name)) },
              new CodeStatement[] { defaultReturnStatement }));
    }

    /// <summary>
    /// Emits `NavigationConcern.AddEntitySync(typeof(T), (EntitySync)&lt;holder&gt;)` in the
    /// constructor.
    /// </summary>
    private void RegisterEntitySync(EntitySyncSpec entitySyncInfo, CodeExpression entitySyncReference)
    {
      this._constructor.Statements.Add(
          new CodeMethodInvokeExpression(
              _navigationConcernPropertyReferenceExpression,
              "AddEntitySync",
              new CodeTypeOfExpression(entitySyncInfo.EntityType),
              new CodeCastExpression(typeof(EntitySync), entitySyncReference)));
    }

    private Assembly GenerateAssembly()
    {
      // All proxy types share one namespace, the same as this class's namespace.
      var newNamespace = new CodeNamespace(this.GetType().Namespace);

      foreach (var entitySpec in _modelSpec.EntitySpecs.Values)
      {
        // AssembleNewType replaces _newTypeDeclaration each time, so each declaration must be
        // added to the namespace before the next entity is processed.
        AssembleNewType(entitySpec);
        newNamespace.Types.Add(this._newTypeDeclaration);
      }

      CompilerResults result = this.Compile(newNamespace);

      return result.CompiledAssembly;
    }

    private CompilerResults Compile(CodeNamespace ns)
    {
      var cu = new CodeCompileUnit();
      cu.Namespaces.Add(ns);

      var providerOptions = new Dictionary<string, string>();
      // Asks the CodeDom C# provider for the v3.5 compiler.
      providerOptions.Add("CompilerVersion", "v3.5");
      var provider = new CSharpCodeProvider(providerOptions);
      var options = new CodeGeneratorOptions();
      options.BracingStyle = "C";

      string code = string.Empty;
      using (var sourceWriter = new StringWriter())
      {
        provider.GenerateCodeFromCompileUnit(cu, sourceWriter, options);
        code = sourceWriter.ToString();
        // Every `public event` in the generated text is rewritten as `public override event`
        // before compiling.
        code = code.Replace("public event", "public override event");
      }

      var parms = new CompilerParameters();
      parms.GenerateInMemory = true;
      // Any compiler warning in the generated source fails the whole build.
      parms.TreatWarningsAsErrors = true;
      // Each compilation writes into a folder of its own, so engines that start at the same time
      // do not read each other's output; the file name gives the assembly its name.
      var outputFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(outputFolder);
      parms.OutputAssembly = Path.Combine(outputFolder, "Zalsabex.ObjectLounge.AutoGeneratedProxy.dll");

      // References every assembly loaded in the current domain. Assembly.Location throws
      // NotSupportedException for dynamic assemblies, and those are skipped.
      foreach (var ass in AppDomain.CurrentDomain.GetAssemblies())
      {
        try
        {
          parms.ReferencedAssemblies.Add(ass.Location);
        }
        catch (NotSupportedException)
        {
        }
      }

      CompilerResults results = provider.CompileAssemblyFromSource(parms, code);
      // The output folder is removed before the error check, so it is deleted whether the build
      // succeeds or fails.
      Directory.Delete(outputFolder, true);
      if (results.Errors.HasErrors)
      {
        throw Error.ProxyCompilation(results);
      }
      return results;
    }
  }
}
