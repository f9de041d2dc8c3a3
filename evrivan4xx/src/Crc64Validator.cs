using System;
using System.Reflection;

/// <summary>
/// Every member forwards to TypeInitializer.cb, which receives its arguments as an object array in
/// parameter order.
/// </summary>
internal static class Crc64Validator
{
    private static readonly ulong[] table;

    internal static bool Validate(String value)
    {
        Object[] args = new Object[] {
            value
        };
        // The result comes back boxed and is unboxed to bool, so any other result type throws
        // InvalidCastException.
        return (bool)TypeInitializer.cb(5836257, MethodBase.GetMethodFromHandle(MethodBase.GetCurrentMethod().MethodHandle, typeof(Crc64Validator).TypeHandle), null, args);
    }

    static Crc64Validator()
    {
        TypeInitializer.cb(5836243, null, null, null);
    }
}
