/*
 * Turns a user name and password into an AuthenticationResult by walking a gateway through a fixed
 * sequence: input check, operational readiness, manager existence, credential check, role lookup
 * and security stamp lookup. Each denial after the credential check is audited as LoginDenied, and
 * a successful sign-in is audited as Login before the result is built. AuthenticationResult can
 * only be created through its factories. Every failure carries empty identity fields, and every
 * success carries a non-blank, trimmed employee ID.
 */
using System;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

public sealed class AuthenticationRequest
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Immutable login outcome. The private constructor forces callers through Failed, Succeeded or
/// SucceededExternal, and null strings become empty so consumers never see null.
/// </summary>
public sealed class AuthenticationResult
{
    public AuthenticationStatus Status { get; }
    public string UserName { get; }
    public string Role { get; }
    public string EmployeeId { get; }
    public string SecurityStamp { get; }

    private AuthenticationResult(
        AuthenticationStatus status,
        string? userName,
        string? role,
        string? employeeId,
        string? securityStamp)
    {
        Status = status;
        UserName = userName ?? string.Empty;
        Role = role ?? string.Empty;
        EmployeeId = employeeId ?? string.Empty;
        SecurityStamp = securityStamp ?? string.Empty;
    }

    /// <summary>
    /// Rejects Success so a successful status cannot be produced without an employee ID; every
    /// field except Status is empty.
    /// </summary>
    public static AuthenticationResult Failed(AuthenticationStatus status)
    {
        if (status == AuthenticationStatus.Success)
            throw new ArgumentException("Use Succeeded for a successful result.", nameof(status));

        return new AuthenticationResult(status, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Validates before building: the employee ID and security stamp must be non-blank, and the
    /// role must be accepted by EmployeeRoles.TryGetKind. The role is stored normalized and the ID
    /// and stamp trimmed, so an employee ID of " 17 " is stored as "17"; the user name is stored as
    /// given.
    /// </summary>
    public static AuthenticationResult Succeeded(string userName, string role, string employeeId,
        string securityStamp)
    {
        if (string.IsNullOrWhiteSpace(employeeId))
            throw new ArgumentException("A successful login needs the verified employee ID.", nameof(employeeId));
        if (!EmployeeRoles.TryGetKind(role, out _))
            throw new ArgumentException("A successful login needs a supported employee role.", nameof(role));
        if (string.IsNullOrWhiteSpace(securityStamp))
            throw new ArgumentException("A successful login needs the verified account security stamp.", nameof(securityStamp));

        return new AuthenticationResult(
            AuthenticationStatus.Success,
            userName,
            EmployeeRoles.Normalize(role),
            employeeId.Trim(),
            securityStamp.Trim());
    }

    /// <summary>
    /// Only the employee ID is checked here; the role is stored exactly as given and the security
    /// stamp is empty.
    /// </summary>
    public static AuthenticationResult SucceededExternal(string userName, string role, string employeeId)
    {
        if (string.IsNullOrWhiteSpace(employeeId))
            throw new ArgumentException("A successful login needs the verified employee ID.", nameof(employeeId));
        return new AuthenticationResult(AuthenticationStatus.Success, userName, role, employeeId.Trim(), string.Empty);
    }
}

public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IAuthenticationGateway gateway;

    public AuthenticationService(IAuthenticationGateway gateway)
    {
        this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    public AuthenticationResult Authenticate(AuthenticationRequest request)
    {
        // A null request is treated like empty fields and ends in InvalidInput rather than an
        // exception. The user name is trimmed but the password is not, so spaces around a password
        // stay significant.
        var userName = (request?.UserName ?? string.Empty).Trim();
        var password = request?.Password ?? string.Empty;

        if (userName.Length == 0 || password.Length == 0)
            return AuthenticationResult.Failed(AuthenticationStatus.InvalidInput);

        // Reached only after the input check, so empty submissions never touch the gateway.
        gateway.EnsureOperationalReady();

        // Without a manager the result asks for setup before any credential is checked, and no
        // audit entry is written.
        if (!gateway.HasManager())
            return AuthenticationResult.Failed(AuthenticationStatus.ManagerSetupRequired);

        var employeeId = gateway.AuthenticateEmployeeId(userName, password);
        if (string.IsNullOrWhiteSpace(employeeId))
        {
            // Failed attempts must never include the submitted password or any other secret.
            AuditDeniedLogin(gateway, userName, "Invalid credentials.");
            return AuthenticationResult.Failed(AuthenticationStatus.InvalidCredentials);
        }

        // A null role becomes empty, fails IsKnown and is reported as UnsupportedRole.
        var role = gateway.GetEmployeeRoleById(employeeId) ?? string.Empty;
        if (!EmployeeRoles.IsKnown(role))
        {
            AuditDeniedLogin(gateway, userName, "Unsupported employee role.");
            return AuthenticationResult.Failed(AuthenticationStatus.UnsupportedRole);
        }

        // The normalized role is what goes into both the success audit and the result.
        role = EmployeeRoles.Normalize(role);
        var securityStamp = gateway.GetEmployeeSecurityStampById(employeeId);
        if (string.IsNullOrWhiteSpace(securityStamp))
        {
            AuditDeniedLogin(gateway, userName, "Employee security stamp unavailable.");
            return AuthenticationResult.Failed(AuthenticationStatus.UnsupportedRole);
        }

        // The success audit is written before the result is built. Unlike the denial audits it is
        // not wrapped in try/catch, so an exception here propagates out of Authenticate.
        gateway.WriteAudit(
            "Login",
            "Security",
            "User signed in.",
            new OperationActor { UserName = userName, UserRole = role });

        return AuthenticationResult.Succeeded(userName, role, employeeId, securityStamp);
    }

    /// <summary>
    /// Writes a LoginDenied entry with an empty role. Any exception from WriteAudit is swallowed,
    /// so the caller still receives the failed result.
    /// </summary>
    private static void AuditDeniedLogin(IAuthenticationGateway gateway, string userName, string reason)
    {
        try
        {
            gateway.WriteAudit("LoginDenied", "Security", reason, new OperationActor { UserName = userName, UserRole = string.Empty });
        }
        catch
        {
            // The login decision must not disclose credentials or hide the denial because audit logging failed.
        }
    }
}
