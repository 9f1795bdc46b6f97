// Stand-in for the host ERP's API: the action machinery (registration, visible actions, building a
// worker from a context and calling its action).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;

namespace Soneta.Routing
{
    public class ActionInfo
    {
        public Type List { get; init; }
        public Type Worker { get; init; }
        public MethodInfo Method { get; init; }
        public string Caption { get; init; }
    }

    public static class ActionHost
    {
        static readonly List<ActionInfo> actions = new();

        static ActionHost() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        /// <summary>Reads the Worker and Service attributes of the loaded add-on assemblies.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            actions.Clear();
            DBItems.Service = null;
            foreach (var assembly in assemblies)
            {
                foreach (var w in assembly.GetCustomAttributes<WorkerAttribute>())
                    foreach (var m in w.WorkerType.GetMethods())
                        if (m.GetCustomAttribute<ActionAttribute>() is ActionAttribute a)
                            actions.Add(new ActionInfo { List = w.DataType, Worker = w.WorkerType, Method = m, Caption = a.Caption });
                foreach (var s in assembly.GetCustomAttributes<ServiceAttribute>())
                    if (s.ServiceType == typeof(IPracaNaWieluBazachService))
                        DBItems.Service = (IPracaNaWieluBazachService)Activator.CreateInstance(s.ImplementationType);
            }
        }

        public static IEnumerable<ActionInfo> Actions(Type list) => actions.Where(a => a.List == list);

        public static ActionInfo Find(string caption) => actions.FirstOrDefault(a => a.Caption == caption);

        /// <summary>Asks the worker's static IsVisible&lt;Method&gt;, with or without the context.</summary>
        public static bool IsVisible(ActionInfo action, Context context)
        {
            DBItems.CurrentLogin = context.Login;
            var m = action.Worker.GetMethod("IsVisible" + action.Method.Name, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (m == null) return true;
            return (bool)m.Invoke(null, m.GetParameters().Length == 0 ? null : new object[] { context });
        }

        /// <summary>Creates the worker and fills its [Context] properties from the context.</summary>
        public static object Create(ActionInfo action, Context context)
        {
            DBItems.CurrentLogin = context.Login;
            return Fill(Activator.CreateInstance(action.Worker), context);
        }

        static object Fill(object target, Context context)
        {
            foreach (var p in target.GetType().GetProperties())
            {
                if (p.GetCustomAttribute<ContextAttribute>() == null || !p.CanWrite) continue;
                object value = p.PropertyType == typeof(Context) ? context : context[p.PropertyType, false];
                if (value == null && typeof(ContextBase).IsAssignableFrom(p.PropertyType))
                {
                    value = Fill(Activator.CreateInstance(p.PropertyType, context), context);
                    context.Set(value);
                }
                if (value != null) p.SetValue(target, value);
            }
            return target;
        }

        /// <summary>Calls the action of a worker made by Create.</summary>
        public static object Invoke(ActionInfo action, object worker)
        {
            try
            {
                return action.Method.Invoke(worker, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
