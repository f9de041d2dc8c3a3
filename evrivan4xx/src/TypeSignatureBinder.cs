/*
 * A reflection Binder that picks members by exact type equality instead of by conversion rules.
 * The constructor arguments set the criteria: an optional required return type, and optional type
 * arguments that restrict matching to generic method definitions. SelectMethod and BindToMethod
 * scan the candidates in order and return the first one that passes, or null if none does. Several
 * matches are not ranked.
 */
using System;
using System.Reflection;
using System.Globalization;

sealed class TypeSignatureBinder : Binder {
    
    private Type returnType;
    
    private Type[] genericArguments;
    
    /// <summary>
    /// True only when the third constructor receives a non-empty array. The other constructors
    /// leave it false, and then only non-generic methods are accepted.
    /// </summary>
    private bool isGeneric;
    
    public TypeSignatureBinder() {
    }
    
    public TypeSignatureBinder(Type returnType) {
        this.returnType = returnType;
    }
    
    public TypeSignatureBinder(Type returnType, Type[] genericArguments) {
        this.returnType = returnType;
        this.genericArguments = genericArguments;
        this.isGeneric = ((genericArguments != null) 
                    && (genericArguments.Length > 0));
    }
    
    public override FieldInfo BindToField(BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture) {
        for (int i = 0; (i < match.Length); i = (i + 1)) {
            if (match[i].GetType().Equals(value.GetType())) {
                return match[i];
            }
        }
        return null;
    }
    
    public override MethodBase BindToMethod(BindingFlags bindingAttr, MethodBase[] match, ref object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state) {
        state = null;
        for (int i = 0; (i < match.Length); i = (i + 1)) {
            MethodBase method = match[i];
            // A generic definition is accepted only when type arguments were supplied, and a
            // non-generic method only when they were not.
            if ((this.isGeneric == method.IsGenericMethodDefinition)) {
                ParameterInfo[] parameters = method.GetParameters();
                // Parameters are compared with the runtime types of the arguments, so an argument
                // of a derived type does not match a parameter of its base type.
                if ((this.MatchesArguments(parameters, args) == true)) {
                    return method;
                }
            }
        }
        return null;
    }
    
    /// <summary>
    /// A cast that Convert.ChangeType cannot make returns null, but other conversion failures still
    /// propagate.
    /// </summary>
    public override object ChangeType(object value, Type type, CultureInfo culture) {
        try {
            return System.Convert.ChangeType(value, type);
        }
        catch (System.InvalidCastException) {
            return null;
        }
    }
    
    /// <summary>
    /// Nothing needs restoring, because BindToMethod never reorders args and always sets state to
    /// null.
    /// </summary>
    public override void ReorderArgumentArray(ref object[] args, object state) {
    }
    
    public override MethodBase SelectMethod(BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers) {
        MethodBase result = null;
        for (int i = 0; (i < match.Length); i = (i + 1)) {
            MethodBase method = match[i];
            if ((this.isGeneric != method.IsGenericMethodDefinition)) {
                continue;
            }
            // The arity check skips candidates before MakeGenericMethod runs. For example, with
            // one type argument, Foo<T, U> is skipped here.
            if (((this.isGeneric == true) 
                        && (method.GetGenericArguments().Length != this.genericArguments.Length))) {
                continue;
            }
            MethodInfo methodInfo = (method as MethodInfo);
            if ((methodInfo != null)) {
                if ((this.isGeneric == true)) {
                    try {
                        // Closing the method turns Foo<T>(T) with int into Foo<int>(int), so the
                        // checks below see concrete types. If closing throws, the candidate is
                        // skipped.
                        method = (methodInfo = methodInfo.MakeGenericMethod(this.genericArguments));
                    }
                    catch (System.Exception) {
                        continue;
                    }
                }
                // A null returnType accepts any return type. Constructors are not MethodInfo, so
                // they skip this check.
                if ((this.returnType != null)) {
                    if ((methodInfo.ReturnType.Equals(this.returnType) == false)) {
                        continue;
                    }
                }
            }
            if ((MatchesTypes(method.GetParameters(), types) == true)) {
                result = method;
                break;
            }
        }
        return result;
    }
    
    public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type returnType, Type[] indexes, ParameterModifier[] modifiers) {
        for (int i = 0; (i < match.Length); i = (i + 1)) {
            if ((match[i].GetType().Equals(returnType) == true)) {
                if ((MatchesTypes(match[i].GetIndexParameters(), indexes) == true)) {
                    return match[i];
                }
            }
        }
        return null;
    }
    
    private bool MatchesArguments(ParameterInfo[] parameters, object[] args) {
        int count = parameters.Length;
        if ((count != args.Length)) {
            return false;
        }
        for (int i = 0; (i < count); i = (i + 1)) {
            if ((parameters[i].ParameterType.Equals(args[i].GetType()) 
                        == false)) {
                return false;
            }
        }
        return true;
    }
    
    /// <summary>
    /// Both counts must match, and each parameter type must equal the requested type exactly. A ref
    /// parameter therefore needs the by-ref Type.
    /// </summary>
    private static bool MatchesTypes(ParameterInfo[] parameters, Type[] types) {
        int count = parameters.Length;
        if ((count != types.Length)) {
            return false;
        }
        for (int i = 0; (i < count); i = (i + 1)) {
            if ((parameters[i].ParameterType.Equals(types[i]) == false)) {
                return false;
            }
        }
        return true;
    }
}
