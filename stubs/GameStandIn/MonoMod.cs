// Stand-in for MonoMod.RuntimeDetour: a hook is kept in a table that the stand-in game's hooked methods
// call through, instead of patching machine code. The On.RoR2 events use the same table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private readonly MethodBase _target;
        private readonly Delegate _detour;

        public Hook(MethodBase target, Delegate detour)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _detour = detour ?? throw new ArgumentNullException(nameof(detour));
            HookTable.Add(target, detour);
        }

        public void Dispose() => HookTable.Remove(_target, _detour);
    }

    /// <summary>
    /// The detours on each hooked method. The newest detour runs first; each gets an orig delegate of
    /// its own first parameter's type that calls the next, and the last calls the method's own body.
    /// </summary>
    public static class HookTable
    {
        private static readonly Dictionary<string, List<Delegate>> Detours = new Dictionary<string, List<Delegate>>();

        private static string Key(MethodBase m) =>
            m.DeclaringType.FullName + "." + m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName)) + ")";

        public static void Add(MethodBase target, Delegate detour)
        {
            lock (Detours)
            {
                if (!Detours.TryGetValue(Key(target), out var list)) Detours[Key(target)] = list = new List<Delegate>();
                list.Add(detour);
            }
        }

        public static void Remove(MethodBase target, Delegate detour)
        {
            lock (Detours)
                if (Detours.TryGetValue(Key(target), out var list)) list.Remove(detour);
        }

        /// <summary>The one method of this name that type declares.</summary>
        public static MethodBase Find(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

        /// <summary>Runs type.name through its detours. args hold self first for an instance method.</summary>
        public static object Call(Type type, string name, Func<object[], object> body, params object[] args)
        {
            var target = Find(type, name);
            Delegate[] chain;
            lock (Detours)
                chain = Detours.TryGetValue(Key(target), out var list) ? list.ToArray() : Array.Empty<Delegate>();
            return Step(chain, chain.Length - 1, body, args);
        }

        private static object Step(Delegate[] chain, int index, Func<object[], object> body, object[] args)
        {
            if (index < 0) return body(args);
            var detour = chain[index];
            var origType = detour.Method.GetParameters()[0].ParameterType;
            Func<object[], object> next = a => Step(chain, index - 1, body, a);
            var orig = MakeDelegate(origType, next);
            try
            {
                return detour.DynamicInvoke(new object[] { orig }.Concat(args).ToArray());
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static Delegate MakeDelegate(Type delegateType, Func<object[], object> next)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void)) call = Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, call, parameters).Compile();
        }
    }
}
