/*
 * Application services for medicine records and each medicine's unit catalog, sitting between
 * callers and repository interfaces. Each public service operation first turns the caller into a
 * trimmed OperationActor and checks it against a read or manage delegate, and most operations
 * repeat that check after each repository call or wait. MedicineService validates and normalizes
 * records and generates 13-digit barcode candidates, trying up to 20 against the repository. For
 * unit catalogs, MedicineUnitCatalogValidation.Prepare turns a request into an immutable
 * MedicineUnitCatalogWrite with a serialized payload and a SHA-256 fingerprint.
 * MedicineUnitCatalogService then saves that write and accepts the save only when the reported
 * revision is the expected one plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class MedicineService : IMedicineService
    {
        private readonly IMedicineRepository repository;
        /// <summary>
        /// The output is trimmed and capped at 100 characters before use; an empty candidate is
        /// skipped.
        /// </summary>
        private readonly Func<string> barcodeCandidateFactory;
        private readonly Func<OperationActor, bool> canManage;
        /// <summary>
        /// When no read delegate is supplied, canManage is used, so by default readers need manage
        /// rights.
        /// </summary>
        private readonly Func<OperationActor, bool> canRead;

        public MedicineService(
            IMedicineRepository repository,
            Func<OperationActor, bool> canManage,
            Func<OperationActor, bool> canRead = null)
            : this(repository, canManage, CreateBarcodeCandidate, canRead)
        {
        }

        public MedicineService(
            IMedicineRepository repository,
            Func<OperationActor, bool> canManage,
            Func<string> barcodeCandidateFactory,
            Func<OperationActor, bool> canRead = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
            this.canRead = canRead ?? canManage;
            this.barcodeCandidateFactory = barcodeCandidateFactory
                ?? throw new ArgumentNullException(nameof(barcodeCandidateFactory));
        }

        public IReadOnlyList<MedicineRecord> GetAll(OperationActor actor)
        {
            // The actor is checked before the read, after the repository returns, and again after
            // copying. Each later check calls the delegate afresh with the trimmed copy from the
            // first check, so a changed answer stops the results before they are returned.
            var authorized = RequireActor(actor, manage: false);
            var medicines = repository.GetAll();
            RequireActor(authorized, manage: false);
            if (medicines == null)
            {
                throw new InvalidOperationException("لم يرجع مصدر الأدوية نتيجة.");
            }

            // Each record is copied field by field into a new object, so callers never hold the
            // repository's instances. A null entry fails the whole read instead of being skipped.
            var copies = new List<MedicineRecord>();
            foreach (var medicine in medicines)
            {
                if (medicine == null)
                {
                    throw new InvalidOperationException("نتيجة الأدوية تحتوي سجلًا مفقودًا.");
                }

                copies.Add(new MedicineRecord
                {
                    MedName = medicine.MedName,
                    Barcode = medicine.Barcode,
                    BuyingPrice = medicine.BuyingPrice,
                    SellingPrice = medicine.SellingPrice,
                    Quantity = medicine.Quantity,
                    ProductionDate = medicine.ProductionDate,
                    ExpiryDate = medicine.ExpiryDate,
                    CompanyName = medicine.CompanyName
                });
            }
            RequireActor(authorized, manage: false);
            return copies.AsReadOnly();
        }

        public IReadOnlyList<string> GetCompanyNames(OperationActor actor)
        {
            // This uses the default manage check, not the read check, so a read-only actor is
            // refused company names.
            var authorized = RequireActor(actor);
            var companies = repository.GetCompanyNames();
            RequireActor(authorized);
            if (companies == null)
            {
                throw new InvalidOperationException("لم يرجع مصدر الشركات نتيجة.");
            }

            // Copying into a new list keeps later changes to the repository's collection from
            // showing through.
            var result = new List<string>(companies).AsReadOnly();
            RequireActor(authorized);
            return result;
        }

        public Task<IReadOnlyList<MedicineRecord>> GetAllAsync(
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var authorized = RequireActor(actor, manage: false);
            cancellationToken.ThrowIfCancellationRequested();
            // The repository call starts here, after the first check and the cancellation test.
            // Its result is checked again inside ReadAuthorizedListAsync.
            return ReadAuthorizedListAsync(repository.GetAllAsync(cancellationToken), authorized, false, cancellationToken);
        }

        public Task<IReadOnlyList<string>> GetNamesAsync(
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var authorized = RequireActor(actor, manage: false);
            cancellationToken.ThrowIfCancellationRequested();
            return ReadAuthorizedListAsync(repository.GetNamesAsync(cancellationToken), authorized, false, cancellationToken);
        }

        public Task<MedicineRecord> FindByNameAsync(
            string medicineName,
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var authorized = RequireActor(actor, manage: false);
            cancellationToken.ThrowIfCancellationRequested();
            // The length limit applies to the raw string, which is passed to the repository
            // untrimmed.
            if (string.IsNullOrWhiteSpace(medicineName))
            {
                throw new InvalidOperationException("اسم الدواء مطلوب.");
            }
            if (medicineName.Length > 200)
            {
                throw new InvalidOperationException("اسم الدواء يتجاوز الحد المسموح (200).");
            }
            // A null record from the repository comes back as null; only the actor and
            // cancellation are checked again.
            return ReadAuthorizedMedicineAsync(repository.FindByNameAsync(medicineName, cancellationToken), authorized, cancellationToken);
        }

        public Task<IReadOnlyList<string>> GetCompanyNamesAsync(
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var authorized = RequireActor(actor);
            cancellationToken.ThrowIfCancellationRequested();
            // Passing manage true keeps the async company list under the same manage rule as
            // GetCompanyNames.
            return ReadAuthorizedListAsync(repository.GetCompanyNamesAsync(cancellationToken), authorized, true, cancellationToken);
        }

        /// <summary>
        /// Awaits a repository task that is already running, then in order checks cancellation,
        /// re-authorizes, rejects a null list and returns a read-only copy. Cancellation is tested
        /// after the await because the repository may finish even after a cancellation request.
        /// </summary>
        private async Task<IReadOnlyList<T>> ReadAuthorizedListAsync<T>(
            Task<IReadOnlyList<T>> pending,
            OperationActor actor,
            bool manage,
            CancellationToken cancellationToken)
        {
            var rows = await pending.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            RequireActor(actor, manage);
            if (rows == null)
            {
                throw new InvalidOperationException("لم يرجع مصدر الأدوية نتيجة.");
            }
            return new List<T>(rows).AsReadOnly();
        }

        private async Task<MedicineRecord> ReadAuthorizedMedicineAsync(
            Task<MedicineRecord> pending,
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var row = await pending.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            RequireActor(actor, false);
            return row;
        }

        public string GenerateAvailableBarcode(string excludedMedicineName, OperationActor actor)
        {
            var authorized = RequireActor(actor);
            // The authorized copy goes to GenerateAvailableBarcodeCore, which checks it again
            // around each candidate.
            return GenerateAvailableBarcodeCore(excludedMedicineName, authorized);
        }

        public async Task<string> GenerateAvailableBarcodeAsync(
            string excludedMedicineName,
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            var current = RequireActor(actor);
            cancellationToken.ThrowIfCancellationRequested();
            var excluded = Optional(excludedMedicineName, 200, "اسم الدواء");
            // Each attempt checks cancellation and the actor before drawing a candidate and again
            // after the availability query. An empty candidate uses up an attempt without calling
            // the repository.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RequireActor(current);
                var candidate = Optional(barcodeCandidateFactory(), 100, "الباركود");
                if (candidate.Length == 0)
                {
                    continue;
                }
                var available = await repository
                    .IsBarcodeAvailableAsync(candidate, excluded, cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                RequireActor(current);
                if (available)
                {
                    return candidate;
                }
            }
            // After 20 empty or unavailable candidates the caller gets this exception instead of a
            // barcode.
            throw new InvalidOperationException("تعذر توليد باركود فريد. أعد المحاولة أو أدخل الباركود يدويًا.");
        }

        /// <summary>
        /// Synchronous counterpart of GenerateAvailableBarcodeAsync. A null actor skips the
        /// repeated permission checks; the callers here pass an authorized actor.
        /// </summary>
        private string GenerateAvailableBarcodeCore(string excludedMedicineName, OperationActor actor = null)
        {
            var excluded = Optional(excludedMedicineName, 200, "اسم الدواء");
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (actor != null)
                {
                    RequireActor(actor);
                }
                var candidate = Optional(barcodeCandidateFactory(), 100, "الباركود");
                if (actor != null)
                {
                    RequireActor(actor);
                }
                if (candidate.Length == 0)
                {
                    continue;
                }
                // The trimmed excluded medicine name goes along with each candidate.
                var available = repository.IsBarcodeAvailable(candidate, excluded);
                if (actor != null)
                {
                    RequireActor(actor);
                }
                if (available)
                {
                    return candidate;
                }
            }
            throw new InvalidOperationException("تعذر توليد باركود فريد. أعد المحاولة أو أدخل الباركود يدويًا.");
        }

        public MedicineRecord Create(MedicineRecord medicine, OperationActor actor)
        {
            var authorized = RequireActor(actor);
            // Normalize may call the repository to generate a barcode, so the actor is checked
            // again before the insert. The returned record is the normalized copy, including any
            // generated barcode.
            var record = Normalize(medicine, generateBarcodeWhenMissing: true, actor: authorized);
            RequireActor(authorized);
            repository.Create(record, authorized);
            return record;
        }

        public bool Update(MedicineRecord medicine, OperationActor actor)
        {
            var authorized = RequireActor(actor);
            // Update never generates a barcode; an empty barcode reaches the repository as empty.
            var record = Normalize(medicine, generateBarcodeWhenMissing: false);
            return repository.Update(record, authorized);
        }

        public bool Delete(string medicineName, OperationActor actor)
        {
            var authorized = RequireActor(actor);
            // The name is trimmed and must be 1 to 200 characters; the repository's bool result is
            // returned as is.
            return repository.Delete(Required(medicineName, 200, "اسم الدواء"), authorized);
        }

        public async Task<MedicineRecord> CreateAsync(
            MedicineRecord medicine,
            OperationActor actor)
        {
            var current = RequireActor(actor);
            // Generation is skipped here and done by the async generator below, with this
            // medicine's name passed as the excluded name.
            var normalized = Normalize(medicine, false);
            if (normalized.Barcode.Length == 0)
            {
                // This signature takes no token, so barcode generation here cannot be cancelled.
                normalized.Barcode = await GenerateAvailableBarcodeAsync(
                    normalized.MedName,
                    current,
                    CancellationToken.None)
                    .ConfigureAwait(false);
            }
            RequireActor(current);
            await repository.CreateAsync(normalized, current).ConfigureAwait(false);
            return normalized;
        }

        public Task<bool> UpdateAsync(MedicineRecord medicine, OperationActor actor)
        { var authorized = RequireActor(actor); var record = Normalize(medicine, false); return repository.UpdateAsync(record, authorized); }

        public Task<bool> DeleteAsync(string medicineName, OperationActor actor)
        { var authorized = RequireActor(actor); return repository.DeleteAsync(Required(medicineName, 200, "اسم الدواء"), authorized); }

        /// <summary>
        /// Returns a new record and leaves the input unchanged. Name and company are required, and
        /// the barcode is optional, each trimmed and length-capped. Prices must be above zero, and
        /// quantity may be zero. Dates are compared by day only, so production and expiry on the
        /// same day pass, and the stored values keep their time part. Barcode generation, when
        /// requested for an empty barcode, runs before the price and date checks, so its repository
        /// lookups happen even for a record that is then rejected.
        /// </summary>
        private MedicineRecord Normalize(MedicineRecord medicine, bool generateBarcodeWhenMissing, OperationActor actor = null)
        {
            if (medicine == null)
            {
                throw new ArgumentNullException(nameof(medicine));
            }

            var name = Required(medicine.MedName, 200, "اسم الدواء");
            var barcode = Optional(medicine.Barcode, 100, "الباركود");
            if (generateBarcodeWhenMissing && barcode.Length == 0)
            {
                barcode = GenerateAvailableBarcodeCore(name, actor);
            }
            if (medicine.BuyingPrice <= 0)
            {
                throw new InvalidOperationException("سعر الشراء يجب أن يكون أكبر من صفر.");
            }
            if (medicine.SellingPrice <= 0)
            {
                throw new InvalidOperationException("سعر البيع يجب أن يكون أكبر من صفر.");
            }
            if (medicine.Quantity < 0)
            {
                throw new InvalidOperationException("الكمية لا يمكن أن تكون سالبة.");
            }
            if (medicine.ProductionDate.Date > medicine.ExpiryDate.Date)
            {
                throw new InvalidOperationException("لا يمكن أن يكون تاريخ الإنتاج بعد تاريخ الانتهاء.");
            }

            return new MedicineRecord
            {
                MedName = name,
                Barcode = barcode,
                BuyingPrice = medicine.BuyingPrice,
                SellingPrice = medicine.SellingPrice,
                Quantity = medicine.Quantity,
                ProductionDate = medicine.ProductionDate,
                ExpiryDate = medicine.ExpiryDate,
                CompanyName = Required(medicine.CompanyName, 200, "الشركة المصنعة")
            };
        }

        /// <summary>
        /// Builds a fresh trimmed actor so later checks and repository calls do not depend on the
        /// caller's object. An empty name or role fails before any delegate runs. manage picks
        /// canManage, otherwise canRead. No maximum length applies here.
        /// </summary>
        private OperationActor RequireActor(OperationActor actor, bool manage = true)
        {
            var authorized = new OperationActor
            {
                UserName = (actor?.UserName ?? string.Empty).Trim(),
                UserRole = (actor?.UserRole ?? string.Empty).Trim()
            };
            if (authorized.UserName.Length == 0
                || authorized.UserRole.Length == 0
                || !(manage ? canManage(authorized) : canRead(authorized)))
            {
                throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");
            }
            return authorized;
        }

        /// <summary>
        /// Optional trims and caps the length but allows empty; Required adds the non-empty rule.
        /// Null counts as empty in both.
        /// </summary>
        private static string Required(string value, int maximumLength, string fieldName)
        {
            var result = Optional(value, maximumLength, fieldName);
            if (result.Length == 0)
            {
                throw new InvalidOperationException(fieldName + " مطلوب.");
            }
            return result;
        }

        private static string Optional(string value, int maximumLength, string fieldName)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.Length > maximumLength)
            {
                throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximumLength + ").");
            }
            return result;
        }

        private static string CreateBarcodeCandidate()
        {
            // The tick count is made to exactly 13 characters: "42" is padded to "0000000000042",
            // and a 19-digit "1234567890123456789" keeps its last 13, "7890123456789".
            var digits = DateTime.UtcNow.Ticks.ToString();
            return digits.Length <= 13
                ? digits.PadLeft(13, '0')
                : digits.Substring(digits.Length - 13, 13);
        }
    }

    /// <summary>
    /// A unit line as the caller sends it; Prepare turns each one into a domain definition.
    /// </summary>
    public sealed class MedicineUnitInput
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int BaseUnitsPerUnit { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal BuyingPrice { get; set; }
    }

    public sealed class MedicineUnitCatalogRequest
    {
        public Guid RequestId { get; set; }
        public string MedicineName { get; set; }
        /// <summary>
        /// 0 means first setup of the catalog; any later value is the revision the caller last saw.
        /// </summary>
        public long ExpectedRevision { get; set; }
        public Guid BaseUnitId { get; set; }
        public string CurrencyCode { get; set; }
        public bool ConfirmInitialStockUnit { get; set; }
        public int? ExpectedInitialStockQuantity { get; set; }
        public IReadOnlyList<MedicineUnitInput> Units { get; set; }
    }

    /// <summary>
    /// The validated, immutable form of a request; only code in this assembly can build it because
    /// the constructor is internal. Payload and Fingerprint return clones, so callers cannot change
    /// the stored bytes.
    /// </summary>
    public sealed class MedicineUnitCatalogWrite
    {
        private readonly byte[] payload;
        private readonly byte[] fingerprint;

        public Guid RequestId { get; }
        public string MedicineName { get; }
        public long ExpectedRevision { get; }
        public Guid BaseUnitId { get; }
        public string CurrencyCode { get; }
        public int? ExpectedInitialStockQuantity { get; }
        public IReadOnlyList<PharmacyManagement.Domain.MedicineUnitDefinition> Units { get; }
        public byte[] Payload { get { return (byte[])payload.Clone(); } }
        public byte[] Fingerprint { get { return (byte[])fingerprint.Clone(); } }

        internal MedicineUnitCatalogWrite(
            MedicineUnitCatalogRequest request,
            PharmacyManagement.Domain.MedicineUnitDefinition[] units)
        {
            RequestId = request.RequestId;
            MedicineName = request.MedicineName;
            ExpectedRevision = request.ExpectedRevision;
            BaseUnitId = request.BaseUnitId;
            // The currency comes from the first unit because Prepare gave every unit the request's
            // currency code, and the request passed in here carries none.
            CurrencyCode = units[0].CurrencyCode;
            ExpectedInitialStockQuantity = request.ExpectedInitialStockQuantity;
            Units = Array.AsReadOnly(units);
            // The payload is a version tag followed by fields in a fixed order. BinaryWriter
            // writes a length before each string, so adjacent strings cannot run together.
            // RequestId is not written, so two requests that differ only in RequestId produce the
            // same bytes.
            using (var stream = new System.IO.MemoryStream())
            {
                using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                {
                    writer.Write("Pharmacy.MedicineUnitCatalog.v1");
                    writer.Write(MedicineName);
                    writer.Write(ExpectedRevision);
                    writer.Write(BaseUnitId.ToByteArray());
                    writer.Write(CurrencyCode);
                    // A presence flag comes before the optional quantity, so null and 0 serialize
                    // differently.
                    writer.Write(ExpectedInitialStockQuantity.HasValue);
                    if (ExpectedInitialStockQuantity.HasValue)
                    {
                        writer.Write(ExpectedInitialStockQuantity.Value);
                    }
                    writer.Write(units.Length);
                    foreach (var unit in units)
                    {
                        writer.Write(unit.Id.ToByteArray());
                        writer.Write(unit.Name);
                        writer.Write(unit.BaseUnitsPerUnit);
                        // Decimals are written as culture-invariant text, so the bytes do not
                        // depend on the machine's locale.
                        writer.Write(unit.SellingPrice.ToString("G29", System.Globalization.CultureInfo.InvariantCulture));
                        writer.Write(unit.BuyingPrice.ToString("G29", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                payload = stream.ToArray();
            }
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The fingerprint is a 32-byte SHA-256 digest of the payload, so equal payloads
                // give equal fingerprints.
                fingerprint = sha256.ComputeHash(payload);
            }
        }
    }

    public static class MedicineUnitCatalogValidation
    {
        public static MedicineUnitCatalogWrite Prepare(MedicineUnitCatalogRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (request.RequestId == Guid.Empty)
            {
                throw new InvalidOperationException("رقم محاولة حفظ الوحدات مطلوب.");
            }
            if (string.IsNullOrWhiteSpace(request.MedicineName) || request.MedicineName.Length > 200)
            {
                throw new InvalidOperationException("اسم الصنف غير صالح.");
            }
            // long.MaxValue is refused because the next revision, ExpectedRevision + 1, would
            // overflow.
            if (request.ExpectedRevision < 0 || request.ExpectedRevision == long.MaxValue)
            {
                throw new InvalidOperationException("إصدار إعدادات الوحدات غير صالح.");
            }
            if (request.BaseUnitId == Guid.Empty)
            {
                throw new InvalidOperationException("اختر الوحدة الأساسية للمخزون.");
            }
            // On first setup the caller must confirm that existing stock is counted in the chosen
            // base unit and must state that quantity (0 or more). Later revisions refuse both
            // fields, so stock is never reinterpreted after setup.
            if (request.ExpectedRevision == 0
                && ((!request.ConfirmInitialStockUnit || !request.ExpectedInitialStockQuantity.HasValue)
                    || request.ExpectedInitialStockQuantity.Value < 0))
            {
                throw new InvalidOperationException("أكد أن الرصيد الحالي مقاس بالوحدة الأساسية المختارة قبل تهيئة الوحدات.");
            }
            if (request.ExpectedRevision > 0
                && (request.ConfirmInitialStockUnit || request.ExpectedInitialStockQuantity.HasValue))
            {
                throw new InvalidOperationException("لا يمكن إعادة تفسير رصيد المخزون عند تعديل وحدات الصنف.");
            }
            // Accepts 1 to 100 units.
            if (request.Units == null || request.Units.Count == 0 || request.Units.Count > 100)
            {
                throw new InvalidOperationException("أدخل من وحدة واحدة إلى 100 وحدة للصنف.");
            }

            var definitions = new List<PharmacyManagement.Domain.MedicineUnitDefinition>();
            var ids = new HashSet<Guid>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var input in request.Units)
            {
                if (input == null)
                {
                    throw new InvalidOperationException("يوجد تعريف وحدة غير مكتمل.");
                }
                // Every unit is stamped with the revision this save will create, so expected 3
                // gives units at revision 4.
                var definition = new PharmacyManagement.Domain.MedicineUnitDefinition(
                    input.Id,
                    request.ExpectedRevision + 1,
                    input.Name,
                    input.BaseUnitsPerUnit,
                    input.SellingPrice,
                    input.BuyingPrice,
                    request.CurrencyCode);
                // Duplicates are judged on Id and Name as the domain definition holds them, and
                // names compare ignoring case.
                if (!ids.Add(definition.Id) || !names.Add(definition.Name))
                {
                    throw new InvalidOperationException("اسم أو هوية الوحدة مكررة.");
                }
                definitions.Add(definition);
            }
            // Ids are unique at this point, so SingleOrDefault finds at most one match. The base
            // unit must have a factor of exactly 1, so a unit holding 10 base units cannot be the
            // base.
            var baseUnit = definitions.SingleOrDefault(unit => unit.Id == request.BaseUnitId);
            if (baseUnit == null || baseUnit.BaseUnitsPerUnit != 1)
            {
                throw new InvalidOperationException("الوحدة الأساسية يجب أن تكون ضمن القائمة ومعاملها 1.");
            }
            // Only the fields the write reads are copied; CurrencyCode and ConfirmInitialStockUnit
            // are left out, since the currency already sits on each unit.
            var normalized = new MedicineUnitCatalogRequest
            {
                RequestId = request.RequestId,
                MedicineName = request.MedicineName,
                ExpectedRevision = request.ExpectedRevision,
                BaseUnitId = request.BaseUnitId,
                ExpectedInitialStockQuantity = request.ExpectedInitialStockQuantity
            };
            return new MedicineUnitCatalogWrite(normalized, definitions.ToArray());
        }
    }

    /// <summary>
    /// A stored catalog as read back. The constructor rejects inconsistent data: the revision must
    /// be positive, every unit must carry that revision and the exact currency string, unit Ids
    /// must be unique, and a base unit with factor 1 must exist. Both stock counts must be
    /// non-negative.
    /// </summary>
    public sealed class MedicineUnitCatalogSnapshot
    {
        public Guid CatalogId { get; }
        public string MedicineName { get; }
        public Guid BaseUnitId { get; }
        public long Revision { get; }
        public int CurrentBaseStockQuantity { get; }
        public int ConfirmedInitialBaseStockQuantity { get; }
        public string CurrencyCode { get; }
        public IReadOnlyList<PharmacyManagement.Domain.MedicineUnitDefinition> Units { get; }

        public MedicineUnitCatalogSnapshot(
            Guid catalogId,
            string medicineName,
            Guid baseUnitId,
            long revision,
            int currentStock,
            int confirmedStock,
            string currency,
            IEnumerable<PharmacyManagement.Domain.MedicineUnitDefinition> units)
        {
            var collected = (units ?? throw new ArgumentNullException(nameof(units))).ToArray();
            if (catalogId == Guid.Empty || revision <= 0 || string.IsNullOrWhiteSpace(medicineName)
                || currentStock < 0 || confirmedStock < 0 || collected.Length == 0
                || collected.Any(unit => unit == null || unit.Revision != revision || unit.CurrencyCode != currency)
                || collected.Select(unit => unit.Id).Distinct().Count() != collected.Length
                || !collected.Any(unit => unit.Id == baseUnitId && unit.BaseUnitsPerUnit == 1))
            {
                throw new InvalidOperationException("تعذر قراءة إعدادات وحدات الصنف بصورة متسقة.");
            }
            CatalogId = catalogId;
            MedicineName = medicineName;
            BaseUnitId = baseUnitId;
            Revision = revision;
            CurrentBaseStockQuantity = currentStock;
            ConfirmedInitialBaseStockQuantity = confirmedStock;
            CurrencyCode = currency;
            Units = Array.AsReadOnly(collected);
        }
    }

    public sealed class MedicineUnitCatalogSaveResult
    {
        public Guid RequestId { get; }
        public long Revision { get; }
        public bool AlreadySaved { get; }
        public MedicineUnitCatalogSaveResult(Guid requestId, long revision, bool alreadySaved)
        {
            RequestId = requestId;
            Revision = revision;
            AlreadySaved = alreadySaved;
        }
    }

    public sealed class MedicineUnitCatalogConflictException : InvalidOperationException
    {
        public MedicineUnitCatalogConflictException()
            : this("تغيرت إعدادات الوحدات؛ أعد تحميلها وراجع التعديلات قبل الحفظ.")
        {
        }

        public MedicineUnitCatalogConflictException(string message)
            : base(message)
        {
        }
    }

    public sealed class MedicineUnitRequestConflictException : InvalidOperationException
    {
        public MedicineUnitRequestConflictException()
            : base("رقم محاولة حفظ الوحدات مستخدم بمحتوى أو مستخدم مختلف؛ راجع نتيجة المحاولة الأصلية.")
        {
        }
    }

    public sealed class MedicineUnitCatalogService
    {
        private readonly IMedicineUnitCatalogRepository repository;
        private readonly Func<OperationActor, bool> canManage;
        private readonly Func<OperationActor, bool> canRead;

        public MedicineUnitCatalogService(
            IMedicineUnitCatalogRepository repository,
            Func<OperationActor, bool> canManage,
            Func<OperationActor, bool> canRead = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
            this.canRead = canRead ?? canManage;
        }

        /// <summary>
        /// Captures the trimmed name and role once and returns a delegate that repeats the whole
        /// check on those values, with a name of 1 to 200 and a role of 1 to 50 characters. It runs
        /// immediately, so an unauthorized caller fails before any work, and it can be called again
        /// later. captured is a separate copy for the repository.
        /// </summary>
        private Action Authorization(OperationActor actor, bool write, out OperationActor captured)
        {
            var userName = (actor?.UserName ?? string.Empty).Trim();
            var userRole = (actor?.UserRole ?? string.Empty).Trim();
            Action authorize = delegate
            {
                if (userName.Length == 0 || userName.Length > 200 || userRole.Length == 0 || userRole.Length > 50
                    || !(write ? canManage : canRead)(new OperationActor { UserName = userName, UserRole = userRole }))
                {
                    throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى وحدات الأصناف.");
                }
            };
            authorize();
            captured = new OperationActor { UserName = userName, UserRole = userRole };
            return authorize;
        }

        public async Task<MedicineUnitCatalogSnapshot> GetAsync(
            string medicineName,
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            OperationActor captured;
            var authorize = Authorization(actor, false, out captured);
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(medicineName) || medicineName.Length > 200)
            {
                throw new InvalidOperationException("اسم الصنف غير صالح.");
            }
            var result = await repository.GetAsync(medicineName, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            authorize();
            // A null result means no catalog and is returned as null. A catalog for a different
            // medicine, compared ignoring case, is refused.
            if (result != null && !string.Equals(result.MedicineName, medicineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("مصدر الوحدات أعاد إعدادات صنف مختلف؛ لم تُعتمد النتيجة.");
            }
            return result;
        }

        public async Task<MedicineUnitCatalogSaveResult> SaveAsync(
            MedicineUnitCatalogRequest request,
            OperationActor actor,
            CancellationToken cancellationToken)
        {
            OperationActor captured;
            var authorize = Authorization(actor, true, out captured);
            cancellationToken.ThrowIfCancellationRequested();
            // Validation finishes before the repository sees anything, and authorization is
            // checked again after it.
            var prepared = MedicineUnitCatalogValidation.Prepare(request);
            authorize();
            // The authorize delegate is passed to the repository so the check can be repeated
            // during the save.
            var result = await repository.SaveAsync(prepared, captured, authorize, cancellationToken)
                .ConfigureAwait(false);
            // The result must echo the same RequestId and the next revision, so expected 3 must
            // come back as 4. Anything else is treated as unconfirmed.
            if (result == null || result.RequestId != prepared.RequestId
                || result.Revision != prepared.ExpectedRevision + 1)
            {
                throw new InvalidOperationException("تعذر تأكيد نتيجة حفظ وحدات الصنف؛ احتفظ برقم المحاولة وأعد الاستعلام عنها.");
            }
            return result;
        }
    }
}
