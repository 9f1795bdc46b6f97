/*
 * Checks that the multi-database actions show on the database list only while their service
 * assembly is loaded: restarting the host without it hides the same action in the same context.
 */
using Soneta.Business.Db;
using Soneta.Routing;
using Xunit;

public class PracaNaWieluBazachTests
{
    [Fact]
    public void RegisteredServiceShowsActionsOnDatabaseList_WithoutItHidesThem()
    {
        var world = Host.Start();
        var cx = world.ContextFor(typeof(DBItems));
        Assert.True(ActionHost.IsVisible(ActionHost.Find("Wiele baz danych/Dodaj operatora..."), cx));

        Host.Start(withPart1: false);
        Assert.False(ActionHost.IsVisible(ActionHost.Find("Wiele baz danych/Dodaj operatora..."), cx));
    }
}
