/*
 * Validates and normalizes active-ingredient catalogue input, then hands it to a repository along
 * with an authorized copy of the acting user. Read methods authorize the actor returned by the
 * injected currentActor delegate. Write methods authorize the actor the caller passes in. Both go
 * through the same name-length and canManage check, which reports a denial to the optional
 * onDenied callback and then throws UnauthorizedAccessException. ActiveIngredientInputValidator
 * supplies the trimming, length, strength, URL and date rules. The record classes carry rows to
 * and from the repository, and Browsable(false) hides IDs and flags from bound grids in favour of
 * display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace PharmacyManagement.Application
{
    public sealed class ActiveIngredientSummary
    {
        [Browsable(false)] public Guid ActiveIngredientId { get; set; }
        public string ArabicName { get; set; }
        public string LatinName { get; set; }
        [Browsable(false)] public bool IsActive { get; set; }
        /// <summary>
        /// Computed from IsActive on every read and has no setter, so a bound grid can show it but
        /// never write it back.
        /// </summary>
        public string StatusText => IsActive ? "نشطة" : "معطلة";
        public int LinkedMedicineCount { get; set; }
        public int ActiveEvidenceCount { get; set; }
    }

    public sealed class ActiveIngredientEvidenceRecord
    {
        [Browsable(false)] public Guid EvidenceId { get; set; }
        public string SourceTitle { get; set; }
        public string Publisher { get; set; }
        public string SourceUrl { get; set; }
        public DateTime? RetrievedOn { get; set; }
        [Browsable(false)] public bool IsActive { get; set; }
        public string StatusText => IsActive ? "نشط" : "معطل";
        public string CreatedBy { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string DeactivatedBy { get; set; }
    }

    public sealed class ActiveIngredientMappingRecord
    {
        public string MedicineName { get; set; }
        /// <summary>
        /// Null when no strength was entered; in that case SaveMapping stores an empty StrengthUnit
        /// with it.
        /// </summary>
        public decimal? StrengthValue { get; set; }
        public string StrengthUnit { get; set; }
        [Browsable(false)] public bool IsPrimary { get; set; }
        public string PrimaryText => IsPrimary ? "نعم" : "لا";
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class ActiveIngredientDefinition
    {
        public string ArabicName { get; set; }
        public string LatinName { get; set; }
    }

    /// <summary>
    /// Raw evidence fields as the user typed them; Normalize builds a fresh validated copy instead
    /// of altering this object.
    /// </summary>
    public sealed class ActiveIngredientEvidenceInput
    {
        public string SourceTitle { get; set; }
        public string Publisher { get; set; }
        public string SourceUrl { get; set; }
        public DateTime? RetrievedOn { get; set; }
    }

    /// <summary>
    /// The fully validated mapping sent to the repository; as SaveMapping builds it, StrengthUnit
    /// is empty exactly when StrengthValue is null.
    /// </summary>
    public sealed class ActiveIngredientMappingInput
    {
        public Guid ActiveIngredientId { get; set; }
        public string MedicineName { get; set; }
        public decimal? StrengthValue { get; set; }
        public string StrengthUnit { get; set; }
        public bool IsPrimary { get; set; }
    }

    public sealed class ActiveIngredientApplicationService : IActiveIngredientService
    {
        private readonly IActiveIngredientRepository repository;
        /// <summary>
        /// Supplies the actor for read methods, which take no actor argument; it is invoked anew on
        /// each read call.
        /// </summary>
        private readonly Func<OperationActor> currentActor;
        /// <summary>
        /// Applied after the user-name checks in Authorized; reads and writes alike must pass it.
        /// </summary>
        private readonly Func<OperationActor, bool> canManage;
        /// <summary>
        /// Optional; when null, denials are not reported anywhere before the exception is thrown.
        /// </summary>
        private readonly Action<OperationActor, string> onDenied;

        public ActiveIngredientApplicationService(IActiveIngredientRepository repository,
                                                  Func<OperationActor> currentActor,
                                                  Func<OperationActor, bool> canManage,
                                                  Action<OperationActor, string> onDenied = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.currentActor = currentActor ?? throw new ArgumentNullException(nameof(currentActor));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
            this.onDenied = onDenied;
        }

        public IReadOnlyList<ActiveIngredientSummary> GetIngredients()
            => repository.GetIngredients(AuthorizedActor());

        public IReadOnlyList<string> GetMedicineNames()
            => repository.GetMedicineNames(AuthorizedActor());

        /// <summary>
        /// Arguments evaluate left to right, so an empty ID throws InvalidOperationException before
        /// the actor is authorized.
        /// </summary>
        public IReadOnlyList<ActiveIngredientEvidenceRecord> GetEvidence(Guid ingredientId)
            => repository.GetEvidence(RequiredId(ingredientId, "المادة الفعالة"), AuthorizedActor());

        public IReadOnlyList<ActiveIngredientMappingRecord> GetMappings(Guid ingredientId)
            => repository.GetMappings(RequiredId(ingredientId, "المادة الفعالة"), AuthorizedActor());

        /// <summary>
        /// The name checks and Normalize run before Authorized(actor), because initializers and
        /// arguments evaluate left to right; any bad field throws InvalidOperationException and the
        /// repository is never called.
        /// </summary>
        public Guid CreateIngredientWithEvidence(string arabicName,
                                                 string latinName,
                                                 ActiveIngredientEvidenceInput evidence,
                                                 OperationActor actor)
        {
            ActiveIngredientDefinition ingredient = new ActiveIngredientDefinition
            {
                ArabicName = ActiveIngredientInputValidator.RequiredArabicName(arabicName),
                LatinName = ActiveIngredientInputValidator.OptionalLatinName(latinName)
            };
            return repository.CreateWithEvidence(ingredient, Normalize(evidence), Authorized(actor));
        }

        public Guid AddEvidence(Guid ingredientId, ActiveIngredientEvidenceInput evidence, OperationActor actor)
            => repository.AddEvidence(RequiredId(ingredientId, "المادة الفعالة"),
                                      Normalize(evidence),
                                      Authorized(actor));

        /// <summary>
        /// Takes an evidence ID, not an ingredient ID, so the error label names the source rather
        /// than the ingredient.
        /// </summary>
        public void DeactivateEvidence(Guid evidenceId, OperationActor actor)
            => repository.DeactivateEvidence(RequiredId(evidenceId, "المصدر"), Authorized(actor));

        /// <summary>
        /// No target state is sent; the repository decides the new active state from the stored
        /// one.
        /// </summary>
        public void ToggleIngredient(Guid ingredientId, OperationActor actor)
            => repository.ToggleIngredient(RequiredId(ingredientId, "المادة الفعالة"), Authorized(actor));

        public void SaveMapping(Guid ingredientId,
                                string medicineName,
                                string strengthText,
                                string unitText,
                                bool isPrimary,
                                OperationActor actor)
        {
            // Parsed first because the unit rule depends on it. A null result means both texts
            // were blank, and the unit is stored as empty. Otherwise the unit is checked again and
            // stored trimmed. Example: strength "2.5" with unit " mg " yields 2.5 and "mg".
            decimal? strength = ActiveIngredientInputValidator.OptionalStrength(strengthText, unitText);
            repository.SaveMapping(new ActiveIngredientMappingInput
            {
                ActiveIngredientId = RequiredId(ingredientId, "المادة الفعالة"),
                MedicineName = ActiveIngredientInputValidator.RequiredMedicineName(medicineName),
                StrengthValue = strength,
                StrengthUnit = strength.HasValue
                    ? ActiveIngredientInputValidator.RequiredStrengthUnit(unitText)
                    : string.Empty,
                IsPrimary = isPrimary
            }, Authorized(actor));
        }

        /// <summary>
        /// Null evidence is treated as all fields missing through ?., so it fails on the required
        /// title instead of with a NullReferenceException.
        /// </summary>
        private static ActiveIngredientEvidenceInput Normalize(ActiveIngredientEvidenceInput evidence)
            => new ActiveIngredientEvidenceInput
            {
                SourceTitle = ActiveIngredientInputValidator.RequiredEvidenceTitle(evidence?.SourceTitle),
                Publisher = ActiveIngredientInputValidator.OptionalPublisher(evidence?.Publisher),
                SourceUrl = ActiveIngredientInputValidator.OptionalEvidenceUrl(evidence?.SourceUrl),
                RetrievedOn = ActiveIngredientInputValidator.OptionalRetrievedOn(evidence?.RetrievedOn)
            };

        /// <summary>
        /// Reads authorize whoever currentActor returns at the moment of the call.
        /// </summary>
        private OperationActor AuthorizedActor() => Authorized(currentActor.Invoke());

        /// <summary>
        /// Rejects a blank name, a name over 200 characters after trimming, or a canManage refusal,
        /// and reports the denial as ManageActiveIngredients. On success it returns a new actor
        /// with trimmed name and role, so the repository never receives the caller's instance.
        /// canManage itself sees the untrimmed original.
        /// </summary>
        private OperationActor Authorized(OperationActor actor)
        {
            string userName = (actor?.UserName ?? string.Empty).Trim();
            if (userName.Length == 0 || userName.Length > 200 || !canManage(actor))
            {
                try { onDenied?.Invoke(actor, "ManageActiveIngredients"); }
                catch { /* التدقيق لا يبدل نتيجة الرفض الإداري. */ }
                throw new UnauthorizedAccessException("هوية المستخدم المسجل وصلاحية إدارة المواد الفعالة مطلوبتان.");
            }
            return new OperationActor
            {
                UserName = userName,
                UserRole = (actor.UserRole ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Guid.Empty is the default of an unset Guid, so it is rejected with a message naming the
        /// field.
        /// </summary>
        private static Guid RequiredId(Guid id, string field)
        {
            if (id == Guid.Empty) throw new InvalidOperationException("اختر " + field + " صالحًا.");
            return id;
        }
    }

    /// <summary>
    /// Every string rule trims first and measures length afterwards, so surrounding spaces never
    /// count toward a limit and whitespace-only text counts as empty.
    /// </summary>
    public static class ActiveIngredientInputValidator
    {
        public static string RequiredArabicName(string value)
            => Required(value, 200, "الاسم العربي للمادة الفعالة");
        public static string OptionalLatinName(string value)
            => Optional(value, 200, "الاسم اللاتيني");
        public static string RequiredEvidenceTitle(string value)
            => Required(value, 300, "اسم المرجع أو عنوان المصدر");
        public static string OptionalPublisher(string value)
            => Optional(value, 200, "اسم الجهة الناشرة");
        public static string RequiredMedicineName(string value)
            => Required(value, 200, "الصنف");
        public static string RequiredStrengthUnit(string value)
            => Required(value, 30, "وحدة التركيز");

        /// <summary>
        /// Both texts blank means no strength and returns null. Otherwise the number is parsed with
        /// the current culture's separators. It must be above zero and at most 999999999999999.999,
        /// and it may carry at most three decimals; nothing is rounded. Example: "0.125" passes,
        /// but "0.1255" fails because rounding to 3 places gives 0.126. A unit with no number fails
        /// to parse, and a number with no unit fails in RequiredStrengthUnit.
        /// </summary>
        public static decimal? OptionalStrength(string value, string unit)
        {
            string strengthText = (value ?? string.Empty).Trim();
            string unitText = (unit ?? string.Empty).Trim();
            if (strengthText.Length == 0 && unitText.Length == 0) return null;
            if (!decimal.TryParse(strengthText, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal strength) ||
                strength <= 0M || strength > 999999999999999.999M)
                throw new InvalidOperationException("التركيز يجب أن يكون رقمًا موجبًا صالحًا.");
            if (decimal.Round(strength, 3) != strength)
                throw new InvalidOperationException("التركيز يدعم ثلاث منازل عشرية كحد أقصى؛ لن تُقرّب القيمة الطبية تلقائيًا.");
            RequiredStrengthUnit(unitText);
            return strength;
        }

        /// <summary>
        /// Empty input returns empty. Otherwise the text must parse as an absolute URI whose scheme
        /// is http or https in any letter case. The value stored is Uri.AbsoluteUri, the normalized
        /// form, so the scheme and host come back lowercased.
        /// </summary>
        public static string OptionalEvidenceUrl(string value)
        {
            string text = Optional(value, 1000, "رابط المصدر");
            if (text.Length == 0) return string.Empty;
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) ||
                (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("رابط المصدر يجب أن يكون رابط HTTP أو HTTPS كاملًا.");
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Drops the time of day and rejects dates after the local DateTime.Today; today itself is
        /// allowed.
        /// </summary>
        public static DateTime? OptionalRetrievedOn(DateTime? value)
        {
            if (!value.HasValue) return null;
            if (value.Value.Date > DateTime.Today) throw new InvalidOperationException("تاريخ الاطلاع على المصدر لا يمكن أن يكون في المستقبل.");
            return value.Value.Date;
        }

        /// <summary>
        /// Adds a non-empty rule on top of Optional's trim and maximum length.
        /// </summary>
        private static string Required(string value, int maximumLength, string fieldName)
        {
            string text = Optional(value, maximumLength, fieldName);
            if (text.Length == 0) throw new InvalidOperationException(fieldName + " مطلوب.");
            return text;
        }

        private static string Optional(string value, int maximumLength, string fieldName)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length > maximumLength)
                throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximumLength + ").");
            return text;
        }
    }
}
