/*
 * Runs in-process checks of numeric and date input handling. They cover mapping Arabic-Indic and
 * extended Arabic digits and separators to ASCII, the strict thousands-grouping rule, and keeping
 * values that already parsed unchanged. They also cover that mapping inside quantity parsing,
 * integer field parsing and date reading from an AntdUI date picker, plus value limits, English
 * catalog entries and the shape of the Billing history loader. RunAll calls each verifier in turn,
 * and Require throws InvalidOperationException on the first false condition, so the run stops
 * there. Many checks pair a red assertion that the raw text fails with a green one that the
 * normalized text succeeds.
 */
using System;
using System.Globalization;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// فحوص تطبيع الأرقام والتواريخ وحدود القيم — هذه الفحوص لا تحتاج SQL ولا نوافذ واجهة. كل فحص "أحمر/أخضر":
    /// يثبت أن الإدخال الصريح بالأرقام العربية كان قبل التطبيع مرفوضاً/مختلفاً،
    /// وأن بعد التطبيع صار مقبولاً على جميع الطبقات، وأن القيم المقبولة مسبقاً
    /// بقيت مطابقة بت-لبت.
    /// </summary>
    internal static class NumericInputSelfTests
    {
        /// <summary>
        /// The verifiers share no static state, so their order only decides which failure is
        /// reported first; a new verifier can be appended anywhere before the summary line.
        /// </summary>
        internal static void RunAll()
        {
            // Digit, date and limit normalization
            VerifyDigitAndSeparatorNormalization();
            VerifyGroupingRuleDocumented();
            VerifyAcceptedValuesUnchanged();
            VerifyTryQuantityIntegration();
            VerifyParseIntegerIntegration();
            VerifyDateNormalizationAndFailureReasons();
            VerifyLimitHelpers();
            // Catalog keys
            VerifyCatalogKeys();
            // History load
            VerifyHistoryLoadStructure();
            // Reached only when every verifier above returned without throwing, so this line is
            // the single success signal.
            Console.WriteLine("PASS ux fixes self-tests: normalization red/green, grouping rule, value preservation, date reasons, limits, catalog keys, history-load structure; no SQL and no live UI.");
        }

        /// <summary>
        /// Unlike a counting helper, this keeps no tally and prints nothing on success; the
        /// prefixed message is the only trace of which check failed.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("UxFixesSelfTests: " + message);
        }

        /// <summary>Arabic-Indic and extended Arabic digits and separators normalize to ASCII.</summary>
        private static void VerifyDigitAndSeparatorNormalization()
        {
            // Each of the ten Arabic-Indic digits must map to its ASCII digit in place, keeping
            // string length and order.
            Require(NumericInputNormalizer.Normalize("٠١٢٣٤٥٦٧٨٩") == "0123456789", "Arabic-Indic digits must map to ASCII digits.");
            Require(NumericInputNormalizer.Normalize("۰۱۲۳۴۵۶۷۸۹") == "0123456789", "Extended Arabic digits must map to ASCII digits.");
            Require(NumericInputNormalizer.Normalize("-٣٫٥") == "-3.5", "Arabic decimal separator and digits must normalize together.");
            // Surrounding spaces survive, so trimming is left to whoever parses the result.
            Require(NumericInputNormalizer.Normalize(" ٣ ") == " 3 ", "Normalization must not trim or rewrite surrounding whitespace.");
            // Null stays null rather than becoming an empty string, and empty stays empty.
            Require(NumericInputNormalizer.Normalize(null) == null && NumericInputNormalizer.Normalize("") == "", "Empty input must stay empty.");
            Require(NumericInputNormalizer.Normalize("abc") == "abc", "Non-numeric text must pass through untouched.");

            // Red: the raw Arabic-glyph string must be rejected BEFORE normalization.
            decimal unusedRaw;
            // With InvariantCulture, decimal.TryParse recognizes only ASCII digits, so this string
            // with the Arabic decimal separator has to fail; otherwise the green half below would
            // prove nothing.
            Require(!decimal.TryParse("١٢٥٠٫٥٠", NumberStyles.Number, CultureInfo.InvariantCulture, out unusedRaw),
                "Red direction: the raw Arabic numeric glyphs must not parse before normalization.");
            // Green: after normalization the same value parses.
            string normalized = NumericInputNormalizer.Normalize("١٢٥٠٫٥٠");
            // Digits map one to one, and the Arabic decimal separator becomes '.', giving
            // '1250.50'.
            Require(normalized == "1250.50", "Green direction: '١٢٥٠٫٥٠' must normalize to '1250.50'.");
            decimal normalizedValue;
            // new decimal(125050, 0, 0, false, 2) is 125050 scaled by 10^-2, which is 1250.50.
            Require(decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out normalizedValue)
                    && normalizedValue == new decimal(125050, 0, 0, false, 2),
                "Green direction: the normalized value must parse to 1250.50.");
        }

        /// <summary>Thousands grouping is removed only where every separator is followed by three digits.</summary>
        private static void VerifyGroupingRuleDocumented()
        {
            // One comma followed by exactly three digits is a group separator and is dropped:
            // '1,000' becomes '1000'.
            Require(NumericInputNormalizer.Normalize("1,000") == "1000", "Thousands grouping must be removed.");
            // The group is dropped while the '.50' fraction is kept as is.
            Require(NumericInputNormalizer.Normalize("1,000.50") == "1000.50", "Thousands grouping with decimal part must be removed.");
            // Each separator is tested on its own, and both are followed by three digits, so both
            // are removed.
            Require(NumericInputNormalizer.Normalize("1,000,500") == "1000500", "Repeated thousands groups must be removed.");
            // Arabic digits, the Arabic thousands separator and the Arabic decimal separator are
            // mapped in one pass, giving '1000.50'.
            Require(NumericInputNormalizer.Normalize("١٬٠٠٠٫٥٠") == "1000.50", "Arabic thousands and decimal separators must normalize together.");
            // The Arabic comma counts as a group separator just like the ASCII comma.
            Require(NumericInputNormalizer.Normalize("1،000") == "1000", "Arabic comma group separator must be removed.");

            // The declared boundary (strict: exactly 3-digit groups; a run longer than
            // 3 digits after the separator is not a group, so the bytes stay identical).
            Require(NumericInputNormalizer.Normalize("1,23") == "1,23", "A separator not followed by a 3-digit group must stay untouched.");
            // Four digits follow the comma, so it is not a group and the text must come back byte
            // for byte.
            Require(NumericInputNormalizer.Normalize("12,3456") == "12,3456", "A separator followed by a non-3-digit run must stay untouched.");
            // The leading run '1234' is longer than three digits, so the whole value is left alone
            // even though ',567' alone would look like a group.
            Require(NumericInputNormalizer.Normalize("1234,567") == "1234,567", "A first group longer than 3 digits must stay untouched (strict declared rule).");
            // A trailing decimal point is neither mapped nor removed, leaving the parser to judge
            // it.
            Require(NumericInputNormalizer.Normalize("1.") == "1.", "Bare decimal point must stay untouched.");
            // The last comma has no digits after it, and the string is returned intact rather than
            // having only the first group stripped.
            Require(NumericInputNormalizer.Normalize("1,000,") == "1,000,", "A trailing separator must stay untouched.");
        }

        /// <summary>Values that were already accepted have no possible
        /// normalization target, so normalizing must change neither the accept/reject
        /// outcome nor the parsed value at the same culture the parser used before.</summary>
        private static void VerifyAcceptedValuesUnchanged()
        {
            // The samples mix '.' and ',' so the check means something whether the current culture
            // uses a comma or a point as the decimal separator.
            string[] samples = { "10.5", "2,5", "1,000", "3", "0.75", "12,", "1234.567" };
            foreach (string sample in samples)
            {
                // Only samples that Normalize leaves unchanged are compared, so '1,000' (which
                // becomes '1000') is skipped, while '2,5', '12,' and '1234.567' are checked.
                if (NumericInputNormalizer.Normalize(sample) != sample)
                    continue;
                decimal before;
                // The baseline parse uses CurrentCulture, so TryDecimal must agree with a
                // current-culture parse of identity-mapped input under whatever culture the
                // process runs in.
                bool beforeOk = decimal.TryParse(sample, NumberStyles.Number, CultureInfo.CurrentCulture, out before);
                decimal after;
                bool afterOk = NumericInputNormalizer.TryDecimal(sample, out after);
                // Both results must match on success or failure; the values are compared only when
                // the baseline parse succeeded.
                Require(beforeOk == afterOk && (!beforeOk || before == after),
                    "Identity-mapped input changed its parse outcome: " + sample);
            }
            // These two fixed cases hold regardless of culture, unlike the loop above.
            Require(NumericInputNormalizer.Normalize("10.5") == "10.5", "Plain decimal must stay untouched.");
            Require(NumericInputNormalizer.Normalize("1000") == "1000", "Plain integer must stay untouched.");
        }

        /// <summary>Sale screen integration: TryQuantity must accept the Arabic
        /// digit form.</summary>
        private static void VerifyTryQuantityIntegration()
        {
            decimal quantity;
            // A single Arabic-Indic three must come back as the quantity 3.
            Require(MedicineUnitPicker.TryQuantity("٣", out quantity) && quantity == 3m,
                "TryQuantity must accept Arabic-Indic digits after normalization.");
            // The grouped Arabic value follows the same path as in the grouping checks and must
            // yield 1000.50.
            Require(MedicineUnitPicker.TryQuantity("١٬٠٠٠٫٥٠", out quantity) && quantity == 1000.50m,
                "TryQuantity must accept the normalized Arabic grouped value.");
            // Normalization must not relax the other rules: empty text, zero, a negative value and
            // letters are all refused, so TryQuantity accepts only strictly positive numbers.
            Require(!MedicineUnitPicker.TryQuantity("", out quantity) && !MedicineUnitPicker.TryQuantity("٠", out quantity)
                    && !MedicineUnitPicker.TryQuantity("-٣", out quantity) && !MedicineUnitPicker.TryQuantity("abc", out quantity),
                "TryQuantity must keep rejecting empty, zero, negative and non-numeric input.");
        }

        /// <summary>Form-validation integration: Medicine.ParseInteger is
        /// non-public, so the purchase/retail price and quantity field path is
        /// exercised through reflection.</summary>
        private static void VerifyParseIntegerIntegration()
        {
            // The lookup asks only for non-public static members, so making ParseInteger public,
            // an instance method or renaming it makes this return null and fail the next check.
            System.Reflection.MethodInfo parse = typeof(Medicine).GetMethod(
                "ParseInteger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Require(parse != null, "Medicine.ParseInteger must exist for reflection coverage.");
            // Invoke passes three arguments, a string value, a field label and true, so changing
            // the parameter list throws TargetParameterCountException here.
            object arabicResult = parse.Invoke(null, new object[] { "١٠٠", "سعر الشراء", true });
            // The boxed result must be an int, so a change of return type also fails this check.
            Require(arabicResult is int && (int)arabicResult == 100, "ParseInteger must accept Arabic-Indic digits after normalization.");
            object groupedResult = parse.Invoke(null, new object[] { "1,000", "الكمية", true });
            Require(groupedResult is int && (int)groupedResult == 1000, "ParseInteger must accept documented thousands grouping after normalization.");
            // An exception thrown by the invoked method reaches this code wrapped in
            // TargetInvocationException, which is the accepted outcome.
            try
            {
                parse.Invoke(null, new object[] { "abc", "سعر الشراء", true });
                // This InvalidOperationException is not a TargetInvocationException, so it escapes
                // the catch below and fails the run if the parse unexpectedly succeeded.
                throw new InvalidOperationException("UxFixesSelfTests: ParseInteger must keep rejecting non-numeric text.");
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // expected
            }
            try
            {
                // With true as the third argument, the value zero is expected to be refused.
                parse.Invoke(null, new object[] { "٠", "سعر البيع", true });
                throw new InvalidOperationException("UxFixesSelfTests: ParseInteger must keep rejecting zero for positive fields.");
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // expected
            }
        }

        /// <summary>Dates: normalization before parsing, distinct failure
        /// reasons, and the 2-argument overload kept intact.</summary>
        private static void VerifyDateNormalizationAndFailureReasons()
        {
            DateTime unused;
            // These two formats are strict slash forms, with and without leading zeros on month
            // and day.
            string[] formats = { "yyyy/MM/dd", "yyyy/M/d" };
            // Red half: the dashed form matches neither format before any normalization.
            Require(!DateTime.TryParseExact("2026-11-10", formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out unused),
                "Red direction: the dashed date must not match the strict formats before normalization.");

            // A real DatePicker is created and disposed by the using block; only its Text, MinDate
            // and MaxDate are set, so no window is shown.
            using (AntdUI.DatePicker picker = new AntdUI.DatePicker())
            {
                picker.Text = "2026-11-10";
                DateTime parsed;
                AntdDateInput.DateReadFailure reason;
                // The three-argument overload must both accept the dashed text and report
                // DateReadFailure.None on success.
                Require(AntdDateInput.TryRead(picker, out parsed, out reason)
                        && parsed == new DateTime(2026, 11, 10) && reason == AntdDateInput.DateReadFailure.None,
                    "Green direction: the dashed date must be accepted after normalization.");

                picker.Text = "2026/11/10";
                // The older two-argument overload is still called with the slash form, so both
                // overloads stay in use.
                Require(AntdDateInput.TryRead(picker, out parsed) && parsed == new DateTime(2026, 11, 10),
                    "The accepted slash form must keep working through the 2-argument overload.");

                picker.Text = "2026/02/30";
                // February 30 cannot exist, so this must be classed as Format rather than
                // OutOfRange.
                Require(!AntdDateInput.TryRead(picker, out parsed, out reason) && reason == AntdDateInput.DateReadFailure.Format,
                    "An impossible date must fail as a format rejection.");

                picker.Text = "not-a-date";
                Require(!AntdDateInput.TryRead(picker, out parsed, out reason) && reason == AntdDateInput.DateReadFailure.Format,
                    "Garbage text must fail as a format rejection.");

                picker.Text = "";
                // Both overloads are checked, but the reason reported for empty text is left
                // unchecked.
                Require(!AntdDateInput.TryRead(picker, out parsed) && !AntdDateInput.TryRead(picker, out parsed, out reason),
                    "Empty text must keep failing on both overloads.");

                // The bounds are set only here, so every earlier case ran with the picker's
                // default range.
                picker.MinDate = new DateTime(2020, 1, 1);
                picker.MaxDate = new DateTime(2030, 12, 31);
                // 1752/12/31 is a valid date but falls before the 2020 minimum, so the reason must
                // be OutOfRange, not Format.
                picker.Text = "1752/12/31";
                Require(!AntdDateInput.TryRead(picker, out parsed, out reason) && reason == AntdDateInput.DateReadFailure.OutOfRange,
                    "A date below MinDate must fail as an out-of-range rejection.");
                // 9999/12/31 parses but lies after the 2030 maximum.
                picker.Text = "9999/12/31";
                Require(!AntdDateInput.TryRead(picker, out parsed, out reason) && reason == AntdDateInput.DateReadFailure.OutOfRange,
                    "A date above MaxDate must fail as an out-of-range rejection.");
                // Returning to 2026/11/10 shows the new bounds do not reject a date inside 2020 to
                // 2030.
                picker.Text = "2026/11/10";
                Require(AntdDateInput.TryRead(picker, out parsed, out reason) && parsed == new DateTime(2026, 11, 10),
                    "An in-range date must keep working.");
            }
        }

        /// <summary>Max-value guards for the three int columns and decimal(18,2).</summary>
        private static void VerifyLimitHelpers()
        {
            // int.MaxValue is 2,147,483,647; it must pass while 5,000,000,000 must be caught,
            // which places the limit at the int ceiling.
            Require(NumericInputNormalizer.ExceedsBaseQuantity(5000000000m) && !NumericInputNormalizer.ExceedsBaseQuantity(int.MaxValue),
                "The base-quantity limit must guard the int casts.");
            // decimal(18,2) leaves 16 integer digits, so 9,999,999,999,999,999.99 is the largest
            // storable value and 10^16 is the first one over it.
            Require(NumericInputNormalizer.ExceedsLineValue(10000000000000000m) && !NumericInputNormalizer.ExceedsLineValue(9999999999999999.99m),
                "The line-value limit must match the decimal(18,2) ceiling.");
            // The message text must equal the invariant form '2147483647', with no culture
            // grouping separators.
            Require(NumericInputNormalizer.MaxBaseQuantityText == int.MaxValue.ToString(CultureInfo.InvariantCulture),
                "The limit shown in validation messages must be culture-independent.");
        }

        /// <summary>Every new/changed operator literal must have an English
        /// UiLanguageCatalog entry; a missing entry reads as Arabic text even
        /// in English mode.</summary>
        private static void VerifyCatalogKeys()
        {
            // Each literal must match its catalog key exactly, including placeholders such as {0}
            // and {1} and the ellipsis character.
            string[] keys =
            {
                // Sale screen
                "المتاح فقط {0} وحدة من {1}.",
                "تأكيد حذف الصنف",
                "هل تريد حذف الصنف {1} (الكمية {0}) من السلة؟",
                "هل أنت متأكد أنك تريد الخروج؟ سيتم إلغاء المشتريات الحالية.",
                // History load
                "جارٍ تحميل سجل الفواتير…",
                "تم تحميل سجل الفواتير.",
                "لا توجد بنود قابلة للتحقق لهذه الفاتورة؛ لا يمكن عرض تفاصيلها. الإلغاء محجوب حفاظاً على سلامة المخزون والحسابات.",
                // Limits and composed date reasons
                "الكمية تتجاوز الحد المسموح ({0}). أدخل قيمة أصغر.",
                "الكمية أو القيمة تتجاوز الحد المسموح؛ أدخل قيمة أصغر.",
                "الكمية أو السعر يتجاوز الحد المسموح؛ أدخل قيمة أصغر.",
                "{0} خارج نطاق التواريخ المدعوم.",
                "{0} غير صالح. اكتب التاريخ بصيغة سنة/شهر/يوم مثل 2026/11/10.",
                "عدد صحيح أكبر من صفر بالأرقام العربية أو الإنجليزية، مثال 100.",
                "عدد صحيح غير سالب بالأرقام العربية أو الإنجليزية، مثال 5."
            };
            foreach (string key in keys)
            {
                string translated = UiLanguageCatalog.Translate(key);
                // A valid translation must be non-blank, differ from the key, and contain no
                // character in U+0600–U+06FF, the Arabic block; a partial translation that keeps
                // Arabic text fails too.
                Require(!string.IsNullOrWhiteSpace(translated)
                        && translated != key
                        && !System.Text.RegularExpressions.Regex.IsMatch(translated, @"[\u0600-\u06ff]"),
                    "New catalog key is missing its English translation: " + key);
            }
        }

        /// <summary>Shape pin: the history loader keeps its synchronous body and
        /// exposes the background load/launch/completion pipeline.</summary>
        private static void VerifyHistoryLoadStructure()
        {
            // Only the six method names are pinned, not their signatures; because GetMethod is
            // called by name, adding an overload of any of them would throw
            // AmbiguousMatchException here.
            Require(typeof(Billing).GetMethod("LoadInvoiceHistory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null
                    && typeof(Billing).GetMethod("ReloadInvoiceHistory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null
                    && typeof(Billing).GetMethod("ApplyInvoiceHistoryPage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null
                    && typeof(Billing).GetMethod("StartInvoiceHistoryLoad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null
                    && typeof(Billing).GetMethod("LoadInvoiceHistoryPageAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null
                    && typeof(Billing).GetMethod("CancelInvoiceHistoryLoad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null,
                    "Billing history load must keep its sync contract and expose the background pipeline.");
        }
    }
}
