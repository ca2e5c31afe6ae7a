/*
 * Holds read-only carriers for the daily operations log: one record per operation, a typed column
 * description, and a document of columns and rows for one operation's lines. The document copies
 * its inputs into read-only collections when it is built. Later changes to the caller's lists or
 * arrays therefore do not show through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PharmacyManagement.Application
{
    public sealed class DailyOperationRecord
    {
        public DailyOperationRecord(string kind, string reference,
            string displayReference, DateTime date, string party,
            decimal amount, string employee, string status)
        {
            Kind = kind;
            Reference = reference;
            DisplayReference = displayReference;
            Date = date;
            Party = party;
            Amount = amount;
            Employee = employee;
            Status = status;
        }
        public string Kind { get; }
        public string Reference { get; }
        public string DisplayReference { get; }
        public DateTime Date { get; }
        public string Party { get; }
        public decimal Amount { get; }
        public string Employee { get; }
        public string Status { get; }
    }

    public sealed class DailyOperationColumn
    {
        public DailyOperationColumn(string name, Type type)
        {
            Name = name;
            ValueType = type;
        }
        public string Name { get; }
        public Type ValueType { get; }
    }

    public sealed class DailyOperationDocument
    {
        public DailyOperationDocument(IEnumerable<DailyOperationColumn> columns,
            IEnumerable<object[]> rows)
        {
            // ToList reads the column sequence once at construction; a null sequence throws.
            Columns = new ReadOnlyCollection<DailyOperationColumn>(columns.ToList());
            // Each row array is cloned before it is wrapped, so the caller can reuse its object[]
            // buffers. The clone is shallow, so objects inside a row are still shared, and a null
            // row throws at Clone.
            Rows = new ReadOnlyCollection<IReadOnlyList<object>>(rows
                .Select(r => (IReadOnlyList<object>)new ReadOnlyCollection<object>((object[])r.Clone()))
                .ToList());
        }
        public IReadOnlyList<DailyOperationColumn> Columns { get; }
        public IReadOnlyList<IReadOnlyList<object>> Rows { get; }
    }
}
