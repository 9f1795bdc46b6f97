/*
 * Adds two office operators with different flags, and gives the first a password and CRM settings.
 * Registers three roles under fresh Guids in the office's role collection and links two of them to
 * the first operator's default entitle. SelectOperators puts both operators into a list's context.
 */
using System;
using Soneta.Business.App;

/// <summary>The office's operators and roles; the first operator's entitle holds two of them.</summary>
public partial class DemoWorld
{
    public Operator Operator1, Operator2;
    public Role Ksiegowa, Kadry, PulpitKlienta;

    partial void AddOperatorzy()
    {
        Operator1 = Add(Biuro, new Operator { Name = "Anna", FullName = "Anna Nowak", Trusted = true, Extension = { AllowDevelopment = true, ClientLicenceNumber = "L-17" } });
        Operator2 = Add(Biuro, new Operator { Name = "Piotr", FullName = "Piotr Lis", IsOperatorNet = true, Locked = true, Extension = { AllowConversion = true } });
        Operator1.ResetPassword("anna1");
        Add(Biuro, new OperatorCrmSettings { Operator = Operator1, Email = "anna@biuro.pl", Podpis = "Anna Nowak, Biuro" });
        var roles = Biuro.GetRoles(Session);
        foreach (var r in new[] { Ksiegowa = new Role { Name = "Księgowa" }, Kadry = new Role { Name = "Kadry" }, PulpitKlienta = new Role { Name = "Pulpit klienta", IsRoleNet = true } })
            roles[r.Guid = Guid.NewGuid()] = r;
        Add(Biuro, new EntitleRole(Operator1.GetDefaultEntitle(), Ksiegowa.Guid));
        Add(Biuro, new EntitleRole(Operator1.GetDefaultEntitle(), Kadry.Guid));
    }

    partial void SelectOperators(Soneta.Business.Context cx) => cx.Set(new[] { Operator1, Operator2 });
}
