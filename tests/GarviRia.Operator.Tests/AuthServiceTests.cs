using GarviRia.Operator.Services;

namespace GarviRia.Operator.Tests;

[Collection("stand-in")]
public sealed class AuthServiceTests(StandInFixture server)
{
    [Fact]
    public async Task SignInYieldsTokenAndAdminFlag()
    {
        var auth = new AuthService(server.Settings());

        var admin = await auth.LoginAsync("admin", "admin");
        var op = await auth.LoginAsync("operator", "operator");

        Assert.True(admin.Ok);
        Assert.False(string.IsNullOrEmpty(admin.Token));
        Assert.Equal("admin", admin.Login);
        Assert.True(admin.IsAdmin);
        Assert.True(op.Ok);
        Assert.False(op.IsAdmin);
        // Each sign-in must get its own token; the admin flag comes from the sign-in reply.
        Assert.NotEqual(admin.Token, op.Token);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServersReason()
    {
        var r = await new AuthService(server.Settings()).LoginAsync("operator", "nope");

        Assert.False(r.Ok);
        Assert.Null(r.Token);
        // The server's refusal text must reach the caller unchanged, so this has to match the
        // server's wording exactly.
        Assert.Equal("Неверный логин или пароль", r.Error);
    }
}
