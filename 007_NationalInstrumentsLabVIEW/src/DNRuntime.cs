using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Reflection;
using System.Security;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

namespace NationalInstruments.LabVIEW
{
    //------------------------------------------------------------------------------
    //    DNRuntime
    //
    // This class provides the ability to create/access CLR objects in a manner that
    // is easy to access using unmanaged code. It is designed to simplify using
    // managed code from an API with a C style interface such as LabVIEW's C or Call
    // Library Node interface.
    //------------------------------------------------------------------------------
    [ComVisible(false)]
    internal sealed class DNRuntime
    {
        //--------------------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------------------
        public DNRuntime(int appDomain)
        {
            // The appDomain value is kept here and also handed to the converter, so both work
            // against the same domain.
            m_appDomain = appDomain;
            // The dynamic assembly for event handlers is created lazily by the first RegisterEvent
            // call and reused after that.
            m_asmBuilder = null;
            m_LVConvert = new LVConvert(appDomain);

            // Keys stored through SetRuntimeLicenseKey go into this context and are also copied
            // into the designtime context.
            m_runtimeLicenseContext = new LVLicenseContext(System.ComponentModel.LicenseUsageMode.Runtime);
            m_designtimeLicenseContext = new LVLicenseContext(System.ComponentModel.LicenseUsageMode.Designtime);
            m_syncInvokeTable = new SyncInvokeTable();

            // Maps "callback@cookie" to the full suffix holding the GUID, so an unregister can
            // find the handler type its register created.
            m_guidTable = new Hashtable() ;       
            m_guidTableLock = new object() ; 
        }

        //--------------------------------------------------------------------------
        // GetRuntimeLicenseKey
        //
        // This method gets the runtime license key that has been saved in the
        // LicenseContext property.
        // NOTE: this method should only be used when the LicenseUsage property
        //       is in Runtime mode.
        //--------------------------------------------------------------------------
        public string GetRuntimeLicenseKey(String typeName)
        {
            // This checks the runtime context, but the key is read from the designtime context,
            // which holds a copy of every key set through SetRuntimeLicenseKey.
            if (m_runtimeLicenseContext == null)
            {
                throw new DNError(1000);
            }
            // Returns null when no key was ever saved for typeName.
            return m_designtimeLicenseContext.GetSavedLicenseKey(typeName);
        }

        //--------------------------------------------------------------------------
        // SetRuntimeLicenseKey
        //
        // This method stores the the wire license key into the sting in the
        // LicenseContext property.
        // NOTE: this method should only be used when the LicenseUsage property
        //       is in Runtime mode.
        //--------------------------------------------------------------------------
        public void SetRuntimeLicenseKey(String typeName, String licenseKey)
        {
            LVLicenseContext licenseContext = m_runtimeLicenseContext;
            if (licenseContext == null)
            {
                throw new DNError(1000);
            }
            // The later write for the same typeName replaces the earlier key in both contexts.
            licenseContext.SetSavedLicenseKey(typeName, licenseKey);
            // Save the license in the designtimeLicenseContext so that if the runtimeLicenseContext
            // is recreated the keys are also available
            m_designtimeLicenseContext.SetSavedLicenseKey(typeName, licenseKey);
        }

        //--------------------------------------------------------------------------
        // FreeInstance
        //   Release the object id so that this object can be garbage collected when
        // no longer referenced.
        //--------------------------------------------------------------------------
        public void FreeInstance(ObjectId objectId, int removeObjFromSyncInvokeTable)
        {
            // Any nonzero value removes the object; the caller passes an int flag across the
            // native boundary.
            if (removeObjFromSyncInvokeTable != 0)
            {
                // If the object was added to the syncInvokeTable during a call to 
                // InvokeProperty, InvokeMethod or GetSetField, remove it from the table.
                m_syncInvokeTable.RemoveControl(objectId.Target);
            }
            // Releases the id after the table entry is gone, since the table lookup needs the
            // target.
            objectId.Finalize();
        }

        //--------------------------------------------------------------------------
        // GetInstance
        //   Return the actual object represented by objectId.
        //--------------------------------------------------------------------------
        public Object GetInstance(ObjectId objectId)
        {
            return objectId.Target;
        }

        //--------------------------------------------------------------------------
        // InvokeProperty
        // Gets or sets the value of a static or instance property where the property's
        // type and return type is an object.
        //--------------------------------------------------------------------------
        public void InvokeProperty(int invokeType, Type type, ObjectId objectId, String propertyName,
                                   Type propertyType, bool getProperty, ref ObjectId pParameter)
        {
            ISynchronizeInvoke syncObject;
            Object obj, value;
            PropertyInfo propertyInfo;
            StringBuilder errorMessage;

            try
            {
                // Access the type's static or instance public property
                if (invokeType == 1)
                {
                    // static property get
                    if (getProperty)
                    {
                        // Get the value of the static public property
                        const BindingFlags bindingAttr = BindingFlags.Public | 
                                                              BindingFlags.Static | 
                                                              BindingFlags.FlattenHierarchy | 
                                                              BindingFlags.GetProperty;
                        // Target is null because the member is static; FlattenHierarchy lets a
                        // static property inherited from a base type be found.
                        value = type.InvokeMember(propertyName, bindingAttr, null, null, null);
                        // The caller's incoming id is released before it is overwritten by ref, so
                        // the old object is not held.
                        pParameter.Finalize();
                        pParameter = new ObjectId(value);
                    }
                    //static property set
                    else
                    {
                        // Set the value of the static public property
                        const BindingFlags bindingAttr = BindingFlags.Public | 
                                                              BindingFlags.Static | 
                                                              BindingFlags.FlattenHierarchy | 
                                                              BindingFlags.SetProperty;
                        // A set passes exactly one argument, the new value taken from the caller's
                        // id.
                        Object[] args = {pParameter.Target};
                        type.InvokeMember(propertyName, bindingAttr, null, null, args);
                    }
                }
                else // instance property
                {
                    BindingFlags bindingFlags = BindingFlags.Public | 
                                                BindingFlags.Instance | 
                                                BindingFlags.FlattenHierarchy;
                    // instance property get
                    if (getProperty)
                    {
                        bindingFlags |= BindingFlags.GetProperty;
                    }
                    // instance property set
                    else
                    {
                        bindingFlags |= BindingFlags.SetProperty;
                    }
                    // Only a non-indexed property is matched, since LookupPropertyInfo passes an
                    // empty index-type list.
                    propertyInfo = LookupPropertyInfo(type, propertyName, propertyType, bindingFlags);
                    if (propertyInfo == null)
                    {
                        // A missing property becomes a DNError code and is rethrown unchanged by
                        // the catch below.
                        throw new DNError(1058);
                    }

                    // Check to see if the underlying type supports ISynchronizeInvoke
                    obj = objectId.Target;
                    syncObject = null;
                    // A remoting proxy is never cast to ISynchronizeInvoke, because the cast could
                    // succeed on the proxy without the real object being a control.
                    if (!RemotingServices.IsTransparentProxy(obj))
                    {
                        syncObject = obj as ISynchronizeInvoke;
                    }
                    if (syncObject == null)
                    {
                        // Objects handed out from a control's property or method are found here,
                        // so they are also used on that control's thread.
                        syncObject = m_syncInvokeTable.LookupControl(obj);
                    }

                    // get property
                    if (getProperty)
                    {
                        value = null;
                        // InvokeRequired is true only off the owning thread; on that thread the
                        // call is made directly.
                        if (syncObject != null && syncObject.InvokeRequired)
                        {
                            Delegate getValueDelegate = new GetValueDelegate(propertyInfo.GetValue);
                            Object[] args = {obj, null};
                            value = syncObject.Invoke(getValueDelegate, args);
                        }
                        else
                        {
                            value = propertyInfo.GetValue(obj, null);
                        }
                        // Unlike the static get, the caller's previous id is not released here.
                        pParameter = new ObjectId(value);
                        // If the object's type supports ISynchronizeInvoke, add the value to the
                        // syncInvokeTable so the underlying object will be accessed on
                        // the thread that control. (Make an exception for implementations
                        // of ISynchronizeInvoke since sync'ing on these objects is 
                        // prohibited.) NOTE: the object is removed from the table by a call to
                        // to FreeInstance.
                        if (syncObject != null && 
                            value != null && 
                            !(typeof(ISynchronizeInvoke).IsAssignableFrom(value.GetType())))
                        {
                            // The value is keyed to its parent's sync object, so later calls on it
                            // are marshalled to the same thread.
                            m_syncInvokeTable.AddControl(value, syncObject);
                        }
                    }
                    // set property
                    else
                    {
                        value = pParameter.Target;
                        if (syncObject != null && syncObject.InvokeRequired)
                        {
                            Delegate setValueDelegate = new SetValueDelegate(propertyInfo.SetValue);
                            Object[] args = {obj, value, null};
                            // No return value, but need to await completion
                            value = syncObject.Invoke(setValueDelegate, args);
                        }
                        else
                        {
                            propertyInfo.SetValue(obj, value, null);
                        }
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                errorMessage = new StringBuilder();
                errorMessage.Append("Error accessing");
                if (invokeType == 1)
                {
                    errorMessage.Append(" static");
                }
                errorMessage.AppendFormat(" property {0}.{1}", type.FullName, propertyName);
                // Reflection errors are wrapped with the type and member name; the inner exception
                // is kept.
                throw new DNError(errorMessage.ToString(), e);
            }
        }

        //--------------------------------------------------------------------------
        // GetSetField
        //  Gets or sets the value of a static or instance field where the field's
        //  type and return type is an object.
        //--------------------------------------------------------------------------
        public void GetSetField(int invokeType, Type type, ObjectId objectId, 
                                String fieldName, bool getField, ref ObjectId pParameter)
        {
            StringBuilder errorMessage;
            try
            {
                // This lookup only checks that a public field exists, for both the static and the
                // instance path.
                FieldInfo fieldInfo = type.GetField(fieldName);
                if (fieldInfo == null)
                {
                    throw new DNError(1058);
                }
                Object obj;
                Object[] args = new Object[1];

                // Access the type's static or instance public field
                if (invokeType == 1)
                {
                    BindingFlags bindingAttr = BindingFlags.Public | 
                                                    BindingFlags.Static | 
                                                    BindingFlags.FlattenHierarchy;
                    // static field get
                    if (getField)
                    {
                        bindingAttr |= BindingFlags.GetField;
                        Object value = type.InvokeMember(fieldName, bindingAttr, null, null, null);
                        pParameter = new ObjectId(value);
                    }
                    // static field set
                    else
                    {
                        bindingAttr |= BindingFlags.SetField;
                        args[0] = pParameter.Target;
                        type.InvokeMember(fieldName, bindingAttr,  null, null, args);
                    }
                }
                else
                {
                    obj = objectId.Target;
                    // instance field get
                    if (getField)
                    {
                        // Field access is always made on the calling thread, with no
                        // ISynchronizeInvoke marshalling.
                        Object value = fieldInfo.GetValue(obj);
                        pParameter = new ObjectId(value);
                    }
                    else
                    {
                        Object value = pParameter.Target;
                        fieldInfo.SetValue(obj, value);
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                errorMessage = new StringBuilder();
                errorMessage.Append("Error accessing");
                if (invokeType == 1)
                {
                    errorMessage.Append(" static");
                }
                errorMessage.AppendFormat(" field {0}.{1}", type.FullName, fieldName);
                throw new DNError(errorMessage.ToString(), e);
            }
        }

        //--------------------------------------------------------------------------
        // InvokeMethod
        //   Calls a static or instance method, passing back the return value and
        //  any out parameters as ObjectIds.
        //--------------------------------------------------------------------------
        public void InvokeMethod(int invokeType, Type type, ObjectId objectId, 
                                 String methodName, Type[] parameterTypes, 
                                 int[] parameterFlags, ref ObjectId[] parameterIds)
        {
            Object[] arguments;
            ISynchronizeInvoke syncObject;
            int i;
            StringBuilder errorMessage;
            ObjectId[] parmIds;
            try
            {
                MethodInfo methodInfo;
                Type[] types = null;

                // Slot 0 of parameterIds holds the return value, so the real arguments start at
                // index 1; e.g. 3 ids give 2 arguments.
                parmIds = parameterIds;

                // Allocate space for the types of arguments
                if (parmIds != null && parmIds.Length > 0)
                {
                    types = new Type[parmIds.Length - 1];
                }
                else
                {
                    types = new Type[0];
                }

                // Allocate space for the arguments to be passed to MethodInfo
                if (parmIds != null && parmIds.Length > 0)
                {
                    arguments = new Object[parmIds.Length - 1];
                }
                else
                {
                    arguments = new Object[0];
                }

                // Convert NationalInstruments.LabVIEW.ObjectIds to Objects that
                // will be passed to the MethodInfo's Invoke function
                for (i = 1; i < parmIds.Length; i++)
                {
                    arguments[i - 1] = parmIds[i].Target;
                    // Overload lookup uses the declared parameter types, not the runtime types of
                    // the arguments.
                    types[i - 1] = parameterTypes[i];
                }

                // Lookup the MethodInfo
                Object result = null;
                ObjectId resultId = new ObjectId();
                syncObject = null;
                BindingFlags bindingFlags = BindingFlags.Public | 
                                            BindingFlags.FlattenHierarchy | 
                                            BindingFlags.InvokeMethod;
                bindingFlags |= (invokeType == 1) ? 
                                                        BindingFlags.Static : 
                                                        BindingFlags.Instance;
                methodInfo = LookupMethodInfo(type, methodName, types, bindingFlags);
                if (methodInfo == null)
                {
                    throw new DNError(1316);
                }
                // Make sure the arguments is null if it holds no parameters.
                // This is required for methods with no parameters. Passing in an array of
                // size zero doesn't work.
                if (arguments.Length == 0)
                {
                    // A method with no parameters is invoked with a null argument array.
                    arguments = null;
                }

                // Invoke the method - on the object's thread only if the object's type
                // supports ISynchronizeInvoke
                if (invokeType == 1)
                {
                    result = methodInfo.Invoke(null, arguments);
                    resultId = new ObjectId(result);
                }
                else
                {
                    Object obj = objectId.Target;

                    if (!RemotingServices.IsTransparentProxy(obj))
                    {
                        syncObject = obj as ISynchronizeInvoke;
                    }
                    if (syncObject == null)
                    {
                        syncObject = m_syncInvokeTable.LookupControl(obj);
                    }
                    if (syncObject != null && syncObject.InvokeRequired)
                    {
                        Delegate invokeDelegate = new InvokeDelegate(methodInfo.Invoke);
                        // The argument array is passed as one object, so the callee fills in
                        // ref/out values in that same array, where they are read back below.
                        Object[] syncArgs = {obj, arguments};
                        result = syncObject.Invoke(invokeDelegate, syncArgs);
                    }
                    else
                    {
                        result = methodInfo.Invoke(obj, arguments);
                    }
                    resultId = new ObjectId(result);
                    // If the return object's type supports ISynchronizeInvoke, add the value to the
                    // syncInvokeTable so the underlying object will be accessed on
                    // the thread that control. (Make an exception for implementations
                    // of ISynchronizeInvoke since sync'ing on these objects is prohibited)
                    // NOTE: the object is removed from the table by a call to
                    // to FreeInstance.
                    if (syncObject != null && 
                        result != null && 
                        !(typeof(ISynchronizeInvoke).IsAssignableFrom(result.GetType())))
                    {
                        // The call result is tied to the parent's sync object, as in
                        // InvokeProperty.
                        m_syncInvokeTable.AddControl(result, syncObject);
                    }
                }

                // Free the first ObjectId and copy the result of the method call into
                // the first ObjectId - it is possible that the ObjectId is a Reference
                // to an object, which is a value type. The return type of the MethodInfo
                // is of type Object so the value is wrapped in an Object when returned
                // by MethodInfo::Invoke, thus is a deep copy. We need some way to pass
                // the result back so that modifications to the result are propagated
                // back to the source object. This is done by creating a new ObjectId
                // which contains a reference to the object returned by the MethodInfo
                // and assigning it to the result ObjectId parameter that is passed into
                // the InvokeMethod function.
                // NOTE: The first parameter ObjectId is the return value.
                parameterIds[0].Finalize();
                // The old return id is released and replaced, so value-type results come back as
                // the boxed copy held by the new id.
                parameterIds[0] = resultId;

                // Now that the reference parameters have been passed back previously we need
                // to pass back any ref or out parameters to the caller
                i = 1;
                while (i < parameterFlags.Length)
                {
                    // Bit 2 marks a ref or out parameter. Only those ids are replaced with the
                    // value the call left in the argument array.
                    if ((parameterFlags[i] & 2) != 0)
                    {
                        // Reading arguments here requires at least one argument whenever a flag is
                        // set, because an empty array was replaced by null.
                        Object outObj = arguments[i - 1];
                        // Free the old object
                        parameterIds[i].Finalize();

                        // Create a new ObjectId holding the new object
                        parameterIds[i] = new ObjectId(outObj);
                    }
                    ++i;
                }
            }

            catch (DNError) 
            {
                throw;
            }
            catch (Exception e) 
            {
                errorMessage = new StringBuilder();
                errorMessage.Append("Error calling");
                if (invokeType == 1)
                {
                    errorMessage.Append(" static");
                }
                errorMessage.AppendFormat(" method {0}.{1}", type.FullName, methodName);
                throw new DNError(errorMessage.ToString(), e);
            }
        }   // end InvokeMethod

        //--------------------------------------------------------------------------
        // RegisterEvent
        //   This method registers event handlers on a .NET object.
        //   isRegister = false - Unregister an event.
        //   isRegister = true - Register an event
        //
        //   type the object that the event is defined on
        //   objectId the object that raises the event
        //   eType the event's type
        //   eFlags describes what arguments the event handle expects to be
        //          passed by reference.
        //   eventName the Event's name
        //   viCBRef pointer to the function that the event handler calls
        //   cookie same as above
        //   userParam A pointer to "other" data (for example the VI name) that is
        //            passed back on an event  
        //--------------------------------------------------------------------------
        public void RegisterEvent(bool isRegister, Type type, ObjectId objectId, int eType, int eFlags,
                                  String eventName, IntPtr viCBRef, IntPtr cookie, IntPtr userParam)
        {
            EventInfo eventInfo;
            Type callbackHandlerType;
            int i;
            String uniqueSuffix;
            StringBuilder errorMessage;
            
            try
            {
                const BindingFlags bindingAttr = BindingFlags.Static | 
                                                      BindingFlags.Instance | 
                                                      BindingFlags.Public | 
                                                      BindingFlags.FlattenHierarchy;
                eventInfo = LookupEventInfo(type, eventName, bindingAttr);
                if (eventInfo == null)
                {
                    throw new DNError(1325);
                }

                // Build unique strings in which to find a type that encapsulates a
                // native function as a delegate that can be registered for the .NET
                // event named eventName.
                // Create a guid if on register.  The customer might register the same
                // native callback/cookie pair twice, so we need to make sure we generate unique names for the generated classes.
                if (isRegister)
                {
                    Guid myGUID = Guid.NewGuid();
                    String retrievalString;

                    // The GUID makes each register produce a new type name, even when the same
                    // callback/cookie pair is registered twice.
                    uniqueSuffix = viCBRef.ToString() + "@" + cookie.ToString() + "@" + myGUID.ToString(); 
                    retrievalString = viCBRef.ToString() + "@" + cookie.ToString();   

                    Monitor.Enter(m_guidTableLock);
                    try
                    {
                             // Write the new one down.  
                        m_guidTable[retrievalString] = uniqueSuffix; // upsert value
                    }
                    finally
                    {
                        Monitor.Exit(m_guidTableLock); // Exit the monitor
                    }        
                }
                else
                {
                    String retrievalString;

                    retrievalString  = viCBRef.ToString() + "@" + cookie.ToString();

                    // This read is made outside the lock; after a second unregister it yields null
                    // and no handler type is found.
                    uniqueSuffix = (string)m_guidTable[retrievalString]; 

                    if (uniqueSuffix != null)
                    {
                        // don't do this unless we got a guid back from the table.  A event unreg
                        // called twice would do this and end up generated an exception, instead of just
                        // passing a null uniqueSuffix.                   
                         Monitor.Enter(m_guidTableLock);
                         try
                         {
                             // Remove the entry from the table
                             m_guidTable.Remove(retrievalString);
                         }
                         finally
                         {
                             Monitor.Exit(m_guidTableLock); // Exit the monitor
                         }        
                    }
                }

                // When uniqueSuffix is null, concatenation treats it as empty, and no generated
                // type has that name.
                String callbackHandlerName = type.Name + "_" + eventName + uniqueSuffix;
                // The method name carries no suffix, so it is the same in every generated type for
                // this type and event.
                String callbackMethodName = type.Name + "_" + eventName;
    
                Type eventType = eventInfo.EventHandlerType;
            
                callbackHandlerType = null;
                if (isRegister)
                {
                    AssemblyBuilder assemblyBuilder = m_asmBuilder;
                    ModuleBuilder moduleBuilder;
                    if (assemblyBuilder != null)
                    {
                        // The module name is fixed, so every handler type lives in one module of
                        // the one shared dynamic assembly.
                        moduleBuilder = assemblyBuilder.GetDynamicModule("DNEventRegMod");
                        if (moduleBuilder == null)
                        {
                            moduleBuilder = m_asmBuilder.DefineDynamicModule("DNEventRegMod");
                        }
                    }
                    else
                    {
                        AppDomain appDomain = AppDomain.CurrentDomain;
                        AssemblyName asmName = new AssemblyName();
                        asmName.Name = "DNEventRegAsm";
                        // Run-only access: the generated handlers exist only in memory for the
                        // life of the process.
                        assemblyBuilder = appDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
                        m_asmBuilder = assemblyBuilder;
                        moduleBuilder = assemblyBuilder.DefineDynamicModule("DNEventRegMod");
                    }
                    if (moduleBuilder == null)
                    {
                        throw new DNError(1173);
                    }
                     // Adding caching on the callback type.
                    callbackHandlerType = m_asmBuilder.GetType(callbackHandlerName);
                    if (callbackHandlerType == null)
                    {
                        // No type is find in cache, create one.
                        // Determine the signature of the event handler.
                        MethodInfo invoke = eventType.GetMethod("Invoke");
                        if (invoke == null)
                        {
                            throw new DNError(1173);
                        }
                        ParameterInfo[] parameters = invoke.GetParameters();
                        if (parameters == null)
                        {
                            throw new DNError(1173);
                        }
                        Type[] parameterTypes = new Type[parameters.Length];
                        for (i = 0; i < parameters.Length; i++)
                        {
                            ParameterInfo param = parameters[i];
                            parameterTypes[i] = param.ParameterType;
                        }
                        Type returnType = invoke.ReturnType;
                        // The native callback, cookie, flags and user data are baked into the
                        // generated type when it is created.
                        CallbackInfo cbInfo = new CallbackInfo();
                        cbInfo.ViReference = viCBRef;
                        cbInfo.Type = eType;
                        cbInfo.Cookie = cookie;
                        cbInfo.Flags = eFlags;
                        cbInfo.UserParameter = userParam;
                        // Call the CallbackHandler to create the type that will encapsulate 
                        // the native function as a delegate.
                        callbackHandlerType = CallbackHandler.CreateCallbackHandler(
                                        moduleBuilder, callbackHandlerName, callbackMethodName,
                                        parameterTypes, returnType, ref cbInfo);
                    }
                }
                else
                {
                    AssemblyBuilder assemblyBuilder = m_asmBuilder;
                    if (assemblyBuilder != null)
                    {
                        callbackHandlerType = assemblyBuilder.GetType(callbackHandlerName);
                    }
                }

                // Create a delegate to the newly created type's method. Register
                // with the object.
                if (callbackHandlerType != null)
                {
                    MethodInfo callback = callbackHandlerType.GetMethod(callbackMethodName);
                    if (callback == null)
                    {
                        throw new DNError(1000);
                    }
                    // An unbound delegate is created to the handler method, which the handler type
                    // provides.
                    Delegate callbackDelegate = System.Delegate.CreateDelegate(eventType, callback);
                    if (isRegister)
                    {
                        eventInfo.AddEventHandler(objectId.Target, callbackDelegate);
                    }
                    else
                    {
                        // Removal works when the new delegate compares equal to the one that was
                        // added, which here means the same method of the same generated type.
                        eventInfo.RemoveEventHandler(objectId.Target, callbackDelegate);
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                errorMessage = new StringBuilder();
                errorMessage.AppendFormat("Error registering event {0}.{1}", 
                                                      type.FullName, eventName);
                throw new DNError(errorMessage.ToString(), e);
            }
        }

        //--------------------------------------------------------------------------
        //                 Marshaling support functions
        //--------------------------------------------------------------------------

        //--------------------------------------------------------------------------
        // GetTypeInfoForObject
        //   Given an ObjectId referencing an CLR object, this function will return
        // a structure describing the type of the object.
        //--------------------------------------------------------------------------
        public unsafe void GetTypeInfoForObject(ObjectId objectId, IntPtr pTypeInfo)
        {
            LVTypeInfo* pType = (LVTypeInfo*)pTypeInfo.ToPointer();
            // A null target throws here, before any native memory is written.
            Type objType = objectId.Target.GetType();

            if (objType.IsAbstract)
            {
                // A plain Exception is thrown here, not a DNError.
                throw new Exception(String.Format("Type of object was returned as {0}, " +
                                                  "which is an abstract type.", objType.FullName));
            }

            DNObjUtils.FillTypeInfo(objType, pType);
        }


        //--------------------------------------------------------------------------
        // FreeTypeInfo
        //   Releases all native memory associated with a type structure created by
        // GetTypeInfoForObject
        //--------------------------------------------------------------------------
        public unsafe void FreeTypeInfo(IntPtr pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo((LVTypeInfo*)pTypeInfo.ToPointer());
        }

        //--------------------------------------------------------------------------
        // GetIUnknownForObject
        //   This function allows an object to be passed back and forth between CLR
        // and COM clients.
        //--------------------------------------------------------------------------
        public IntPtr GetIUnknownForObject(ObjectId objectId)
        {
            return Marshal.GetIUnknownForObject(objectId.Target);
        }

        //--------------------------------------------------------------------------
        // GetObjectForIUnknown
        //   This function allows an object to be passed back and forth between CLR
        // and COM clients.
        //--------------------------------------------------------------------------
        public ObjectId GetObjectForIUnknown(IntPtr pIUnknown)
        {
            Object obj = Marshal.GetObjectForIUnknown(pIUnknown);
            return new ObjectId(obj);
        }

        //--------------------------------------------------------------------------
        // PLvData data structures are expected to be passed to managed functions 
        // in the form of a 'native int' (eg. an IntPtr).  The data {iPLvData,
        // iTd} is used to construct an object of the given type.  This is needed
        // to support by value LabVIEW Class as parameters.
        //--------------------------------------------------------------------------
        public unsafe ObjectId ConvertToDNType(IntPtr iPLvData, IntPtr iTd, Type type)
        {
            // iTd must point to a valid native type descriptor; it is cast without any check.
            return m_LVConvert.ConvertToDNType(iPLvData.ToPointer(), 
                                               (IlvTypeDescriptor*)iTd.ToPointer(), type);
        }

        //--------------------------------------------------------------------------
        // The PLvData argument must be a pointer into an 'unpinned' LabVIEW data 
        // structure of the given type. The pPLvData pointer will be either allocated
        // or the specified memory will be changed and freed depending on the
        // freeData flag.
        //--------------------------------------------------------------------------
        public unsafe void ConvertToLVType(ref ObjectId pDNDataObject, IntPtr iPLvData, 
                                           IntPtr iTd, bool freeData)
        {
            m_LVConvert.ConvertToLVType(ref pDNDataObject, iPLvData.ToPointer(), 
                                        (IlvTypeDescriptor*)iTd.ToPointer(), 
                                        freeData ? 1 : 0);
        }

        //--------------------------------------------------------------------------
        // This method allows the caller to determine if an object can be downcast
        // to a target type. This is needed when an array is to be passed by 
        // reference from LabVIEW as a generic System.Array as each of the elements
        // then need to be converted to the actual managed type of the array.  Since
        // the object being used may be derived we need a way to determine the
        // correct type to pass to the conversion routine.
        //--------------------------------------------------------------------------
        public bool IsDownCastOK(ObjectId objectId, Type type)
        {
            Object obj = objectId.Target;
            // Returns false for a null target.
            return type.IsInstanceOfType(obj);
        }

        //--------------------------------------------------------------------------
        // GetObjectType
        //--------------------------------------------------------------------------
        private static Type GetObjectType(String assemblyName, String assemblyPath, 
                                          String typeName, ObjectId objectId)
        {
            Type type = null;

            // First try and get a Type instance from an object, if it is provided
            if (objectId.IsNonNull)
            {
                Object obj = objectId.Target;
                if (obj != null)
                {
                    type = obj.GetType();
                    Debug.Assert(type != null, "All objects have a Type");
                    // When the object's own type differs from typeName, the type is looked up in
                    // the object's assembly, and the result may be null.
                    if (typeName != null && !String.Equals(typeName, type.FullName))
                    {
                        Debug.Assert(type.Assembly != null, 
                                                "All Types live in an Assembly");
                        type = type.Assembly.GetType(typeName);
                    }
                }                
            }

            // Then try and load the assembly first, then get the type from it, 
            // if the type wasn't retrieved already
            if (type == null && typeName != null)
            {
                // Loading an assembly needs a name or a path; otherwise the method returns null.
                if (assemblyName != null || assemblyPath != null)
                {
                    Assembly assembly = DNObjUtils.LoadAnAssembly(assemblyName, assemblyPath);
                    if (assembly != null)
                    {
                        type = assembly.GetType(typeName);
                    }
                }
            }
            return type;
        }

        //--------------------------------------------------------------------------
        // LookupMethodInfo
        //--------------------------------------------------------------------------
        private static MethodInfo LookupMethodInfo(Type type, String methodName, 
                                                   Type[] parameterTypes, BindingFlags flags)
        {
            if (type != null && methodName != null && parameterTypes != null)
            {
                MethodInfo methodInfo;

                // Get the method from the type. If its not there and the type is
                // an interface, check the interfaces.
                methodInfo = type.GetMethod(methodName, flags, null, 
                                                 parameterTypes, null);
                // Interfaces are searched recursively, because reflection on an interface does not
                // include members inherited from its base interfaces.
                if (methodInfo == null && type.IsInterface)
                {
                    Type[] interfaces = type.GetInterfaces();
                    for (int i = 0; i < interfaces.Length; ++i)
                    {
                        methodInfo = LookupMethodInfo(interfaces[i], 
                                                    methodName, parameterTypes, flags);
                        if (methodInfo != null)
                        {
                            break;
                        }
                    }
                }
                return methodInfo;
            }
            else
            {
                // A null type, name or parameter type list is treated as a caller error, not a
                // missing member.
                throw new ArgumentException();
            }
        }

        //--------------------------------------------------------------------------
        // LookupPropertyInfo
        //--------------------------------------------------------------------------
        private static PropertyInfo LookupPropertyInfo(Type type, String name, 
                                                       Type propertyType, BindingFlags flags)
        {
            if (type != null && name != null && propertyType != null)
            {
                PropertyInfo propertyInfo;

                // Get the property from the type. If its not there and the type is
                // an interface, check the interfaces.
                propertyInfo = type.GetProperty(name, flags, null, 
                                                       propertyType, Type.EmptyTypes, null);
                if (propertyInfo == null && type.IsInterface)
                {
                    Type[] interfaces = type.GetInterfaces();
                    for (int i = 0; i < interfaces.Length; ++i)
                    {
                        propertyInfo = LookupPropertyInfo(interfaces[i], name, 
                                                          propertyType, flags);
                        if (propertyInfo != null)
                        {
                            break;
                        }
                    }
                }
                return propertyInfo;
            }
            else
            {
                throw new ArgumentException();
            }
        }

        //--------------------------------------------------------------------------
        // LookupEventInfo
        //--------------------------------------------------------------------------
        private static EventInfo LookupEventInfo(Type type, String eventName, BindingFlags flags)
        {
            EventInfo eventInfo;

            // Get the event from the type. If its not there and the type is
            // an interface, check the interfaces.
            eventInfo = type.GetEvent(eventName, flags);
            if (eventInfo == null && type.IsInterface)
            {
                Type[] interfaces = type.GetInterfaces();
                for (int i = 0; i < interfaces.Length; ++i)
                {
                    eventInfo = LookupEventInfo(interfaces[i], eventName, flags);
                    if (eventInfo != null)
                    {
                        break;
                    }
                }
            }
            return eventInfo;
        }

        //--------------------------------------------------------------------------
        // Other private functions
        //--------------------------------------------------------------------------
        private LVConvert Converter
        {
            get { return m_LVConvert; }
        }

        //--------------------------------------------------------------------------
        // Private fields
        //--------------------------------------------------------------------------
        int m_appDomain;
        System.Reflection.Emit.AssemblyBuilder m_asmBuilder;
        LVConvert m_LVConvert;
        LVLicenseContext m_runtimeLicenseContext;
        LVLicenseContext m_designtimeLicenseContext;
        SyncInvokeTable m_syncInvokeTable;
        private Hashtable m_guidTable ;         
        private object m_guidTableLock ;                        // Used to syncronize guidTable access.
    }   // end DNRuntime class

    //--------------------------------------------------------------------------
    // Internal Method and Delegate Defs
    //--------------------------------------------------------------------------
    internal delegate Object GetValueDelegate(Object obj, Object[] index);
    internal delegate void SetValueDelegate(Object obj, Object value, Object[] index);
    internal delegate Object InvokeDelegate(Object obj, Object[] parameters);

    //------------------------------------------------------------------------------
    //    LVLicenseContext
    //
    // This class defines methods and property that are used by LabVIEW to 
    // instantiate objects that contain license keys.
    //------------------------------------------------------------------------------
    internal sealed class LVLicenseContext : System.ComponentModel.LicenseContext
    {
        public LVLicenseContext(System.ComponentModel.LicenseUsageMode mode)
        {
            m_savedLicenseKeys = null;
            m_usageMode = mode;
        }

        public string GetSavedLicenseKey(string typeName)
        {
            Hashtable licenseKeys = m_savedLicenseKeys;
            if (licenseKeys == null)
            {
                return null;
            }
            return (string) (licenseKeys[typeName]);
        }

        public sealed override string GetSavedLicenseKey (Type type, Assembly resourceAssembly)
        {
            return GetSavedLicenseKey(type.FullName);
        }

        public void SetSavedLicenseKey(string typeName, string key)
        {
            if (m_savedLicenseKeys == null)
            {
                m_savedLicenseKeys = new Hashtable();
            }
            m_savedLicenseKeys[typeName] = key;
        }

        public sealed override void SetSavedLicenseKey (Type type, string key)
        {
            SetSavedLicenseKey (type.FullName, key);
        }

        public sealed override System.ComponentModel.LicenseUsageMode UsageMode
        {
            get { return m_usageMode; }
        }

        private Hashtable m_savedLicenseKeys;
        private System.ComponentModel.LicenseUsageMode m_usageMode;
    }   // end LVLicenseContext

} // end NationalInstruments.LabVIEW namespace
