using MongoDB.Driver;

namespace MongoDbRepositories.Tests;

/// <summary>
/// One short test a job of the repository, through the services as a host registers them and the
/// real driver against the stand-in server.
/// </summary>
public class RepositoryJobTests
{
    [Fact]
    public async Task Insert_then_read_back_with_row_security()
    {
        using var host = new TestHost();
        await host.SeedSettingsAsync<Invoice>(writeRoles: ["clerk"], readRoles: ["clerk"]);
        host.As("alice", "clerk");
        await host.Repository.InsertManyAsync([new Invoice { Number = "A-1", Amount = 10.5m }, new Invoice { Number = "A-2", Amount = 2m }]);

        var mine = await host.Repository.FindAllAsync<Invoice>();
        Assert.Equal(["A-1", "A-2"], mine.Select(i => i.Number).Order());
        Assert.All(mine, i => Assert.Equal(host.Tenant, i.TenantId));
        Assert.All(mine, i => Assert.Equal("alice", i.CreatedBy));
        Assert.Equal(10.5m, mine.Single(i => i.Number == "A-1").Amount);

        host.As("bob", "guest");
        Assert.Empty(await host.Repository.FindAllAsync<Invoice>());
        Assert.Equal(2, (await host.Repository.FindAllAsync<Invoice>(applyRowLevelSecurity: false)).Count);
    }

    [Fact]
    public async Task Upsert_then_save()
    {
        using var host = new TestHost(options => options.CreatePermission = Security.CreatePermissionMode.Off);
        host.As("alice", "clerk");
        var invoice = new Invoice { ItemId = "inv-1", Number = "U-1", Amount = 1m };

        Assert.True(await host.Repository.UpsertAsync(invoice));
        invoice.Amount = 5m;
        Assert.False(await host.Repository.UpsertAsync(invoice));
        await host.Repository.SaveAsync(new Invoice { ItemId = "inv-1", Number = "U-1b" });

        var stored = await host.Repository.FindOneAsync<Invoice>(i => i.ItemId == "inv-1");
        Assert.Equal("U-1b", stored!.Number);
        Assert.Equal(5m, stored.Amount);
        Assert.Equal(1, await host.Repository.GetDocumentCountAsync<Invoice>(i => true));
    }
}
