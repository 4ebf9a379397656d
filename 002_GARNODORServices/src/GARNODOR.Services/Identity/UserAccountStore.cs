using GARNODOR.Core.Identity;

namespace GARNODOR.Services.Identity;

/// <summary>The contents of <c>users.json</c>: the accounts and the next id to hand out.</summary>
public class UserAccountStore
{
    public List<UserAccount> Users { get; set; } = new();
    public int NextId { get; set; } = 1;
}
