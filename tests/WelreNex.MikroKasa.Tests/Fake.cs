/*
 * Implements any interface T via DispatchProxy, handing each call (property getters as get_ names)
 * by method name and arguments to one handler.
 */
using System;
using System.Reflection;

namespace WelreNex.MikroKasa.Tests
{
    /// <summary>Náhrada rozhraní: každé volání předá jménem metody obsluze.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<string, object[], object> m_handler;

        public static T Create(Func<string, object[], object> handler)
        {
            T proxy = Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy).m_handler = handler;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            object result = m_handler(targetMethod.Name, args ?? new object[0]);
            Type type = targetMethod.ReturnType;
            // A null answer becomes the default value for a value-type return, since a bool or int
            // result cannot be null.
            return result ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }
}
