/*
 * Drives the pharmacy company form through save outcomes with fake read, write and audit
 * delegates, then checks counters, draft fields and shown messages after each click. Run loops
 * over two themes, two languages, sixteen named scenarios and one mismatch scenario per profile
 * field, and starts a fresh manager session before each Verify call. Verify builds the form around
 * closures that share its local counters and the saved clone. This lets the fakes fail, return
 * null, alter a field, re-click Save, clear the session or dispose the form at chosen points.
 * Clone, Equal and Current work by reflection over Fields.
 */
using System.Linq;

namespace telvitia
{
    internal static class PharmacyProfileFollowUpSelfTests
    {
        /// <summary>
        /// The 17 PharmacyProfile properties that Clone copies, Equal compares and the mismatch
        /// scenarios alter; a name here with no matching public property makes GetProperty return
        /// null, and the reflection calls then throw.
        /// </summary>
        private static readonly string[] Fields = { "NameAr", "NameEn", "ActivityAr", "ActivityEn", "CommercialRegNo", "LicenseNo", "Mobile", "Phone", "TaxNo", "Address", "InvoiceNotes", "HeaderFooter", "Fax", "PoBox", "Email", "Website", "LogoPath" };
        /// <summary>
        /// Reset by Run and printed in its summary; cases counts finished Verify calls, and
        /// assertions counts every Assert call.
        /// </summary>
        private static int cases;
        private static int assertions;

        /// <summary>
        /// Runs 2 themes × 2 languages × (16 + 17) scenarios = 132 cases; the first failed Assert
        /// throws out of the loops, so the summary line is printed only when every case passes.
        /// </summary>
        internal static void Run()
        {
            // Each case starts and clears its own session, and the finally block clears it too, so
            // a signed-in session would be lost; the check refuses to run in that state.
            if (SessionContext.IsAuthenticated) throw new System.InvalidOperationException("Owned profile verification requires an empty session.");
            // Kept so the finally block can restore the theme even when a case throws.
            string originalTheme = global::telvitia.Properties.Setings.Default.ThemeMode;
            cases = assertions = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                        foreach (string scenario in new[] { "unreadableLogo", "validationName", "validationPhone", "validationAddress", "readFailure", "nullRead", "uiFailure", "success", "writeFailure", "auditFailure", "permissionLost", "permissionBeforeSave", "preview", "initialReadFailure", "disposedAfterWrite", "reentry" }
                            .Concat(Fields.Select(n => "mismatch:" + n)))
                        {
                            // A new session for every case, because permissionLost and
                            // permissionBeforeSave clear it and later cases need access again.
                            SessionContext.Start("QA_PROFILE_UI", "Manager", null);
                            global::telvitia.Properties.Setings.Default.ThemeMode = theme;
                            Verify(scenario, english);
                            cases++;
                        }
            }
            finally { SessionContext.Clear(); global::telvitia.Properties.Setings.Default.ThemeMode = originalTheme; }
            System.Console.WriteLine("PASS pharmacy profile follow-up: cases=" + cases + "; assertions=" + assertions + "; 17-field readback, both themes/languages, real handlers and fake persistence; no SQL, filesystem profile save or desktop input.");
        }

        private static void Verify(string scenario, bool english)
        {
            // Shared with the fakes below; reads and writes decide when the read fake faults, and
            // uiFault lets the status label handler throw only once.
            int reads = 0, writes = 0, audits = 0; bool reentered = false, uiFault = true;
            // Captured by the closures before assignment; saved is the last written clone, and
            // form and click are set later so the write fake can re-click Save or dispose the
            // form.
            PharmacyProfile saved = null; PharmacyCompanyForm form = null; System.Action click = null;
            // Values keep a literal {0}; NameAr is later looked for in failure messages to show
            // that the raw draft is kept.
            PharmacyProfile original = new PharmacyProfile
            {
                NameAr = "صيدلية QA {0}", NameEn = "QA Pharmacy {0}", ActivityAr = "نشاط {0}", ActivityEn = "Activity {0}",
                CommercialRegNo = "CR-{0}", LicenseNo = "LIC-{0}", Mobile = "+967700000001", Phone = "+9672000001",
                TaxNo = "TAX-{0}", Address = "عدن QA {0}", InvoiceNotes = "Notes {0}", HeaderFooter = "Footer {0}",
                Fax = "FAX-{0}", PoBox = "BOX-{0}", Email = "qa{0}@example.test", Website = "example.test/{0}", LogoPath = ""
            };
            // Writes a short byte array to a uniquely named .png in the temp folder, so the form
            // gets a logo path that it cannot load as an image.
            if (scenario == "unreadableLogo")
            {
                string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PharmacyProfileFollowUpFixtures");
                System.IO.Directory.CreateDirectory(directory);
                original.LogoPath = System.IO.Path.Combine(directory, System.Guid.NewGuid().ToString("N") + ".png");
                System.IO.File.WriteAllBytes(original.LogoPath, new byte[] { 0, 1, 2, 3, 4 });
            }
            // initialReadFailure fails the first load, while readFailure, nullRead and mismatch
            // fault only reads after a write; mismatch:Email, for example, drops the 9-character
            // prefix and overwrites Email on the returned clone, so the read-back differs in
            // exactly one field.
            System.Func<PharmacyProfile> read = () =>
            {
                reads++;
                if (scenario == "initialReadFailure" || (writes > 0 && scenario == "readFailure")) throw new System.InvalidOperationException("QA secret profile read");
                if (writes > 0 && scenario == "nullRead") return null;
                // Returns a clone, so the form never holds the fake's stored instance.
                PharmacyProfile value = Clone(saved == null ? original : saved);
                if (writes > 0 && scenario.StartsWith("mismatch:", System.StringComparison.Ordinal))
                    typeof(PharmacyProfile).GetProperty(scenario.Substring(9)).SetValue(value, "Different persisted value", null);
                return value;
            };
            using (form = new PharmacyCompanyForm(scenario == "preview", english, read,
                profile =>
                {
                    // writeFailure throws before anything is stored; reentry calls Save once from
                    // inside the write; permissionLost and disposedAfterWrite clear the session or
                    // dispose the form after the write, so the form gets a late result.
                    writes++;
                    if (scenario == "writeFailure") throw new System.InvalidOperationException("QA secret profile write");
                    saved = Clone(profile);
                    if (scenario == "reentry" && !reentered)
                    {
                        reentered = true;
                        click();
                    }
                    if (scenario == "permissionLost") SessionContext.Clear();
                    if (scenario == "disposedAfterWrite") form.Dispose();
                },
                profile => { audits++; if (scenario == "auditFailure") throw new System.InvalidOperationException("QA secret best-effort audit"); }))
            {
                // Shows the form invisibly and off-screen, so real handlers and layout run without
                // desktop input.
                form.ShowInTaskbar = false; form.Opacity = 0; form.MaximizeBox = false;
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(-20000, -20000);
                // Show triggers the initial read; Capture returns the messages raised, so a failed
                // load shows up as one entry.
                var showFailures = Capture(() =>
                {
                    form.Show();
                    System.Windows.Forms.Application.DoEvents();
                });
                // Calls the private Save handler by reflection, as a real click would.
                click = () => Invoke(form, "btnSave_Click");
                var saveButton = form.Controls.Find("btnToolSave", true).Single();

                if (scenario == "initialReadFailure")
                {
                    Assert(showFailures.Count == 1 && !saveButton.Enabled, "Failed initial profile load must prevent writing over unknown data.");
                    Assert(Capture(click).Count == 0 && writes == 0, "Unloaded profile handler submitted a write.");
                    form.Close();
                    return;
                }
                Assert(showFailures.Count == 0, "Owned initial profile read failed unexpectedly.");
                if (scenario == "unreadableLogo")
                {
                    var hint = form.Controls.Find("lblLogoHint", true).Single();
                    Assert(hint.Visible && hint.Text.Contains(english ? "logo" : "الشعار") && hint.AccessibleName == hint.Text && saveButton.Enabled,
                        "Unreadable logo must preserve editable metadata with a clear accessible image hint.");
                }
                // The validation scenarios blank one required editor through its private field;
                // the other scenarios keep the loaded values.
                string inputField = scenario == "validationName" ? "nameArEditor" : scenario == "validationPhone" ? "txtPhone" : scenario == "validationAddress" ? "addressEditor" : null;
                if (inputField != null) ((System.Windows.Forms.Control)form.GetType().GetField(inputField, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form)).Text = "";
                // Snapshot of the draft before Save, used later to prove that saving does not
                // alter raw input.
                PharmacyProfile before = Current(form);
                // For uiFailure, the label handler throws the first time the status text changes
                // after a write, so the failure happens only while showing a result that was
                // already written.
                var status = form.Controls.Find("__UiStatusStrip", true).OfType<System.Windows.Forms.StatusStrip>().FirstOrDefault();
                if (status != null && status.Items["__UiStatusInfo"] is System.Windows.Forms.ToolStripStatusLabel statusLabel)
                    statusLabel.TextChanged += (sender, args) =>
                    {
                        if (writes > 0 && uiFault && scenario == "uiFailure") { uiFault = false; throw new System.InvalidOperationException("QA secret profile presentation"); }
                    };
                // Clearing the session before the click checks that access is checked again before
                // any write.
                if (scenario == "permissionBeforeSave") SessionContext.Clear();
                var failures = Capture(click);

                if (scenario == "preview")
                {
                    // Preview must not even perform the initial read, so every counter stays at
                    // zero.
                    Assert(reads == 0 && writes == 0 && audits == 0 && failures.Count == 0 && !saveButton.Enabled, "Profile preview reached persistence or exposed Save.");
                    return;
                }
                if (scenario == "permissionBeforeSave")
                {
                    // reads == 1 is the initial load only; the form must close itself without
                    // writing.
                    Assert(form.IsDisposed && writes == 0 && reads == 1 && failures.Count == 0, "Expired profile session submitted before checking access.");
                    return;
                }
                if (inputField != null)
                {
                    // A blank required field gives exactly one message, in the active language,
                    // and the draft stays unchanged.
                    Assert(writes == 0 && reads == 1 && audits == 0 && failures.Count == 1 &&
                           failures[0].Contains(english ? "Enter the Arabic name" : "الرجاء إدخال الاسم") && Equal(before, Current(form)),
                        "Required profile validation must retain its draft/language and avoid persistence.");
                    form.Close();
                    return;
                }

                // Every remaining scenario reaches the write fake exactly once; for reentry this
                // shows that the nested click was refused.
                Assert(writes == 1, "Profile save must submit exactly once.");
                if (scenario == "permissionLost" || scenario == "disposedAfterWrite")
                {
                    // Initial read only: no read-back and no audit once the session is gone or the
                    // form is disposed.
                    Assert(form.IsDisposed && reads == 1 && audits == 0 && failures.Count == 0, "Late profile result reused a disposed/unauthorized owner.");
                    return;
                }
                // A verified save (also with a failed audit, a repeated click or an unreadable logo)
                // is reported only in the status strip; any other outcome shows exactly one
                // message, and it must not leak the exception text marked "QA secret".
                bool reportedInStrip = scenario == "success" || scenario == "auditFailure" || scenario == "reentry" || scenario == "unreadableLogo";
                Assert(failures.Count == (reportedInStrip ? 0 : 1) && failures.All(f => !f.Contains("QA secret")), "Profile result must be singular and avoid technical details.");
                Assert(Equal(before, Current(form)), "Profile save changed raw input values.");
                // Read-back scenarios write successfully, but their verifying read fails, returns
                // null or differs in one field.
                bool readbackFailed = scenario == "readFailure" || scenario == "nullRead" || scenario.StartsWith("mismatch:", System.StringComparison.Ordinal);
                if (readbackFailed || scenario == "uiFailure")
                {
                    // The single message must carry the draft's Arabic name and a stage keyword in
                    // the active language, read-back or display.
                    Assert(saved != null && failures[0].Contains(original.NameAr) && failures[0].Contains(english ? (readbackFailed ? "read-back" : "display") : (readbackFailed ? "تطابق القراءة" : "العرض")),
                        "Returned profile write must distinguish unverified readback from display-only failure and retain raw reference.");
                    Assert(!saveButton.Enabled && !form.Controls.Find("btnToolAdd", true).Single().Enabled && !form.Controls.Find("btnToolPrint", true).Single().Enabled,
                        "Unreviewed profile must disable save/new/print.");
                    // The audit runs only after a full read-back match, so uiFailure audits once
                    // and the read-back cases do not.
                    Assert(audits == (readbackFailed ? 0 : 1), "Profile audit must follow a complete readback match.");
                    // Once the result is unreviewed, a second Save and New must neither write
                    // again nor clear the draft.
                    var repeated = Capture(click);
                    Invoke(form, "btnAdd_Click");
                    Assert(repeated.Count == 0 && writes == 1 && Equal(before, Current(form)), "Unreviewed profile repeated a write or cleared the draft.");
                }
                else if (scenario == "writeFailure")
                    Assert(saved == null && reads == 1 && audits == 0 && saveButton.Enabled, "Rejected profile write changed the draft/read/audit outcome.");
                else
                    Assert(saved != null && reads == 2 && audits == 1 && saveButton.Enabled, "Verified profile save must complete without repeating persistence.");
                form.Close();
            }
        }

        /// <summary>
        /// Copies only the Fields properties; any other PharmacyProfile members keep their
        /// defaults.
        /// </summary>
        private static PharmacyProfile Clone(PharmacyProfile source)
        {
            PharmacyProfile result = new PharmacyProfile();
            foreach (string name in Fields)
            {
                var property = typeof(PharmacyProfile).GetProperty(name);
                property.SetValue(result, property.GetValue(source, null), null);
            }
            return result;
        }

        /// <summary>
        /// object.Equals treats two nulls as equal and compares strings by value.
        /// </summary>
        private static bool Equal(PharmacyProfile left, PharmacyProfile right)
        {
            return Fields.All(name => object.Equals(typeof(PharmacyProfile).GetProperty(name).GetValue(left, null), typeof(PharmacyProfile).GetProperty(name).GetValue(right, null)));
        }

        /// <summary>
        /// Calls the form's private ReadFromForm to get the draft as the form itself would build
        /// it.
        /// </summary>
        private static PharmacyProfile Current(System.Windows.Forms.Form form)
        {
            return (PharmacyProfile)form.GetType().GetMethod("ReadFromForm", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
        }

        private static System.Collections.Generic.List<string> Capture(System.Action action)
        {
            return WorkspaceWriteFollowUpSelfTests.Capture(action, true, false);
        }

        /// <summary>
        /// Passes a null sender and empty args, and unwraps TargetInvocationException so the
        /// handler's own exception reaches Capture.
        /// </summary>
        private static void Invoke(System.Windows.Forms.Form form, string name)
        {
            try { form.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null, System.EventArgs.Empty }); }
            catch (System.Reflection.TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        /// <summary>
        /// Counts before checking, so a failing assertion is counted too.
        /// </summary>
        private static void Assert(bool value, string message) { assertions++; if (!value) throw new System.InvalidOperationException(message); }
    }
}
