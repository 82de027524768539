// Stand-in for the detour library (namespaces MonoMod.RuntimeDetour and MonoMod.RuntimeDetour.HookGen),
// done with Harmony patches. A hook replaces an instance method for every caller: the hook delegate
// gets orig (a delegate of its first parameter's type that runs the original method), then the
// instance, then the method's arguments. Only void methods are hooked here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;
        private bool applied;

        // A new hook is applied at once.
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
            Apply();
        }

        // Applying an applied hook again changes nothing.
        public void Apply()
        {
            if (applied) return;
            HookEndpointManager.Add(from, to);
            applied = true;
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("stubs.MonoMod.RuntimeDetour");

        // The hooks on each patched method, the last added outermost.
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set just before orig calls the original method, so that the patch lets that one call through.
        [ThreadStatic]
        private static bool runOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks.Add(method, chain = new List<Delegate>());
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hookDelegate);
        }

        // Undoes the hook that was added with an equal delegate (same method and target).
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain))
                chain.Remove(hookDelegate);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runOriginal)
            {
                runOriginal = false;
                return true;
            }
            if (hooks[__originalMethod].Count == 0) return true;
            CallHook(__originalMethod, hooks[__originalMethod].Count - 1, __instance, __args);
            return false;
        }

        // Calls the hook at depth with an orig that goes one hook down; below the last hook, the original method.
        private static void CallHook(MethodBase method, int depth, object instance, object[] args)
        {
            if (depth < 0)
            {
                runOriginal = true;
                method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }
            Delegate hook = hooks[method][depth];
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            ParameterExpression[] origParameters = origType.GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType))
                .ToArray();
            Expression callNext = Expression.Call(
                typeof(HookEndpointManager).GetMethod(nameof(CallHook), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(method, typeof(MethodBase)),
                Expression.Constant(depth - 1),
                Expression.Convert(origParameters[0], typeof(object)),
                Expression.NewArrayInit(typeof(object), origParameters.Skip(1).Select(parameter => Expression.Convert(parameter, typeof(object)))));
            Delegate orig = Expression.Lambda(origType, callNext, origParameters).Compile();
            try
            {
                hook.DynamicInvoke(new object[] { orig, instance }.Concat(args).ToArray());
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
