// Stand-in for Word: what COM does between Word and the add-in. Word's interop types are the
// add-in's own embedded types, which this program cannot name, so every object Word hands the add-in
// is a proxy that takes the add-in's interface calls and makes them on the stand-in object by name,
// as IDispatch would, wrapping what comes back in the interface the call expects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Rensaren.WordStandIn {
    public sealed class Dispatch : RealProxy, IRemotingTypeInfo {
        private const string Interop = "Microsoft.Office.Interop.Word";
        // One proxy for each object, so the add-in can compare the objects it is handed by reference.
        private static readonly ConditionalWeakTable<object, object> Proxies = new ConditionalWeakTable<object, object>();
        public readonly object Target;

        private Dispatch(object target) : base(target.GetType()) { Target = target; }

        public string TypeName { get; set; }

        /// <summary>The proxy casts to any of Word's interfaces, as a COM object answers QueryInterface.</summary>
        public bool CanCastTo(Type type, object o) {
            return type.IsInstanceOfType(Target) || type.IsInterface && type.Namespace == Interop;
        }

        /// <summary>The add-in's view of a stand-in object; plain values pass as they are.</summary>
        public static object Wrap(object target) {
            if (!(target is MarshalByRefObject) || RemotingServices.IsTransparentProxy(target)) return target;
            return Proxies.GetValue(target, t => new Dispatch(t).GetTransparentProxy());
        }

        public static object Unwrap(object value) {
            if (value == null || !RemotingServices.IsTransparentProxy(value)) return value;
            var proxy = RemotingServices.GetRealProxy(value) as Dispatch;
            return proxy == null ? value : proxy.Target;
        }

        public override IMessage Invoke(IMessage message) {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args;
            try {
                object result;
                string name = method.Name;
                if (name.StartsWith("add_", StringComparison.Ordinal) || name.StartsWith("remove_", StringComparison.Ordinal)) {
                    bool add = name.StartsWith("add_", StringComparison.Ordinal);
                    ((WordApp)Target).Listen(name.Substring(add ? 4 : 7), (Delegate)args[0], add);
                    result = null;
                } else result = Call(name, args);
                return new ReturnMessage(Back(result, method.ReturnType, method.DeclaringType), args, args.Length, call.LogicalCallContext, call);
            } catch (TargetInvocationException error) {
                return new ReturnMessage(error.InnerException, call);
            } catch (Exception error) {
                return new ReturnMessage(error, call);
            }
        }

        private object Call(string name, object[] args) {
            var method = Target.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null) throw new MissingMemberException(Target.GetType().Name, name);
            var parameters = method.GetParameters();
            var values = new object[args.Length];
            for (int i = 0; i < args.Length; i++) {
                // An argument left out crosses as null, since reflection would refuse Missing.
                object value = args[i] == Type.Missing ? null : Unwrap(args[i]);
                var type = parameters[i].ParameterType;
                // Enumerations cross as their numbers, and numbers as the type the member takes.
                if (value != null && !type.IsInstanceOfType(value) && value is IConvertible && type != typeof(object))
                    value = Convert.ChangeType(value, type);
                values[i] = value;
            }
            return method.Invoke(Target, values);
        }

        private static object Back(object result, Type type, Type declaring) {
            if (result == null || type == typeof(void)) return null;
            if (type.IsEnum) return Enum.ToObject(type, result);
            if (type == typeof(IEnumerator)) return Items((IEnumerator)result);
            if (type.IsPrimitive && !type.IsInstanceOfType(result)) return Convert.ChangeType(result, type);
            return Wrap(result);
        }

        private static IEnumerator Items(IEnumerator items) {
            var wrapped = new List<object>();
            while (items.MoveNext()) wrapped.Add(Wrap(items.Current));
            return wrapped.GetEnumerator();
        }
    }
}
