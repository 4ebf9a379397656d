using GARNODOR.Core.Identity;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Identity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class ServicesUserTests
{
    [Fact]
    public async Task First_admin_signs_in_manages_users_and_sign_ins_are_in_the_login_history()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var accounts = host.Services.GetRequiredService<IUserAccountService>();
        var currentUser = host.Services.GetRequiredService<ICurrentUserService>();
        using var scope = host.Services.CreateScope();
        var history = scope.ServiceProvider.GetRequiredService<ILoginHistoryRepository>();

        await File.WriteAllTextAsync(UserAccountService.GetSettingsPath(), "{ unreadable");
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.CreateFirstAdminAsync("eve", "Eve", "password-9"));
        Assert.Equal("{ unreadable", await File.ReadAllTextAsync(UserAccountService.GetSettingsPath()));
        File.Delete(UserAccountService.GetSettingsPath());

        Assert.False(await accounts.HasAnyUsersAsync());
        var admin = await accounts.CreateFirstAdminAsync("ana", "Ana Admin", "correct-horse");
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.CreateFirstAdminAsync("bob", "Bob", "password-2"));

        Assert.Null(await accounts.AuthenticateAsync("ana", "wrong-password"));
        var signedIn = await accounts.AuthenticateAsync("ANA", "correct-horse");
        Assert.Equal(admin.Id, signedIn?.Id);
        Assert.NotNull(signedIn!.LastLoginAtLocal);
        currentUser.SignIn(signedIn);
        await history.RecordAsync(signedIn.Username, signedIn.DisplayName, "SignedIn");
        Assert.True(currentUser.IsAdmin);

        var rep = await accounts.CreateAsync("raj", "Raj", UserRoles.Rep, "rep-password");
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.CreateAsync("Raj", "Raj again", UserRoles.Rep, "rep-password"));
        await accounts.UpdateAsync(rep.Id, "Raj Rep", UserRoles.Rep, isActive: true, newPassword: "new-rep-password");
        Assert.Null(await accounts.AuthenticateAsync("raj", "rep-password"));
        Assert.Equal("Raj Rep", (await accounts.AuthenticateAsync("raj", "new-rep-password"))?.DisplayName);
        await accounts.DeleteAsync(rep.Id);

        Assert.Equal(["ana"], (await accounts.GetAllAsync()).Select(u => u.Username));
        var page = await history.GetPagedAsync(1, 20);
        Assert.Equal(("ana", "SignedIn"), (page.Items.Single().Username, page.Items.Single().EventType));
    }

    [Fact]
    public async Task The_last_active_admin_cannot_be_demoted_deactivated_or_deleted()
    {
        using var host = new TestHost();
        var accounts = host.Services.GetRequiredService<IUserAccountService>();
        var admin = await accounts.CreateFirstAdminAsync("ana", "Ana", "correct-horse");

        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.UpdateAsync(admin.Id, "Ana", UserRoles.Rep, true, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.UpdateAsync(admin.Id, "Ana", UserRoles.Admin, false, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.DeleteAsync(admin.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.CreateAsync("bob", "Bob", UserRoles.Rep, "short"));

        var second = await accounts.CreateAsync("kim", "Kim", UserRoles.Admin, "kim-password");
        await accounts.UpdateAsync(admin.Id, "Ana", UserRoles.Rep, true, null);
        Assert.False((await accounts.GetByIdAsync(admin.Id))!.IsAdmin);
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.UpdateAsync(second.Id, "Kim", UserRoles.Admin, false, null));
    }

    [Fact]
    public async Task Password_hashes_are_salted_and_a_deactivated_user_cannot_sign_in()
    {
        using var host = new TestHost();
        var accounts = host.Services.GetRequiredService<IUserAccountService>();
        var admin = await accounts.CreateFirstAdminAsync("ana", "Ana", "same-password");
        var rep = await accounts.CreateAsync("raj", "Raj", UserRoles.Rep, "same-password");

        Assert.NotEqual(admin.PasswordHash, rep.PasswordHash);
        Assert.DoesNotContain("same-password", await File.ReadAllTextAsync(UserAccountService.GetSettingsPath()));
        await accounts.UpdateAsync(rep.Id, "Raj", UserRoles.Rep, isActive: false, newPassword: null);
        Assert.Null(await accounts.AuthenticateAsync("raj", "same-password"));
    }

    [Fact]
    public async Task Reps_may_change_only_their_own_or_unowned_records_and_orphaned_assignments()
    {
        using var host = new TestHost();
        var accounts = host.Services.GetRequiredService<IUserAccountService>();
        var currentUser = host.Services.GetRequiredService<ICurrentUserService>();
        await accounts.CreateFirstAdminAsync("ana", "Ana", "correct-horse");
        var raj = await accounts.CreateAsync("raj", "Raj", UserRoles.Rep, "rep-password");
        var left = await accounts.CreateAsync("lee", "Lee", UserRoles.Rep, "rep-password");
        await accounts.UpdateAsync(left.Id, "Lee", UserRoles.Rep, isActive: false, newPassword: null);

        Assert.False(currentUser.CanModify(""));
        var changes = 0;
        currentUser.CurrentUserChanged += () => changes++;
        currentUser.SignIn(raj);

        Assert.True(currentUser.CanModify("RAJ"));
        Assert.True(currentUser.CanModify(""));
        Assert.False(currentUser.CanModify("ana"));
        Assert.False(await currentUser.CanModifyAssignmentAsync("ana"));
        Assert.True(await currentUser.CanModifyAssignmentAsync("lee"));
        currentUser.SignOut();
        Assert.Equal((2, false, ""), (changes, currentUser.IsSignedIn, currentUser.Username));
    }
}
