using Xunit;

namespace DaltaNia.Tests;

[Collection("server")]
public sealed class ApplicationManagerTests
{
    private readonly ServerFixture _fixture;

    public ApplicationManagerTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Initialize_WrongSecretFails_GoodCredentialsGiveToken()
    {
        var bad = await ApplicationManager.Initialize(ServerFixture.AppId, "wrong-secret");
        Assert.False(bad.ReturnValue);

        await _fixture.InitializeAsync();
        Assert.True(ApplicationManager.SetupCompletedSuccessfully);
        Assert.Equal(ServerFixture.AppId, ApplicationManager.AppId);
        Assert.False(string.IsNullOrEmpty(ApplicationManager.AccessToken?.Token));
    }
}
