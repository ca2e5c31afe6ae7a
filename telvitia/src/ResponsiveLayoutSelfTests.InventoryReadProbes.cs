/*
 * Test doubles for the responsive-layout self-tests: fake customer, inventory-post and
 * inventory-read services that either answer at once with fixed data or return tasks tied to
 * TaskCompletionSource objects the test finishes later. This lets a test decide when each
 * asynchronous load completes, and inspect the requests and cancellation tokens it was given.
 * Several probes check that the OperationActor they receive still says "original-user" and then
 * change that same object, so a caller that passes one shared actor object again fails on its next
 * call. The synchronous Load members of the integrity and alert probes throw, so only their
 * asynchronous methods work. A form subclass exposes protected InventoryDataForm helpers to the
 * tests.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        private sealed partial class PendingCustomerService : CustomerRecoveryService
        {
            /// <summary>
            /// Each entry's task stays unfinished until the test sets its result, exception or
            /// cancellation; Tokens below is a second list of cancellation tokens kept beside it.
            /// </summary>
            internal readonly List<TaskCompletionSource<IReadOnlyList<SalesCustomer>>> Pending =
                new List<TaskCompletionSource<IReadOnlyList<SalesCustomer>>>();

            internal readonly List<System.Threading.CancellationToken> Tokens =
                new List<System.Threading.CancellationToken>();
        }

        /// <summary>
        /// In-memory customer service that keeps only the last created or updated customer. Setting
        /// FailRead makes every read throw, so a test can make a load fail, clear the flag and
        /// check recovery.
        /// </summary>
        private class CustomerRecoveryService : ISalesCustomerService
        {
            internal bool FailRead;
            internal int Creates;
            internal int Updates;
            internal SalesCustomer Last;

            public virtual Task<IReadOnlyList<SalesCustomer>> GetAllAsync(
                OperationActor actor,
                System.Threading.CancellationToken token)
            {
                // Not an async method, so an already-cancelled token throws
                // OperationCanceledException to the caller directly instead of returning a
                // cancelled task; a FailRead exception from GetAll also escapes synchronously.
                token.ThrowIfCancellationRequested();
                return Task.FromResult(GetAll());
            }

            public IReadOnlyList<SalesCustomer> GetAll()
            {
                if (FailRead)
                {
                    throw new InvalidOperationException("Simulated read failure");
                }

                // The result holds zero or one customer, never more, because only Last is stored.
                return Last == null ? new SalesCustomer[0] : new[] { Last };
            }

            public string Create(SalesCustomer customer, OperationActor actor)
            {
                Creates++;
                // Every created customer gets the same fixed ID and replaces the previous Last, so
                // two creates leave one stored customer and Creates equal to 2.
                customer.CustomerId = "C-RECOVERY";
                Last = customer;
                return customer.CustomerId;
            }

            public bool Update(SalesCustomer customer, OperationActor actor)
            {
                Updates++;
                Last = customer;
                return true;
            }

            public IReadOnlyList<string> GetCustomerNames() => new string[0];
            public IReadOnlyList<string> GetPhoneNumbers() => new string[0];
            /// <summary>
            /// All three lookups ignore their argument and return Last, which is null until a
            /// Create or Update has run.
            /// </summary>
            public SalesCustomer FindById(string value) => Last;
            public SalesCustomer FindByName(string value) => Last;
            public SalesCustomer FindByPhone(string value) => Last;
        }

        /// <summary>
        /// Post service that counts calls and checks that the actor it receives has not been
        /// changed by an earlier call.
        /// </summary>
        private sealed class InventoryContextProbe : IInventoryPostService
        {
            internal int Calls;
            internal Action OnPost;

            public InventoryPostResult Post(
                InventoryPostRequest request,
                OperationActor actor)
            {
                // Both name and role must still match. The name is overwritten below, so a second
                // Post with the same actor object throws here instead of counting.
                if (actor.UserName != "original-user" ||
                    actor.UserRole != "original-role")
                {
                    throw new Exception(
                        "Inventory context lost its captured actor.");
                }
                Calls++;
                actor.UserName = "mutated-collaborator";
                // The hook runs after Calls is increased and the actor is changed, but before the
                // result is returned, so a test can act while a post is in progress.
                OnPost?.Invoke();
                // The last flag is false on the first accepted call (Calls is 1) and true from the
                // second one on (Calls is 2 or more).
                return new InventoryPostResult(
                    request.SourceId,
                    2,
                    5,
                    3,
                    Calls > 1);
            }
        }

        /// <summary>
        /// Snapshot reader whose loads stay pending until the test completes them, looked up by
        /// medicine name.
        /// </summary>
        private sealed class InventoryScreenReadProbe :
            IInventoryOperationReadService
        {
            internal readonly Dictionary<string, TaskCompletionSource<InventoryOperationReadSnapshot>> Pending =
                new Dictionary<string, TaskCompletionSource<InventoryOperationReadSnapshot>>();
            internal readonly Dictionary<string, System.Threading.CancellationToken> Tokens =
                new Dictionary<string, System.Threading.CancellationToken>();

            /// <summary>
            /// This probe supports snapshots only; calling the medicine lookup throws
            /// NotSupportedException synchronously.
            /// </summary>
            public Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(
                OperationActor actor,
                System.Threading.CancellationToken cancellation) =>
                throw new NotSupportedException();

            public Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(
                InventoryOperationReadRequest request,
                OperationActor actor,
                System.Threading.CancellationToken cancellation)
            {
                // Created without RunContinuationsAsynchronously, unlike the report probes, so
                // continuations may run inline on the thread that completes it.
                var completion =
                    new TaskCompletionSource<InventoryOperationReadSnapshot>();
                // A second request for the same medicine name replaces the earlier entry, so only
                // the latest completion source and token for each name can be reached here.
                Pending[request.MedicineName] = completion;
                Tokens[request.MedicineName] = cancellation;
                return completion.Task;
            }
        }

        /// <summary>
        /// Read service that checks the actor and records how many calls it got and the most recent
        /// cancellation token.
        /// </summary>
        private sealed class InventorySessionReadProbe :
            IInventoryOperationReadService
        {
            internal int Calls;
            internal System.Threading.CancellationToken Token;
            internal Func<Task<IReadOnlyList<InventoryMedicineLookupRow>>> Lookup;

            public Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(
                OperationActor actor,
                System.Threading.CancellationToken cancellation)
            {
                // Only the user name is checked. LoadMedicinesAsync then changes it to
                // "mutated-reader", so any later call from either method that gets the same actor
                // object throws.
                if (actor.UserName != "original-user")
                {
                    throw new Exception(
                        "Read session lost its captured actor.");
                }
                Calls++;
                // Overwritten on each call, so only the latest token is kept.
                Token = cancellation;
                actor.UserName = "mutated-reader";
                // Lookup must be assigned before this call; the function the test supplies decides
                // when and how the medicine list finishes.
                return Lookup();
            }

            public Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(
                InventoryOperationReadRequest request,
                OperationActor actor,
                System.Threading.CancellationToken cancellation)
            {
                if (actor.UserName != "original-user")
                {
                    throw new Exception(
                        "Snapshot session lost its captured actor.");
                }
                Calls++;
                Token = cancellation;
                // Snapshots finish at once with the requested name, the number 3 and an empty
                // movement list, and do not change the actor.
                return Task.FromResult(new InventoryOperationReadSnapshot(
                    request.MedicineName,
                    3,
                    new List<InventoryMovementReadRow>()));
            }
        }

        /// <summary>
        /// Records every snapshot request in call order; Requests, Tokens and Pending grow
        /// together, so the same index refers to the same call.
        /// </summary>
        private sealed class MovementReportReadProbe : IInventoryOperationReadService
        {
            internal readonly List<InventoryOperationReadRequest> Requests =
                new List<InventoryOperationReadRequest>();
            internal readonly List<System.Threading.CancellationToken> Tokens =
                new List<System.Threading.CancellationToken>();
            internal readonly List<
                TaskCompletionSource<InventoryOperationReadSnapshot>> Pending =
                new List<TaskCompletionSource<InventoryOperationReadSnapshot>>();
            internal Func<Task<IReadOnlyList<InventoryMedicineLookupRow>>> Lookup;
            internal System.Threading.CancellationToken LookupToken;

            public Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(
                OperationActor actor,
                System.Threading.CancellationToken cancellation)
            {
                LookupToken = cancellation;
                // With no Lookup set, the medicine list finishes at once and is empty; the token
                // is recorded either way.
                return Lookup != null
                    ? Lookup()
                    : Task.FromResult<
                        IReadOnlyList<InventoryMedicineLookupRow>>(
                            new List<InventoryMedicineLookupRow>());
            }

            public Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(
                InventoryOperationReadRequest request,
                OperationActor actor,
                System.Threading.CancellationToken cancellation)
            {
                Requests.Add(request);
                Tokens.Add(cancellation);
                var completion =
                    new TaskCompletionSource<InventoryOperationReadSnapshot>();
                Pending.Add(completion);
                return completion.Task;
            }
        }

        /// <summary>
        /// Report repository whose summary and turnover loads stay pending.
        /// RunContinuationsAsynchronously keeps continuations from running inline on the thread
        /// that sets the result.
        /// </summary>
        private sealed class InventoryOperationalReportReadProbe :
            IInventoryOperationalReportRepository
        {
            internal readonly List<InventoryMovementSummaryRequest> SummaryRequests =
                new List<InventoryMovementSummaryRequest>();
            internal readonly List<
                TaskCompletionSource<OperationalReportResult>> SummaryPending =
                new List<TaskCompletionSource<OperationalReportResult>>();
            internal readonly List<
                TaskCompletionSource<OperationalReportResult>> TurnoverPending =
                new List<TaskCompletionSource<OperationalReportResult>>();

            /// <summary>
            /// Cancellation is never observed; a load ends only when the test completes the
            /// matching SummaryPending entry.
            /// </summary>
            public Task<OperationalReportResult> LoadMovementSummaryAsync(
                InventoryMovementSummaryRequest request,
                System.Threading.CancellationToken cancellation)
            {
                SummaryRequests.Add(request);
                var completion =
                    new TaskCompletionSource<OperationalReportResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                SummaryPending.Add(completion);
                return completion.Task;
            }

            /// <summary>
            /// Turnover requests are not recorded; only their completion sources are kept, in call
            /// order.
            /// </summary>
            public Task<OperationalReportResult> LoadTurnoverAsync(
                InventoryTurnoverRequest request,
                System.Threading.CancellationToken cancellation)
            {
                var completion =
                    new TaskCompletionSource<OperationalReportResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                TurnoverPending.Add(completion);
                return completion.Task;
            }
        }

        /// <summary>
        /// Integrity repository that implements both contracts but only supports the asynchronous
        /// one.
        /// </summary>
        private sealed class InventoryIntegrityReadProbe :
            IInventoryIntegrityReadRepository,
            IAsyncInventoryIntegrityReadRepository
        {
            internal readonly List<
                TaskCompletionSource<OperationalReportResult>> Pending =
                new List<TaskCompletionSource<OperationalReportResult>>();

            /// <summary>
            /// Throws so that any code path still using the synchronous load fails the test.
            /// </summary>
            public OperationalReportResult Load()
            {
                throw new NotSupportedException(
                    "Use the asynchronous inventory integrity contract.");
            }

            public Task<OperationalReportResult> LoadAsync(
                System.Threading.CancellationToken cancellation)
            {
                var completion =
                    new TaskCompletionSource<OperationalReportResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                Pending.Add(completion);
                return completion.Task;
            }
        }

        /// <summary>
        /// Alert repository that records each request and its pending completion at the same index.
        /// </summary>
        private sealed class InventoryAlertAsyncReadProbe :
            IInventoryAlertRepository,
            IAsyncInventoryAlertRepository
        {
            internal readonly List<
                TaskCompletionSource<OperationalReportResult>> Pending =
                new List<TaskCompletionSource<OperationalReportResult>>();
            internal readonly List<InventoryAlertRequest> Requests =
                new List<InventoryAlertRequest>();

            /// <summary>
            /// Throws so that only the asynchronous alert contract can be used.
            /// </summary>
            public OperationalReportResult Load(InventoryAlertRequest request)
            {
                throw new NotSupportedException(
                    "Use the asynchronous alert contract.");
            }

            public Task<OperationalReportResult> LoadAsync(
                InventoryAlertRequest request,
                System.Threading.CancellationToken cancellation)
            {
                Requests.Add(request);
                var completion =
                    new TaskCompletionSource<OperationalReportResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                Pending.Add(completion);
                return completion.Task;
            }
        }

        /// <summary>
        /// Exposes protected InventoryDataForm helpers as internal methods, so tests can call
        /// parsing, validation and grid behavior directly on a standalone form.
        /// </summary>
        private sealed class InventoryDataFormProbe : InventoryDataForm
        {
            internal InventoryDataFormProbe()
                : base("فحص معزول لفلاتر المخزون", true)
            {
            }

            /// <summary>
            /// Returns whatever TryValidateDateRange decides for the pair.
            /// </summary>
            internal bool IsDateRangeAccepted(DateTime from, DateTime to)
            {
                return TryValidateDateRange(from, to);
            }

            internal int ParseNonNegative(Control textBox, string fieldName)
            {
                return ParseNonNegativeInt(textBox, fieldName);
            }

            internal int ParseQuantity(Control input)
            {
                // Passes the form's fixed quantity field label as the field name.
                return ParseInt(input, "الكمية");
            }

            internal decimal? ParseMoney(Control input)
            {
                // Nullable result; uses the form's unit-cost label as the field name.
                return ParseOptionalMoney(input, "تكلفة الوحدة");
            }

            internal void ShowEmptyHint(string message)
            {
                SetEmptyGridHint(message);
            }

            internal void ShowRows(DataTable rows)
            {
                // Binds the table with null as the second argument.
                BindGrid(rows, null);
            }

            internal void ApplyDirection(bool useLeftToRight)
            {
                ApplyInventoryPresentation(useLeftToRight);
            }
        }
    }
}
