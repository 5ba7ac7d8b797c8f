// Test doubles for the rule tests: any interface as a proxy that keeps property values, records
// method calls and keeps event handlers so that a test can raise them.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

namespace CallaVik.Tests
{
    /// <summary>
    /// DispatchProxy.Create builds a type that derives from this class and implements T, so T must
    /// be an interface. Every member call on the proxy lands in Invoke, and the one Values map
    /// holds property values, event handlers (under the event's name) and method results.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        // Property values and method results by name; what is missing gives the type's default.
        public ConcurrentDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();

        public ConcurrentQueue<(string Name, object[] Args)> Calls { get; } = new ConcurrentQueue<(string, object[])>();

        public static (T Object, Fake<T> Fake) Create(params (string Name, object Value)[] values)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            var fake = (Fake<T>)(object)proxy;
            foreach (var (name, value) in values)
                fake.Values[name] = value;
            return (proxy, fake);
        }

        /// <summary>
        /// Calls the handlers that add_ combined under the event's name, with the Fake rather than
        /// the proxy as sender; with no handler stored, or one of another delegate type, nothing
        /// happens.
        /// </summary>
        public void Raise<TArgs>(string eventName, TArgs args)
            => (Values.TryGetValue(eventName, out var handler) ? handler as EventHandler<TArgs> : null)?.Invoke(this, args);

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            // Takes the text after the first underscore: "set_Speed" gives "Speed", and a name
            // with no underscore gives -1 + 1 = 0, so it stays whole.
            var member = name.Substring(name.IndexOf('_') + 1);
            // Accessors are told from plain methods only by these name prefixes, and accessor
            // calls are not recorded in Calls.
            if (name.StartsWith("set_"))
                Values[member] = args[0];
            else if (name.StartsWith("add_"))
                Values.AddOrUpdate(member, args[0], (_, old) => System.Delegate.Combine((System.Delegate)old, (System.Delegate)args[0]));
            else if (name.StartsWith("remove_"))
                Values.AddOrUpdate(member, (object)null, (_, old) => System.Delegate.Remove((System.Delegate)old, (System.Delegate)args[0]));
            else if (name.StartsWith("get_"))
                return Values.TryGetValue(member, out var value) ? value : Default(method.ReturnType);
            else
            {
                Calls.Enqueue((name, args));
                // A preset result answers every call of that method, whatever its arguments.
                if (Values.TryGetValue(name, out var result))
                    return result;
                // A completed Task lets code that awaits a method returning Task go on instead of
                // awaiting null.
                return method.ReturnType == typeof(Task) ? Task.CompletedTask : Default(method.ReturnType);
            }
            return null;
        }

        /// <summary>
        /// void is left out because Activator cannot create it; other value types give zero or
        /// false, and reference types give null.
        /// </summary>
        static object Default(Type type) => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
