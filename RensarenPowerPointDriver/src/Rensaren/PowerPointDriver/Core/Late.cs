using System;
using System.Reflection;

namespace Rensaren.PowerPointDriver.Core
{
    /// Calls into PowerPoint by name, for the members of an interface older than the one this
    /// is built against — a linked-in participant's DispId was fixed when it was compiled.
    public static class Late
    {
        const BindingFlags Read = BindingFlags.InvokeMethod | BindingFlags.GetProperty;

        public static object Get(object target, string name, params object[] arguments)
        {
            // With both flags set, the same name can be reached whether PowerPoint exposes it as a
            // method or as a property.
            return Invoke(target, name, Read, arguments);
        }

        public static int Int(object target, string name) { return Convert.ToInt32(Get(target, name)); }
        /// <summary>
        /// Any non-zero value counts as set, so msoTrue (-1) and 1 both read as true.
        /// </summary>
        public static bool Flag(object target, string name) { return Int(target, name) != 0; }

        public static void Set(object target, string name, object value)
        {
            Invoke(target, name, BindingFlags.SetProperty, new[] { value });
        }

        public static object Call(object target, string name, params object[] arguments)
        {
            return Invoke(target, name, BindingFlags.InvokeMethod, arguments);
        }

        static object Invoke(object target, string name, BindingFlags flags, object[] arguments)
        {
            // The exception is unwrapped so callers catch PowerPoint's own COM error instead of
            // the reflection wrapper.
            try { return target.GetType().InvokeMember(name, flags, null, target, arguments); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }
    }
}
