using System;
using System.Linq;
using Soneta.Business;
using Soneta.Routing;
using Xunit;

// The host's machinery and the demo world are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the host on the example's demo world, as the example does.</summary>
static class Host
{
    public static DemoWorld Start(bool withPart1 = true)
    {
        if (withPart1)
            ActionHost.Load(typeof(IxmeRa.BaseWorker).Assembly, typeof(Soneta.PracaNaWieluBazach.PracaNaWieluBazachService).Assembly);
        else
            ActionHost.Load(typeof(IxmeRa.BaseWorker).Assembly);
        return new DemoWorld();
    }

    /// <summary>Builds the worker of an action on its list's context; set changes its params.</summary>
    public static object Create(DemoWorld world, string caption, Action<object> set = null)
    {
        var action = ActionHost.Find(caption);
        var worker = ActionHost.Create(action, world.ContextFor(action.List));
        foreach (var prms in worker.GetType().GetProperties().Select(p => p.GetValue(worker)).OfType<ContextBase>())
            set?.Invoke(prms);
        return worker;
    }

    /// <summary>What the run writes to the log (standard output).</summary>
    public static string Log(Action run)
    {
        var console = Console.Out;
        var log = new System.IO.StringWriter();
        Console.SetOut(log);
        try { run(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Runs a visible action as the host does.</summary>
    public static object Run(DemoWorld world, string caption, Action<object> set = null)
    {
        var action = ActionHost.Find(caption);
        Assert.True(ActionHost.IsVisible(action, world.ContextFor(action.List)));
        return ActionHost.Invoke(action, Create(world, caption, set));
    }
}
