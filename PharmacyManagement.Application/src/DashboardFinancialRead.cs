/*
 * Turns financial facts into per-day, per-currency totals for a dashboard, and reads those facts
 * through a repository under an access policy. Summarize can filter by a named person, taken from
 * the recorded seller or from the movement's actor depending on the mode, then groups and sums.
 * Facts whose currency is missing or flagged fall into one group per day with a null currency.
 * That group's money totals are left null, but its counts still appear. The read service checks
 * access before, during and after the repository call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
  public sealed class DashboardFinancialFact
  {
    public int JournalEntryId { get; set; } public DateTime BusinessDay { get; set; }
    public string SourceType { get; set; } public string SourceId { get; set; }
    public string MovementActor { get; set; } public string OriginalSeller { get; set; } public string AttributionIssue { get; set; }
    public string CurrencyCode { get; set; } public string CurrencyIssue { get; set; }
    public decimal Revenue { get; set; } public decimal Cost { get; set; } public decimal Tax { get; set; }
    public int MovementCount { get; set; }
  }

  public sealed class DashboardFinancialTotal
  {
    public DateTime BusinessDay { get; internal set; } public string CurrencyCode { get; internal set; }
    public decimal? SalesRevenue { get; internal set; } public decimal? ReversedRevenue { get; internal set; }
    public decimal? NetRevenue { get; internal set; } public decimal? NetCost { get; internal set; } public decimal? NetTax { get; internal set; }
    public int MovementCount { get; internal set; }
    public int UnattributedCount { get; internal set; }
    public int CurrencyProblemCount { get; internal set; }
  }

  public static class DashboardFinancialProjection
  {
    public static IReadOnlyList<DashboardFinancialTotal> Summarize(
      IEnumerable<DashboardFinancialFact> facts,
      DashboardAttributionMode mode,
      string person)
    {
      if (facts == null) throw new ArgumentNullException(nameof(facts));
      if (!Enum.IsDefined(typeof(DashboardAttributionMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
      // An empty or whitespace person means no filter; a name longer than 200 characters after
      // trimming is rejected.
      person=(person??string.Empty).Trim(); if(person.Length>200)throw new ArgumentException("اسم الموظف يتجاوز الحد المسموح.",nameof(person));
      // In SellerPerformance mode a fact with an attribution issue has no actor, so it never
      // matches a named person and counts as unattributed.
      Func<DashboardFinancialFact,string> actor=f=>mode==DashboardAttributionMode.SellerPerformance
        ?(string.IsNullOrEmpty(f.AttributionIssue)?f.OriginalSeller:null):f.MovementActor;
      return facts.Where(f=>person.Length==0||string.Equals(actor(f),person,StringComparison.OrdinalIgnoreCase))
        .GroupBy(f=>new{Day=f.BusinessDay.Date,Currency=string.IsNullOrEmpty(f.CurrencyIssue)?NormalizeCurrency(f.CurrencyCode):null}).Select(g=>{
          var total=new DashboardFinancialTotal{BusinessDay=g.Key.Day,CurrencyCode=g.Key.Currency};
          // Movements with no usable actor count as unattributed even when no person filter is
          // set.
          total.MovementCount=g.Sum(f=>FactMovementCount(f));total.UnattributedCount=g.Where(f=>string.IsNullOrWhiteSpace(actor(f))).Sum(f=>FactMovementCount(f));
          total.CurrencyProblemCount=g.Where(f=>!string.IsNullOrEmpty(f.CurrencyIssue)||NormalizeCurrency(f.CurrencyCode)==null).Sum(f=>FactMovementCount(f));
          total.SalesRevenue=g.Key.Currency==null?(decimal?)null:g.Where(f=>f.SourceType=="SalesInvoice").Sum(f=>f.Revenue);
          // Cancellations and returns are negated. A return with Revenue -30 shows ReversedRevenue
          // 30; with a single sale of 100 that day, NetRevenue is 70 while SalesRevenue stays 100.
          total.ReversedRevenue=g.Key.Currency==null?(decimal?)null:-g.Where(f=>f.SourceType=="SalesInvoiceCancellation"||f.SourceType=="CommercialSalesReturn").Sum(f=>f.Revenue);
          total.NetRevenue=g.Key.Currency==null?(decimal?)null:g.Sum(f=>f.Revenue);
          total.NetCost=g.Key.Currency==null?(decimal?)null:g.Sum(f=>f.Cost);
          total.NetTax=g.Key.Currency==null?(decimal?)null:g.Sum(f=>f.Tax);
          return total;
        }).OrderBy(g=>g.BusinessDay).ThenBy(g=>g.CurrencyCode).ToList().AsReadOnly();
    }
    private static string NormalizeCurrency(string value)
    { return string.IsNullOrWhiteSpace(value)?null:value.Trim().ToUpperInvariant(); }
    private static int FactMovementCount(DashboardFinancialFact fact)
    { return fact.MovementCount<=0?1:fact.MovementCount; }
  }

  public sealed class DashboardFinancialReadService : IDashboardFinancialReadService
  {
    private readonly IDashboardFinancialReadRepository repository;
    private readonly OperationActor actor;
    private readonly Func<OperationActor,bool> policy;
    public DashboardFinancialReadService(
      IDashboardFinancialReadRepository repository,
      OperationActor actor,
      Func<OperationActor,bool> policy)
    {
      this.repository=repository??throw new ArgumentNullException(nameof(repository));
      if(actor==null)throw new ArgumentNullException(nameof(actor));
      // The actor is copied at construction, so later changes to the caller's object do not alter
      // which user the service checks.
      this.actor=new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole};
      this.policy=policy??throw new ArgumentNullException(nameof(policy));
    }
    private void Demand()
    {
      // Each check hands the policy a fresh copy, so the policy cannot change the stored actor.
      if(string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||
        !policy(new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole}))
        throw new UnauthorizedAccessException("تغيرت الجلسة أو صلاحية لوحة المؤشرات.");
    }
    public async Task<IReadOnlyList<DashboardFinancialFact>> ReadAsync(DateTime from,DateTime to,CancellationToken token)
    {
      token.ThrowIfCancellationRequested();Demand();
      // Demand is passed as a callback so the repository can re-check access during the read; the
      // check after the call stops data from being returned once access is gone.
      var result=await repository.ReadAsync(from,to,Demand,token).ConfigureAwait(false);
      token.ThrowIfCancellationRequested();Demand();return result;
    }
  }
}
