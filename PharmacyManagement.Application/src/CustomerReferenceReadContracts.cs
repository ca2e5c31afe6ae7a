/*
 * Defines the request and result shapes for reading customer references. A request is either a
 * lookup (by id, name or phone) that carries a search value, or a list request that carries none.
 * The result constructor enforces the same split: lookups may carry a customer, and lists may
 * carry values.
 */
using System; using System.Collections.Generic;
namespace PharmacyManagement.Application
{
 public sealed class CustomerReferenceReadRequest { public CustomerReferenceKind Kind { get; } public string Value { get; } public bool IsLookup => Kind == CustomerReferenceKind.ById || Kind == CustomerReferenceKind.ByName || Kind == CustomerReferenceKind.ByPhone;
  /// <summary>
  /// The value is trimmed, and null becomes empty. List kinds must end up empty. The limit is 200
  /// characters for ByName and 50 otherwise. An empty lookup value is allowed.
  /// </summary>
  public CustomerReferenceReadRequest(CustomerReferenceKind kind, string value = null) { if (!Enum.IsDefined(typeof(CustomerReferenceKind), kind)) throw new ArgumentOutOfRangeException("kind"); Kind = kind; Value = (value ?? string.Empty).Trim(); if (!IsLookup && Value.Length != 0) throw new ArgumentException("طلب قائمة العملاء لا يقبل قيمة بحث."); int maximum = kind == CustomerReferenceKind.ByName ? 200 : 50; if (Value.Length > maximum) throw new ArgumentException("قيمة بحث العميل تتجاوز الحد المسموح."); } }
 public sealed class CustomerReferenceSnapshot { public string CustomerId { get; } public string CustomerName { get; } public string PhoneNumber { get; } public string Address { get; } public decimal TotalSpent { get; } public CustomerReferenceSnapshot(string id,string name,string phone,string address,decimal total){CustomerId=id;CustomerName=name;PhoneNumber=phone;Address=address;TotalSpent=total;} }
 public sealed class CustomerReferenceReadResult { public CustomerReferenceKind Kind { get; } public IReadOnlyList<string> Values { get; } public CustomerReferenceSnapshot Customer { get; }
  /// <summary>
  /// Lookup results must carry no values, and list results must carry no customer. A lookup may
  /// still have a null customer. The values are copied into a read-only list.
  /// </summary>
  public CustomerReferenceReadResult(CustomerReferenceKind kind,IEnumerable<string> values,CustomerReferenceSnapshot customer){ if(!Enum.IsDefined(typeof(CustomerReferenceKind),kind))throw new ArgumentOutOfRangeException("kind");Kind=kind;Values=new List<string>(values??throw new ArgumentNullException("values")).AsReadOnly();Customer=customer;bool lookup=kind==CustomerReferenceKind.ById||kind==CustomerReferenceKind.ByName||kind==CustomerReferenceKind.ByPhone;if((lookup&&Values.Count!=0)||(!lookup&&customer!=null))throw new ArgumentException("نتيجة قراءة العميل لا تطابق نوع الطلب.");}
 }
}
