/*
 * Holds the services, the actor and a currency flag that a purchase barcode read uses. The shorter
 * constructors chain to the full one and pass null for each service they omit.
 */
using System;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class PurchaseBarcodeReadSession
    {
        internal readonly IMedicineSearchService Barcode;
        internal readonly PurchaseMedicineReadService Medicines;
        internal readonly OperationActor Actor;
        internal readonly PurchaseLookupReadService Lookups;
        internal readonly PurchaseInventoryModeReadService InventoryMode;
        internal readonly PurchaseDraftNumberService Numbers;
        internal readonly ICurrencyReadService Currency;
        /// <summary>
        /// This caller-supplied callback tells whether the session is still current; when it is
        /// null, IsCurrent is always false.
        /// </summary>
        private readonly Func<bool> current;

        internal PurchaseBarcodeReadSession(IMedicineSearchService barcode,
            PurchaseMedicineReadService medicines, OperationActor actor,
            Func<bool> current)
            : this(barcode, medicines, actor, current, null)
        {
        }

        internal PurchaseBarcodeReadSession(IMedicineSearchService barcode,
            PurchaseMedicineReadService medicines, OperationActor actor,
            Func<bool> current, PurchaseLookupReadService lookups)
            : this(barcode, medicines, actor, current, lookups, null)
        {
        }

        internal PurchaseBarcodeReadSession(IMedicineSearchService barcode,
            PurchaseMedicineReadService medicines, OperationActor actor,
            Func<bool> current, PurchaseLookupReadService lookups,
            PurchaseInventoryModeReadService inventoryMode)
            : this(barcode, medicines, actor, current, lookups, inventoryMode, null, null)
        {
        }

        /// <summary>
        /// Stores every reference exactly as given, with no null checks, so any service may be
        /// null; currency defaults to null.
        /// </summary>
        internal PurchaseBarcodeReadSession(IMedicineSearchService barcode,
            PurchaseMedicineReadService medicines, OperationActor actor,
            Func<bool> current, PurchaseLookupReadService lookups,
            PurchaseInventoryModeReadService inventoryMode,
            PurchaseDraftNumberService numbers,
            ICurrencyReadService currency = null)
        {
            Barcode = barcode;
            Medicines = medicines;
            Actor = actor;
            this.current = current;
            Lookups = lookups;
            InventoryMode = inventoryMode;
            Numbers = numbers;
            Currency = currency;
        }

        /// <summary>
        /// Calls the callback on every read, so the answer can change over the session's lifetime.
        /// </summary>
        internal bool IsCurrent { get { return current != null && current(); } }
    }
}
