/*
 * Loads the two add-on assemblies and builds the demo world. With no argument, or "list", it
 * prints each list's actions and marks the hidden ones. Otherwise it finds the named action,
 * requires it to be visible in its list's context, creates its worker and applies name=value
 * arguments to the worker's parameter objects. It then invokes the worker, prints the result or
 * the error message, and dumps every database's rows and configurations. It returns 1 for an
 * unknown or hidden action and 0 otherwise, even when the action fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Routing;

// The host's part: loads both add-ons, builds the demo world, lists the visible actions or runs one.
ActionHost.Load(typeof(IxmeRa.BaseWorker).Assembly, typeof(Soneta.PracaNaWieluBazach.PracaNaWieluBazachService).Assembly);
var world = new DemoWorld();
var lists = new[] { typeof(DBItems), typeof(Operators), typeof(DokHandlowe), typeof(KontaktyOsoby) };

if (args.Length == 0 || args[0] == "list")
{
    foreach (var list in lists)
    {
        Console.WriteLine("Lista " + list.Name + ":");
        var cx = world.ContextFor(list);
        foreach (var a in ActionHost.Actions(list))
            Console.WriteLine("  " + a.Caption + (ActionHost.IsVisible(a, cx) ? "" : " (ukryta)"));
    }
    return 0;
}

var action = ActionHost.Find(args[0]);
if (action == null)
{
    Console.WriteLine("Nie ma akcji " + args[0]);
    return 1;
}
var context = world.ContextFor(action.List);
if (!ActionHost.IsVisible(action, context))
{
    Console.WriteLine("Akcja " + action.Caption + " jest niedostępna na liście " + action.List.Name);
    return 1;
}
var worker = ActionHost.Create(action, context);
foreach (var arg in args.Skip(1))
{
    // Splits at the first '='. For example, "Path=a=b" gives name Path and value a=b.
    var (name, value) = (arg[..arg.IndexOf('=')], arg[(arg.IndexOf('=') + 1)..]);
    // SMTPServer also goes to the office's mail configuration, besides any worker parameter with
    // that name.
    if (name == "SMTPServer")
        world.Biuro.Config<BusinessModule.BusinessConfig>().Mail.SMTPServer = value;
    // Targets are the worker's properties that hold ContextBase objects. A name is set on every
    // one of them that has a writable property of that name.
    var targets = worker.GetType().GetProperties().Select(p => p.GetValue(worker)).OfType<ContextBase>();
    foreach (var target in targets)
        if (target.GetType().GetProperty(name) is { CanWrite: true } p)
            p.SetValue(target, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, value)
                : typeof(Row).IsAssignableFrom(p.PropertyType) ? context.Session.Database.Rows.First(r => p.PropertyType.IsInstanceOfType(r) && r.ToString() == value)
                : Convert.ChangeType(value, p.PropertyType));
}
try
{
    Console.WriteLine("Wynik: " + ActionHost.Invoke(action, worker));
}
catch (Exception e)
{
    Console.WriteLine("Błąd: " + e.Message);
}
// Databases are printed in name order, so the output does not depend on the dictionary's order.
foreach (var db in Database.All.Values.OrderBy(d => d.Name))
{
    Console.WriteLine("Baza " + db.Name + ":");
    foreach (var row in db.Rows.ToList())
        Console.WriteLine("  " + Describe(row));
    foreach (var config in db.Configs.OrderBy(c => c.GetType().Name))
        Console.WriteLine("  " + config.GetType().Name + ": " + string.Join(", ", Values(config, "")));
}
return 0;

// One line a row: its type and its plain properties.
static string Describe(Row row)
{
    var values = Values(row, "")
        .Concat(row.Features.Definitions.Select(f => f + "=" + row.Features[f]));
    return row.GetType().Name + ": " + string.Join(", ", values);
}

// Plain properties; a nested object of the host (not a row) by its own plain properties.
static IEnumerable<string> Values(object o, string path) => o.GetType().GetProperties()
    .Where(p => p.GetIndexParameters().Length == 0 && p.Name is not ("Session" or "Database" or "IsAdded" or "IsDeleted" or "Features"))
    .SelectMany(p => p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(decimal) || p.PropertyType == typeof(DateTime) || typeof(Row).IsAssignableFrom(p.PropertyType)
        ? new[] { path + p.Name + "=" + p.GetValue(o) }
        : p.PropertyType.IsClass && p.PropertyType.Namespace?.StartsWith("Soneta") == true && p.GetValue(o) is { } v ? Values(v, path + p.Name + ".") : []);
