/*
 * Loads an account balance from a repository and checks permission both before and after the
 * repository call. The caller's actor is copied once, so both checks judge the same user name and
 * role. The overload without an actor passes null, so its copy has no user name and is always
 * refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace PharmacyManagement.Application
{
public sealed class AccountBalanceReadService : IAccountBalanceReadService
{private readonly IAccountBalanceReadRepository repository;
private readonly Func<OperationActor,bool> canRead;
/// <summary>
/// A null canRead becomes a predicate that returns false, so the service then refuses every reader.
/// </summary>
public AccountBalanceReadService(IAccountBalanceReadRepository repository, Func<OperationActor,bool> canRead=null)
{this.repository=repository??throw new ArgumentNullException(nameof(repository));this.canRead=canRead??(_=>false);}
private void Authorize(OperationActor actor)
{if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||!canRead(actor))throw new UnauthorizedAccessException("لا تملك صلاحية قراءة رصيد الحساب.");}
public Task<decimal> LoadAsync(AccountBalanceReadRequest request)
{
if(request==null)throw new ArgumentNullException(nameof(request));
return LoadAsync(request,null,CancellationToken.None);
}
/// <summary>Authorizes first and fails closed; callers receive only a neutral denied reply.</summary>
public async Task<decimal> LoadAsync(AccountBalanceReadRequest request,OperationActor actor,CancellationToken cancellationToken)
{
if(request==null)throw new ArgumentNullException(nameof(request));
OperationActor captured=new OperationActor{UserName=actor?.UserName,UserRole=actor?.UserRole};
Authorize(captured);
cancellationToken.ThrowIfCancellationRequested();
decimal balance=await repository.LoadAsync(request,cancellationToken).ConfigureAwait(false);
// canRead is asked again after the await, so the balance is returned only if the copied actor is
// still approved.
cancellationToken.ThrowIfCancellationRequested();Authorize(captured);
return balance;
}
}
}
