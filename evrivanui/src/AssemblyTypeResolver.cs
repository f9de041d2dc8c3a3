/*
 * Loads the first assembly referenced by the running assembly whose full name starts with a
 * prefix, then resolves types in it by dotted name and reaches constructors, methods, properties
 * and static fields through reflection. ResolveType, CreateInstance and GetStaticFieldValue read
 * the assembly stored by the constructor; the method and property helpers use an object's runtime
 * type or a given type.
 */
using System;
using System.Reflection;

public class AssemblyTypeResolver
{
	private readonly string namespacePrefix;

	private readonly Assembly assembly;

	/// <summary>
	/// The assembly prefix doubles as the namespace prefix.
	/// </summary>
	public AssemblyTypeResolver(string assemblyPrefix)
		: this(assemblyPrefix, assemblyPrefix)
	{
	}

	public AssemblyTypeResolver(string assemblyPrefix, string namespacePrefix)
	{
		this.namespacePrefix = namespacePrefix;
		assembly = null;
		AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
		for (int i = 0; i < referencedAssemblies.Length; i++)
		{
			AssemblyName assemblyName = referencedAssemblies[i];
			// References are checked in order and the first match wins; with no match the assembly
			// stays null.
			if (assemblyName.FullName.StartsWith(assemblyPrefix))
			{
				assembly = Assembly.Load(assemblyName);
				return;
			}
		}
	}

	public Type ResolveType(string typeName)
	{
		Type type = null;
		string[] parts = typeName.Split('.');
		// The first segment is joined to the namespace prefix; each later segment names a nested
		// type looked up with NonPublic only, so "A.B" finds A, then its non-public nested B.
		if (parts.Length != 0)
		{
			type = assembly.GetType(namespacePrefix + LocalizedText.bh(46922) + parts[0]);
		}
		for (int i = 1; i < parts.Length; i++)
		{
			type = type.GetNestedType(parts[i], BindingFlags.NonPublic);
		}
		return type;
	}

	public object CreateInstance(string typeName, params object[] args)
	{
		ConstructorInfo[] constructors = ResolveType(typeName).GetConstructors();
		// Each public constructor is tried with the same arguments, failures are swallowed, and
		// the first instance built is returned, or null if none builds.
		for (int i = 0; i < constructors.Length; i++)
		{
			ConstructorInfo constructorInfo = constructors[i];
			try
			{
				return constructorInfo.Invoke(args);
			}
			catch
			{
			}
		}
		return null;
	}

	public object InvokeMethod(object target, string methodName, params object[] args)
	{
		return InvokeInstanceMethod(target, methodName, args);
	}

	public object InvokeInstanceMethod(object target, string methodName, object[] args)
	{
		return InvokeMethodInternal(target.GetType(), target, methodName, args);
	}

	public object InvokeMethodOfType(Type type, object target, string methodName, params object[] args)
	{
		return InvokeMethodInternal(type, target, methodName, args);
	}

	public object InvokeMethodInternal(Type type, object target, string methodName, object[] args)
	{
		// Only instance methods are searched, public and non-public.
		return type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
	}

	public object GetPropertyValue(object target, string propertyName)
	{
		return GetPropertyValueOfType(target.GetType(), target, propertyName);
	}

	public object GetPropertyValueOfType(Type type, object target, string propertyName)
	{
		return type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target, null);
	}

	public object GetStaticFieldValue(string typeName, string fieldName)
	{
		return ResolveType(typeName).GetField(fieldName).GetValue(null);
	}
}
