using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Melvavel.LocalApi.Tests;

public sealed class ApiStartTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Health_answers_with_the_database_up()
    {
        var health = await api.Factory.CreateClient().GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("database").GetBoolean());
    }

    [Fact]
    public async Task A_demo_user_signs_in_and_reads_itself()
    {
        var me = await (await api.AsAsync("cashier")).GetFromJsonAsync<JsonElement>("/api/v1/auth/me");
        Assert.Equal("cashier.demo", me.GetProperty("username").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Factory.CreateClient().GetAsync("/api/v1/auth/me")).StatusCode);
    }
}
