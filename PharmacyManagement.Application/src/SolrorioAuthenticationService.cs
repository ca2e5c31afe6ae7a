/*
 * Authenticates a user name and password against a credential repository and wraps the outcome in
 * SolrorioLoginResult. Input is rejected as InvalidInput, without calling the repository, when the
 * trimmed user name or the untrimmed password is empty or longer than 50 characters. A null
 * account from the repository becomes InvalidCredentials; otherwise the account is returned with
 * Success.
 */
using System;

namespace PharmacyManagement.Application;

public sealed class SolrorioLoginResult
{
    private SolrorioLoginResult(SolrorioLoginStatus status, SolrorioAccount? account)
    {
        Status = status;
        Account = account;
    }

    public SolrorioLoginStatus Status { get; private set; }
    public SolrorioAccount? Account { get; private set; }

    /// <summary>
    /// Success is reserved for Succeeded, so a failed result always has a null Account.
    /// </summary>
    public static SolrorioLoginResult Failed(SolrorioLoginStatus status)
    {
        if (status == SolrorioLoginStatus.Success) throw new ArgumentException("Use Succeeded for a successful result.", nameof(status));
        return new SolrorioLoginResult(status, null);
    }

    /// <summary>
    /// A successful result always carries a non-null account.
    /// </summary>
    public static SolrorioLoginResult Succeeded(SolrorioAccount account)
    {
        if (account is null) throw new ArgumentNullException(nameof(account));
        return new SolrorioLoginResult(SolrorioLoginStatus.Success, account);
    }
}

public sealed class SolrorioAuthenticationService : ISolrorioAuthenticationService
{
    private readonly ISolrorioCredentialRepository repository;

    public SolrorioAuthenticationService(ISolrorioCredentialRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public SolrorioLoginResult Authenticate(SolrorioLoginRequest request)
    {
        var userName = (request?.UserName ?? string.Empty).Trim();
        var password = request?.Password ?? string.Empty;

        if (userName.Length == 0 || password.Length == 0 || userName.Length > 50 || password.Length > 50)
            return SolrorioLoginResult.Failed(SolrorioLoginStatus.InvalidInput);

        var account = repository.Authenticate(userName, password);
        return account is null
            ? SolrorioLoginResult.Failed(SolrorioLoginStatus.InvalidCredentials)
            : SolrorioLoginResult.Succeeded(account);
    }
}
