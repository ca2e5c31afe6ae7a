/*
 * Supplies the user names and roles offered for login by passing the call straight to
 * ILoginDirectoryRepository. No filtering, authorization or validation happens here, and
 * LoginUserOption replaces a null name or role with an empty string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application;

public sealed class LoginUserOption
{
    public string UserName { get; private set; }
    public string Role { get; private set; }

    public LoginUserOption(string userName, string role)
    {
        UserName = userName ?? string.Empty;
        Role = role ?? string.Empty;
    }
}

public sealed class LoginDirectoryService
{
    private readonly ILoginDirectoryRepository repository;

    public LoginDirectoryService(ILoginDirectoryRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// The repository's task is returned unchanged, so cancellation and errors surface exactly as
    /// the repository raises them.
    /// </summary>
    public Task<IReadOnlyList<LoginUserOption>> LoadAsync(CancellationToken cancellationToken)
    {
        return repository.LoadAsync(cancellationToken);
    }
}
