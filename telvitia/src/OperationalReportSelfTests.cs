/*
 * Runs self-checks over the operational report catalog, the daily performance report SQL text,
 * template normalization, XML round-tripping of print settings and file-level recovery of the
 * template store, throwing InvalidOperationException with a message at the first failed condition.
 * RunAll drives the checks in order and hands its normalized, print-configured template to
 * VerifyTemplateBackupRecovery. That method works on one unique temporary path and its ".bak"
 * sibling, which WriteRecoveryFixture writes directly, and each step relies on the file state the
 * previous step left. The finally blocks delete the temporary files even when a check throws.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using PharmacyManagement.Application;
using DailyPharmacyPerformanceReport = PharmacyManagement.Infrastructure.SqlServer.SqlDailyPharmacyPerformanceReport;

namespace telvitia
{
    internal static class OperationalReportSelfTests
    {
        /// <summary>
        /// Because Require throws, checks run strictly in sequence and the first failure stops
        /// every later one.
        /// </summary>
        internal static void RunAll()
        {
            // Known source keys must pass and raw SQL text must not, so a source key can only be a
            // catalog entry and never query text.
            Require(OperationalReportCatalog.IsAllowedSource("Medicines")
                && OperationalReportCatalog.IsAllowedSource("CashLedger"),
                "مصدر الأدوية وكشف النقد المشترك يجب أن يكونا مسموحين.");
            Require(!OperationalReportCatalog.IsAllowedSource("SELECT * FROM dbo.EmployeeTb1"),
                "لا يجب قبول SQL كمصدر تقرير.");
            // Checks the report SQL by substring only: the financial Query must name the listed
            // return and currency identifiers and must not name one bracketed column, which
            // StockQuery must contain instead.
            Require(DailyPharmacyPerformanceReport.Query.Contains("CommercialSalesReturn")
                && DailyPharmacyPerformanceReport.Query.Contains("[إشعارات المرتجع التجاري]")
                && DailyPharmacyPerformanceReport.Query.Contains("[العملة]")
                && !DailyPharmacyPerformanceReport.Query.Contains("[حركات المخزون]")
                && DailyPharmacyPerformanceReport.StockQuery.Contains("[الوحدات المعادة للمخزون]"),
                "التقرير المالي يفصل العملات ويعرض المرتجع في الإيراد والتكلفة، والمخزون في تقرير مستقل.");
            // Name has surrounding spaces to prove Normalize trims it, and no TemplateId is given,
            // so Normalize must generate one; 32 is the length of a Guid in "N" format, which has
            // hex digits without hyphens.
            var template = OperationalReportTemplateStore.Normalize(new OperationalReportTemplate
            {
                Name = "  مخزون شهري  ",
                SourceKey = "InventoryMovements",
                FromDate = new DateTime(2026, 1, 1),
                ToDate = new DateTime(2026, 1, 31),
                SearchText = "باراسيتامول",
                VisibleColumns = new System.Collections.Generic.List<string> { "الصنف", "بعد" },
                ColumnOrder = new System.Collections.Generic.List<string> { "بعد", "الصنف" }
            });
            Require(template != null && template.Name == "مخزون شهري"
                && template.TemplateId.Length == 32
                && template.VisibleColumns.Count == 2,
                "تطبيع قالب التقرير التشغيلي غير صحيح.");
            // A 121-character search text must come back from Normalize unchanged, since Normalize
            // trims SearchText but never shortens it.
            template.SearchText = new string('س', 121);
            Require(OperationalReportTemplateStore.Normalize(template).SearchText == template.SearchText,
                "يجب إظهار نص بحث القالب القديم كاملًا لتصحيحه، لا اقتطاعه بصمت.");
            template.SearchText = "باراسيتامول";
            // Print options are set from the enum names because Normalize parses them with
            // Enum.TryParse, and an unparsable value would fall back to Automatic or Standard and
            // fail the round-trip check.
            template.HasPrintSettings = true;
            template.PrintOrientation = ReportPageOrientation.Landscape.ToString();
            template.PrintDensity = ReportDensity.Compact.ToString();
            template.PrintCompanyName = true;
            template.PrintTaxNumber = true;
            // Serializes and deserializes through memory to prove the print fields survive XML
            // storage and a second Normalize.
            using (var stream = new System.IO.MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(OperationalReportTemplate));
                serializer.Serialize(stream, template);
                // Serialize leaves the stream at its end, so without rewinding, Deserialize would
                // find no data and throw.
                stream.Position = 0;
                var copy = (OperationalReportTemplate)serializer.Deserialize(stream);
                copy = OperationalReportTemplateStore.Normalize(copy);
                Require(copy.HasPrintSettings
                    && copy.PrintOrientation == ReportPageOrientation.Landscape.ToString()
                    && copy.PrintDensity == ReportDensity.Compact.ToString()
                    && copy.PrintCompanyName && copy.PrintTaxNumber,
                    "فشل حفظ خيارات عرض وطباعة قالب التقرير.");
            }
            // At this point the template carries a generated TemplateId, search text and print
            // settings, so recovery can be compared field by field.
            VerifyTemplateBackupRecovery(template);
            // An unknown source key must make Normalize return null even when the name and dates
            // are valid.
            Require(OperationalReportTemplateStore.Normalize(new OperationalReportTemplate
            {
                Name = "x", SourceKey = "Unknown",
                FromDate = DateTime.Today, ToDate = DateTime.Today
            }) == null, "لا يجب قبول مصدر غير معرف.");
            // A Guid in the file name keeps this file apart from any other file in the temp
            // folder.
            var invalid = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pharmacy-operational-template-test-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Truncated XML fails deserialization, and with no ".bak" sibling there is no
                // fallback, so the read must report failure and leave the file in place.
                System.IO.File.WriteAllText(invalid, "<invalid-template");
                Require(!OperationalReportTemplateStore.CanReadForTest(invalid),
                    "يجب تمييز ملف القالب التشغيلي التالف بدلاً من استبداله بقائمة فارغة.");
                Require(System.IO.File.Exists(invalid),
                    "لا يجوز حذف ملف القالب التشغيلي التالف أثناء محاولة القراءة.");
            }
            finally
            {
                if (System.IO.File.Exists(invalid)) System.IO.File.Delete(invalid);
            }
        }

        /// <summary>
        /// Walks seven store scenarios in sequence on one path: corrupt primary with valid backup,
        /// save and delete after recovery, valid empty primary, both files corrupt, backup only,
        /// and locked primary.
        /// </summary>
        private static void VerifyTemplateBackupRecovery(
            OperationalReportTemplate original)
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "pharmacy-operational-recovery-" + Guid.NewGuid().ToString("N") + ".xml");
            // This template has no TemplateId and a different name from the original, so
            // SaveAtPath matches nothing and appends it, making a count of two observable.
            var additional = new OperationalReportTemplate
            {
                Name = "Additional owned template",
                SourceKey = "Medicines",
                FromDate = original.FromDate,
                ToDate = original.ToDate,
                SearchText = "000-A"
            };
            try
            {
                // A valid backup holding only the original, plus a corrupt primary, forces every
                // read to fall back to the backup.
                WriteRecoveryFixture(path + ".bak", new[] { original });
                var backupBefore = System.IO.File.ReadAllText(path + ".bak");
                System.IO.File.WriteAllText(path, "<invalid-primary");
                Require(OperationalReportTemplateStore.CanReadForTest(path),
                    "Readable operational backup was not recovered.");
                var recovered = OperationalReportTemplateStore.ReadForTest(path);
                Require(recovered.Count == 1 && recovered[0].TemplateId == original.TemplateId
                    && recovered[0].Name == original.Name
                    && recovered[0].SearchText == original.SearchText
                    && recovered[0].VisibleColumns.SequenceEqual(original.VisibleColumns)
                    && recovered[0].ColumnOrder.SequenceEqual(original.ColumnOrder)
                    && recovered[0].PrintOrientation == original.PrintOrientation,
                    "Operational recovery changed identity, raw text or print/column settings.");
                // A read must neither repair the primary nor touch the backup.
                Require(System.IO.File.ReadAllText(path) == "<invalid-primary"
                    && System.IO.File.ReadAllText(path + ".bak") == backupBefore,
                    "Read-only recovery changed primary or backup.");
                // The save reads the one recovered template, appends the additional one and writes
                // two; because the list came from the backup, that backup must stay
                // byte-identical.
                Require(OperationalReportTemplateStore.SaveAtPath(path, additional),
                    "Operational save after recovery failed.");
                Require(OperationalReportTemplateStore.ReadForTest(path).Count == 2
                    && System.IO.File.ReadAllText(path + ".bak") == backupBefore,
                    "Operational save lost a recovered template or overwrote the readable backup.");
                // The primary is corrupted again, so the delete starts from the backup's single
                // original, removes it and writes an empty list as the new primary.
                System.IO.File.WriteAllText(path, "<invalid-primary");
                Require(OperationalReportTemplateStore.DeleteAtPath(path, original.TemplateId),
                    "Operational delete after recovery failed.");
                Require(OperationalReportTemplateStore.ReadForTest(path).Count == 0
                    && System.IO.File.ReadAllText(path + ".bak") == backupBefore,
                    "Operational delete failed or damaged the backup.");
                // The now-valid empty primary is read before the backup, so the deleted template
                // must not reappear from the backup.
                Require(OperationalReportTemplateStore.CanReadForTest(path)
                    && OperationalReportTemplateStore.ReadForTest(path).Count == 0,
                    "Valid empty primary resurrected deleted templates.");
                // With both files unreadable, the read must fail and both writes must refuse
                // rather than start from an empty list.
                System.IO.File.WriteAllText(path, "<invalid-primary");
                System.IO.File.WriteAllText(path + ".bak", "<invalid-backup");
                Require(!OperationalReportTemplateStore.CanReadForTest(path)
                    && !OperationalReportTemplateStore.SaveAtPath(path, additional)
                    && !OperationalReportTemplateStore.DeleteAtPath(path, original.TemplateId),
                    "Both unreadable files allowed a write.");
                Require(System.IO.File.ReadAllText(path) == "<invalid-primary"
                    && System.IO.File.ReadAllText(path + ".bak") == "<invalid-backup",
                    "Refused write modified unreadable files.");
                // Backup only: the read must return the backup's one template without creating a
                // primary, and a save must create a primary with two while leaving the backup as
                // it was.
                System.IO.File.Delete(path);
                WriteRecoveryFixture(path + ".bak", new[] { original });
                backupBefore = System.IO.File.ReadAllText(path + ".bak");
                Require(OperationalReportTemplateStore.ReadForTest(path).Count == 1 && !System.IO.File.Exists(path),
                    "Backup-only read failed or created a primary file.");
                Require(OperationalReportTemplateStore.SaveAtPath(path, additional)
                    && OperationalReportTemplateStore.ReadForTest(path).Count == 2
                    && System.IO.File.ReadAllText(path + ".bak") == backupBefore,
                    "Backup-only save lost templates or changed backup.");
                var primaryBefore = System.IO.File.ReadAllText(path);
                // Opening the primary with FileShare.None makes the store's own open fail while
                // this handle is held.
                using (System.IO.File.Open(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    // A plain read falls back to the backup's single template, but a save must
                    // refuse instead of building its list from the backup.
                    Require(OperationalReportTemplateStore.ReadForTest(path).Count == 1,
                        "Locked primary did not fall back to backup.");
                    Require(!OperationalReportTemplateStore.SaveAtPath(path, additional)
                        && System.IO.File.ReadAllText(path + ".bak") == backupBefore,
                        "Locked write succeeded or changed the readable backup.");
                }
                // Once the handle is released, the primary must still hold exactly what it held
                // before the lock.
                Require(System.IO.File.ReadAllText(path) == primaryBefore,
                    "Locked primary was modified.");
                Console.WriteLine("PASS operational template backup recovery cases=7; no SQL/UI/user template store.");
            }
            finally
            {
                // Removes the primary, the backup and any ".tmp" or ".lock" sibling left on this
                // path.
                foreach (var item in new[] { path, path + ".bak", path + ".tmp", path + ".lock" })
                    if (System.IO.File.Exists(item)) System.IO.File.Delete(item);
            }
        }

        /// <summary>
        /// Writes the fixture as List&lt;OperationalReportTemplate&gt;, the same root type
        /// TryReadAll deserializes; File.Create truncates any existing file first.
        /// </summary>
        private static void WriteRecoveryFixture(string path,
            System.Collections.Generic.IEnumerable<OperationalReportTemplate> templates)
        {
            using (var stream = System.IO.File.Create(path))
            {
                new XmlSerializer(
                    typeof(System.Collections.Generic.List<OperationalReportTemplate>))
                    .Serialize(stream, templates.ToList());
            }
        }

        /// <summary>
        /// Turns a false condition into an InvalidOperationException carrying the given message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
