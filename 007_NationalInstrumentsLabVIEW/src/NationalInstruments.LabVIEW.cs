/*
 * Builds, at run time, a static method with any requested signature. The method packs its
 * arguments into an object array and forwards them to a native callback, then writes by-reference
 * results back and converts the return value. CreateCallbackHandler emits that method into a new
 * type and bakes the CallbackInfo values in as IL constants. On every call the emitted method
 * rebuilds a CallbackInfo, creates a CallbackHandler and invokes CallLabView. CallLabView turns
 * CallbackInfo.ViReference into an LVEventCallback and passes it the array wrapped in an ObjectId.
 * Because the native side and the emitted code share that same array, replaced elements become the
 * by-reference outputs.
 */
namespace NationalInstruments.LabVIEW
{
  using System;

  /// <summary>
  /// The emitted method rebuilds this from constants on every call, so it always sees the values
  /// captured when the handler type was created.
  /// </summary>
  public struct CallbackInfo
  {
    public IntPtr ViReference;
    public IntPtr UserParameter;
    public int Type;
    public IntPtr Cookie;
    public int Flags;
    /// <summary>
    /// The parameter order (viref, userParam, cookie, type, flags) differs from the field order,
    /// and the emitted IL pushes values in this order. The constructor lookup in
    /// CreateCallbackHandler matches these exact parameter types, so changing the signature breaks
    /// emission.
    /// </summary>
    public CallbackInfo(IntPtr viref, IntPtr userParam, IntPtr cookie, int type, int flags)
    {
      this.ViReference = viref;
      this.UserParameter = userParam;
      this.Type = type;
      this.Cookie = cookie;
      this.Flags = flags;
    }
  }

  /// <summary>
  /// The host function that an event calls: it gets the callback info and the event's arguments as
  /// an ObjectId of the argument array, whose elements it may replace for by-reference arguments,
  /// and hands back an ObjectId of the return value (an empty one for none), which is released here.
  /// </summary>
  [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
  public delegate ObjectId LVEventCallback(ref CallbackInfo info, ObjectId args);

  public sealed class CallbackHandler
  {
    /// <summary>
    /// Cached so IsVoid and IsNotVoid compare against a single Type instance.
    /// </summary>
    private static Type m_typeVoid = typeof(void);

    /// <summary>
    /// Must stay public and parameterless: CreateCallbackHandler checks for it, and the emitted
    /// method calls it through newobj on every invocation.
    /// </summary>
    public CallbackHandler()
    {
    }

    public object CallLabView(CallbackInfo info, object[] args, Type returnType)
    {
      // ViReference is treated as the address of a native cdecl function with the LVEventCallback
      // signature.
      LVEventCallback callback = (LVEventCallback)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(
        info.ViReference, typeof(LVEventCallback));
      ObjectId argsId = new ObjectId(args);
      try {
        // info is a local copy, so any change the callback makes through ref stays inside this
        // call.
        ObjectId resultId = callback(ref info, argsId);
        // Target is read before Finalize releases the result id.
        object result = resultId.Target;
        resultId.Finalize();
        // For a void or null returnType the result is discarded, and the emitted code pops the
        // null.
        return IsVoid(returnType) ? null : result;
      }
      finally {
        // Runs even when the callback throws, so the argument array's id is always released.
        argsId.Finalize();
      }
    }

    /// <summary>
    /// A null type counts as void, and IsNotVoid(null) is false, so null and typeof(void) are
    /// emitted identically.
    /// </summary>
    private static bool IsVoid(Type t)
    {
      if (t != null) {
        return m_typeVoid.Equals(t);
      }
      return true;
    }

    private static bool IsNotVoid(Type t)
    {
      if (t != null) {
        return !m_typeVoid.Equals(t);
      }
      return false;
    }

    /// <summary>
    /// Throws DNError(1000) when the public parameterless constructor or CallLabView(CallbackInfo,
    /// object[], Type) is missing. Returns the finished type, whose static methodName method
    /// forwards to CallLabView.
    /// </summary>
    public static Type CreateCallbackHandler(System.Reflection.Emit.ModuleBuilder mBuilder, string typeName, string methodName, Type[] parameterTypes, Type returnType, ref CallbackInfo lvCbkInfo)
    {
      Type handlerType = typeof(CallbackHandler);
      
      if (!(handlerType.GetConstructor(Type.EmptyTypes) != null 
        && handlerType.GetConstructor(Type.EmptyTypes).IsPublic)) {
          throw new DNError(1000);
      }
      

      Type[] types = { typeof(CallbackInfo), typeof(object[]), typeof(Type) };
      System.Reflection.MethodInfo mi = handlerType.GetMethod("CallLabView", types);
      if (mi == null) {
        throw new DNError(1000);
      }

      if (typeof(Array).GetMethod("Initialize", Type.EmptyTypes) == null) {
          throw new DNError(1000);
      }

      System.Reflection.Emit.TypeBuilder tBuilder = mBuilder.DefineType(typeName, System.Reflection.TypeAttributes.Public);

      System.Reflection.Emit.MethodBuilder methBuilder = tBuilder.DefineMethod(methodName, System.Reflection.MethodAttributes.Public|System.Reflection.MethodAttributes.Static, returnType, parameterTypes);
      // Zeroed locals let the return-value local serve as the default when a value-type result
      // comes back null.
      methBuilder.InitLocals = true;

      System.Reflection.Emit.ILGenerator ilGen = methBuilder.GetILGenerator();

      System.Type[] ilTypes = { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(int), typeof(int) };

      System.Reflection.ConstructorInfo cInfoCtor = typeof(CallbackInfo).GetConstructor(ilTypes);

      System.Reflection.Emit.LocalBuilder lvinfoBuilder = ilGen.DeclareLocal(typeof(CallbackInfo));
      System.Reflection.Emit.LocalBuilder paramBuilder = ilGen.DeclareLocal(typeof(object[]));
      System.Reflection.Emit.LocalBuilder handlerBuilder = ilGen.DeclareLocal(typeof(CallbackHandler));
      System.Reflection.Emit.LocalBuilder typeBuilder = null;
      System.Reflection.Emit.LocalBuilder retvalBuilder = null;

      if (IsNotVoid(returnType))
      {
        typeBuilder = ilGen.DeclareLocal(typeof(Type));
        retvalBuilder = ilGen.DeclareLocal(returnType);
      }

      // Pointer constants must be emitted at the process pointer width. On a 64-bit process
      // ToInt32 would overflow for addresses above the 32-bit range.
      if (IntPtr.Size == 8)
      {
        Type[] INTPTR_SIGNATURE = { typeof(long) };
        System.Reflection.ConstructorInfo ptrCtor = typeof(IntPtr).GetConstructor(INTPTR_SIGNATURE);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, lvCbkInfo.ViReference.ToInt64());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, lvCbkInfo.UserParameter.ToInt64());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, lvCbkInfo.Cookie.ToInt64());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);
      }
      else
      {
        Type[] INTPTR_SIGNATURE = { typeof(int) };
        System.Reflection.ConstructorInfo ptrCtor = typeof(IntPtr).GetConstructor(INTPTR_SIGNATURE);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, lvCbkInfo.ViReference.ToInt32());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, lvCbkInfo.UserParameter.ToInt32());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, lvCbkInfo.Cookie.ToInt32());
        ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, ptrCtor);
      }

      // The stack now holds viref, userParam and cookie, and these two ints complete the
      // constructor's arguments.
      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, lvCbkInfo.Type);
      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, lvCbkInfo.Flags);

      ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, cInfoCtor);
      ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, lvinfoBuilder);

      // Element i holds argument i. The method is static, so Ldarg 0 is the first declared
      // parameter.
      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, parameterTypes.Length);
      ilGen.Emit(System.Reflection.Emit.OpCodes.Newarr, typeof(object));
      ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, paramBuilder);

      int index = 0;
      Type t;
      while (index < parameterTypes.Length)
      {
        t = parameterTypes[index];
        bool byref = t.IsByRef;

        // A by-ref argument arrives as an address, so ldobj reads the value before boxing. For
        // example, with ref int the int& is read as int, then boxed into the array.
        if (t.HasElementType && byref) {
          t = t.GetElementType();
        }

        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, paramBuilder);
        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, index);
        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg, index);

        if (byref)
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldobj, t);
       
        if (t.IsValueType)
          ilGen.Emit(System.Reflection.Emit.OpCodes.Box, t);
        
        ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem_Ref);
        index++;
      }

      if (IsNotVoid(returnType)) {
        Type[] paramTypes = { typeof(RuntimeTypeHandle) };

        System.Reflection.MethodInfo GetTypeFromHandleMethod = typeof(System.Type).GetMethod("GetTypeFromHandle", paramTypes);

        // The Type object is stored so CallLabView receives the declared return type, while void
        // passes null instead.
        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldtoken, returnType);
        ilGen.EmitCall(System.Reflection.Emit.OpCodes.Call, GetTypeFromHandleMethod, null);
        ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, typeBuilder);
      }
        
      ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, handlerType.GetConstructor(Type.EmptyTypes) );

      ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, handlerBuilder);
      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, handlerBuilder);

      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, lvinfoBuilder);
      ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, paramBuilder);
      
      if (IsNotVoid(returnType))
        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, typeBuilder);
      else
        ilGen.Emit(System.Reflection.Emit.OpCodes.Ldnull);

      // CallLabView's object result stays on the stack through the copy-back loop, because each of
      // its steps consumes exactly what it pushes.
      ilGen.EmitCall(System.Reflection.Emit.OpCodes.Callvirt, mi, null);

      // Copies elements back into by-ref parameters after the callback may have replaced them,
      // using the same indices as the packing loop.
      index = 0;
      Type paramType;
      while (index < parameterTypes.Length)
      {
        paramType = parameterTypes[index];
        if (paramType.HasElementType && paramType.IsByRef) {
          paramType = paramType.GetElementType();

          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg, index);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, paramBuilder);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, index);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldelem_Ref);
          
          // A null element makes unbox throw NullReferenceException, and a boxed value of another
          // type makes it throw InvalidCastException.
          if (paramType.IsValueType) {
            ilGen.Emit(System.Reflection.Emit.OpCodes.Unbox, paramType);
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldobj, paramType);
            ilGen.Emit(System.Reflection.Emit.OpCodes.Stobj, paramType);
          }
          else {
            // castclass lets null through and throws InvalidCastException on a mismatched type.
            // For object it is skipped because every reference already fits.
            if (!paramType.Equals(typeof(object)))
              ilGen.Emit(System.Reflection.Emit.OpCodes.Castclass, paramType);

            ilGen.Emit(System.Reflection.Emit.OpCodes.Stind_Ref);
          }
        }

        index++;
      }

      // For void, the null left by CallLabView is popped so the stack is empty at ret.
      if (IsNotVoid(returnType))
      {
        if (returnType.IsValueType)
        {
          // A null result falls to l1, is popped, and is replaced by the zeroed local, so an int
          // return yields 0. A non-null result is unboxed and read.
          System.Reflection.Emit.Label l1 = ilGen.DefineLabel();
          System.Reflection.Emit.Label l2 = ilGen.DefineLabel();
          ilGen.Emit(System.Reflection.Emit.OpCodes.Dup);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Brfalse, l1);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Unbox, returnType);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldobj, returnType);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Br, l2);
          ilGen.MarkLabel(l1);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
          ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, retvalBuilder);
          ilGen.MarkLabel(l2);
        }
        else {
          if (!returnType.Equals(typeof(object)))
            ilGen.Emit(System.Reflection.Emit.OpCodes.Castclass, returnType);
        }
      }
      else
        ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);

      ilGen.Emit(System.Reflection.Emit.OpCodes.Ret);

      // CreateType completes the type, after which the builders can no longer add members.
      return tBuilder.CreateType();
    }
  }
}
