using System;
using System.Reflection;
using System.Reflection.Emit;

namespace A
{
    /// <summary>
    /// Fills every static non-public field of a type, resolved from a metadata token, with a
    /// delegate that calls a method resolved from another token.
    /// </summary>
    internal class MethodBinder
    {
        private static readonly ModuleHandle module;

        static MethodBinder()
        {
            if (Type.GetTypeFromHandle(VU.X()) != null)
            {
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
            }
        }

        public static void Bind(int typeToken, int methodToken, int declaringTypeToken)
        {
            Type type;
            MethodInfo methodInfo;
            try
            {
                type = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                // 16777215 means no declaring type was given. Otherwise the declaring type handle
                // is passed, so a method on a generic type resolves against that instantiation.
                if (declaringTypeToken == 16777215)
                {
                    methodInfo = (MethodInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken));
                }
                else
                {
                    methodInfo = (MethodInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken), module.ResolveTypeHandle(declaringTypeToken));
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Every matching field is offered the same delegate. A field that cannot take it
            // throws inside the loop and is skipped by the empty catch.
            FieldInfo[] fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo fieldInfo = fields[i];
                try
                {
                    Delegate value;
                    // Static methods bind directly. Instance methods need a wrapper that takes the
                    // target as its first argument.
                    if (methodInfo.IsStatic)
                    {
                        value = Delegate.CreateDelegate(fieldInfo.FieldType, methodInfo);
                    }
                    else
                    {
                        ParameterInfo[] parameters = methodInfo.GetParameters();
                        // num counts the target plus the parameters. For example, a method with 2
                        // parameters gives num 3 and loads arguments 0 to 2.
                        int num = parameters.Length + 1;
                        Type[] array = RU.X(num);
                        // Instance methods on value types take this by reference, so the first
                        // wrapper parameter is a by-ref of the declaring type.
                        if (methodInfo.DeclaringType.IsValueType)
                        {
                            array[0] = methodInfo.DeclaringType.MakeByRefType();
                        }
                        else
                        {
                            array[0] = Type.GetTypeFromHandle(NU.X());
                        }
                        for (int j = 1; j < num; j++)
                        {
                            array[j] = parameters[j - 1].ParameterType;
                        }
                        // The owner type and skipVisibility let the wrapper call non-public
                        // members.
                        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, methodInfo.ReturnType, array, type, skipVisibility: true);
                        ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                        // Ldarg_0 to Ldarg_3 have short forms. From index 4 on, Ldarg_S takes a
                        // byte index, which limits the wrapper to 255 arguments.
                        ilGenerator.Emit(OpCodes.Ldarg_0);
                        if (num > 1)
                        {
                            ilGenerator.Emit(OpCodes.Ldarg_1);
                        }
                        if (num > 2)
                        {
                            ilGenerator.Emit(OpCodes.Ldarg_2);
                        }
                        if (num > 3)
                        {
                            ilGenerator.Emit(OpCodes.Ldarg_3);
                        }
                        if (num > 4)
                        {
                            for (int j = 4; j < num; j++)
                            {
                                ilGenerator.Emit(OpCodes.Ldarg_S, (byte)j);
                            }
                        }
                        // Callvirt or Call is chosen by the field's accessibility, not by the
                        // method. With Call there is no virtual dispatch.
                        ilGenerator.Emit(fieldInfo.IsFamilyOrAssembly ? OpCodes.Callvirt : OpCodes.Call, methodInfo);
                        ilGenerator.Emit(OpCodes.Ret);
                        // The delegate is of the resolved type itself. SetValue therefore succeeds
                        // only for fields of that type, and the catch skips the rest.
                        value = dynamicMethod.CreateDelegate(type);
                    }
                    fieldInfo.SetValue(null, value);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Like MethodBinder, but the wrapper allocates a new instance with Newobj and returns it, with
    /// no leading target argument.
    /// </summary>
    internal class ConstructorBinder
    {
        private static readonly ModuleHandle module;

        static ConstructorBinder()
        {
            if (Type.GetTypeFromHandle(VU.X()) != null)
            {
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
            }
        }

        public static void Bind(int typeToken, int constructorToken, int declaringTypeToken)
        {
            Type type;
            ConstructorInfo constructorInfo;
            try
            {
                type = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                if (declaringTypeToken == 16777215)
                {
                    constructorInfo = (ConstructorInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken));
                }
                else
                {
                    constructorInfo = (ConstructorInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken), module.ResolveTypeHandle(declaringTypeToken));
                }
            }
            catch (Exception)
            {
                throw;
            }
            FieldInfo[] fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo fieldInfo = fields[i];
                try
                {
                    ParameterInfo[] parameters = constructorInfo.GetParameters();
                    int num = parameters.Length;
                    Type[] array = RU.X(num);
                    for (int j = 0; j < num; j++)
                    {
                        array[j] = parameters[j].ParameterType;
                    }
                    DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, constructorInfo.DeclaringType, array, type, skipVisibility: true);
                    ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                    // Here num counts only constructor parameters, so a parameterless constructor
                    // loads no arguments.
                    if (num > 0)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_0);
                    }
                    if (num > 1)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_1);
                    }
                    if (num > 2)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_2);
                    }
                    if (num > 3)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_3);
                    }
                    if (num > 4)
                    {
                        for (int j = 4; j < num; j++)
                        {
                            ilGenerator.Emit(OpCodes.Ldarg_S, (byte)j);
                        }
                    }
                    ilGenerator.Emit(OpCodes.Newobj, constructorInfo);
                    ilGenerator.Emit(OpCodes.Ret);
                    Delegate value = dynamicMethod.CreateDelegate(type);
                    fieldInfo.SetValue(null, value);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Binds a wrapper that runs a constructor on existing storage passed by reference as the first
    /// argument. It returns nothing.
    /// </summary>
    internal class ConstructorCallBinder
    {
        private static readonly ModuleHandle module;

        static ConstructorCallBinder()
        {
            if (Type.GetTypeFromHandle(VU.X()) != null)
            {
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
            }
        }

        public static void Bind(int typeToken, int constructorToken, int declaringTypeToken)
        {
            Type type;
            ConstructorInfo constructorInfo;
            try
            {
                type = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                if (declaringTypeToken == 16777215)
                {
                    constructorInfo = (ConstructorInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken));
                }
                else
                {
                    constructorInfo = (ConstructorInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken), module.ResolveTypeHandle(declaringTypeToken));
                }
            }
            catch (Exception)
            {
                throw;
            }
            FieldInfo[] fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo fieldInfo = fields[i];
                try
                {
                    ParameterInfo[] parameters = constructorInfo.GetParameters();
                    int num = parameters.Length + 1;
                    Type[] array = RU.X(num);
                    // The first argument is always a by-ref of the declaring type, so num is at
                    // least 1 and the num > 0 branch always runs.
                    array[0] = constructorInfo.DeclaringType.MakeByRefType();
                    for (int j = 1; j < num; j++)
                    {
                        array[j] = parameters[j - 1].ParameterType;
                    }
                    DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, (Type)null, array, type, skipVisibility: true);
                    ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                    if (num > 0)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_0);
                    }
                    if (num > 1)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_1);
                    }
                    if (num > 2)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_2);
                    }
                    if (num > 3)
                    {
                        ilGenerator.Emit(OpCodes.Ldarg_3);
                    }
                    if (num > 4)
                    {
                        for (int j = 4; j < num; j++)
                        {
                            ilGenerator.Emit(OpCodes.Ldarg_S, (byte)j);
                        }
                    }
                    // Call rather than Newobj runs the constructor on the referenced storage
                    // without allocating.
                    ilGenerator.Emit(OpCodes.Call, constructorInfo);
                    ilGenerator.Emit(OpCodes.Ret);
                    Delegate value = dynamicMethod.CreateDelegate(type);
                    fieldInfo.SetValue(null, value);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
