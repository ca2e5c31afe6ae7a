/*
 * Keeps one set of seven invoice-header visibility flags for sales and another for purchase in a
 * small XML file under local application data, or under DirectoryOverride when it is set. Reads go
 * through TryLoad, which validates size, root, version and every flag strictly. TryLoad turns I/O,
 * access and format failures into a logged null, so Load falls back to Default. Writes merge the
 * untouched side from the current file, take an exclusive .lock file, and commit through a
 * uniquely named temporary file that replaces the target. Orientation and density are never
 * stored, and each record built here carries Portrait and Standard.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    /// <summary>
    /// Holds the two records of one file; after a successful TryLoad both are non-null.
    /// </summary>
    internal sealed class InvoiceHeaderDefaultsSnapshot
    {
        internal ReportPrintOptions Sales { get; set; }
        internal ReportPrintOptions Purchase { get; set; }
    }

    internal static class InvoiceHeaderDefaultsStore
    {
        /// <summary>
        /// When non-null, this replaces DefaultDirectory for every read and write; it is static
        /// state shared by all callers.
        /// </summary>
        internal static string DirectoryOverride;
        /// <summary>
        /// 16384 bytes bounds the file on read, both as length and as character count, and again on
        /// write.
        /// </summary>
        private const int MaximumBytes = 16 * 1024;
        /// <summary>
        /// The order here fixes the index mapping in Read: values[0] is ShowCompanyName through
        /// values[6], which is ShowWebsite.
        /// </summary>
        private static readonly string[] Flags =
        {
            "ShowCompanyName", "ShowLogo", "ShowTaxNumber",
            "ShowCommercialRegistration", "ShowMobile", "ShowAddress",
            "ShowWebsite"
        };

        internal static string DefaultDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "PharmacyManagement", "invoice-header-defaults");
            }
        }

        internal static string FilePath
        {
            get
            {
                return Path.Combine(DirectoryOverride ?? DefaultDirectory,
                    "invoice-header-defaults.xml");
            }
        }

        /// <summary>
        /// Returns Default when the file is missing or rejected; otherwise the chosen side is
        /// returned through Copy.
        /// </summary>
        internal static ReportPrintOptions Load(bool purchase)
        {
            InvoiceHeaderDefaultsSnapshot snapshot = TryLoad();
            ReportPrintOptions record = snapshot == null ? null
                : purchase ? snapshot.Purchase : snapshot.Sales;
            return record == null ? Default() : record.Copy();
        }

        /// <summary>
        /// Only the company name and logo are shown by default.
        /// </summary>
        internal static ReportPrintOptions Default()
        {
            return new ReportPrintOptions
            {
                Orientation = ReportPageOrientation.Portrait,
                Density = ReportDensity.Standard,
                ShowCompanyName = true, ShowLogo = true,
                ShowTaxNumber = false, ShowCommercialRegistration = false,
                ShowMobile = false, ShowAddress = false, ShowWebsite = false
            };
        }

        /// <summary>
        /// Rewrites one side and keeps the other from the current file, or from Default when there
        /// is no file or it was rejected. With purchase true the call becomes Save(snapshot.Sales,
        /// options); with false it becomes Save(options, snapshot.Purchase).
        /// </summary>
        internal static void Save(bool purchase, ReportPrintOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            InvoiceHeaderDefaultsSnapshot snapshot = TryLoad() ?? new InvoiceHeaderDefaultsSnapshot
            {
                Sales = Default(), Purchase = Default()
            };
            Save(purchase ? snapshot.Sales : options, purchase ? options : snapshot.Purchase);
        }

        /// <summary>
        /// Exceptions from directory creation, the lock or the write reach the caller, since
        /// nothing here catches them.
        /// </summary>
        internal static void Save(ReportPrintOptions sales, ReportPrintOptions purchase)
        {
            if (sales == null) throw new ArgumentNullException("sales");
            if (purchase == null) throw new ArgumentNullException("purchase");
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Opening the .lock file with FileShare.None serialises writers: a second writer in
            // any process fails to open it while this handle is held. The lock file itself stays
            // on disk afterwards.
            using (new FileStream(path + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
                Write(path, new InvoiceHeaderDefaultsSnapshot
                {
                    Sales = CopyFlags(sales), Purchase = CopyFlags(purchase)
                });
        }

        /// <summary>
        /// Copies only the seven flags, so any orientation or density set by the caller is not
        /// carried into the file.
        /// </summary>
        private static ReportPrintOptions CopyFlags(ReportPrintOptions source)
        {
            return new ReportPrintOptions
            {
                Orientation = ReportPageOrientation.Portrait,
                Density = ReportDensity.Standard,
                ShowCompanyName = source.ShowCompanyName,
                ShowLogo = source.ShowLogo, ShowTaxNumber = source.ShowTaxNumber,
                ShowCommercialRegistration = source.ShowCommercialRegistration,
                ShowMobile = source.ShowMobile, ShowAddress = source.ShowAddress,
                ShowWebsite = source.ShowWebsite
            };
        }

        /// <summary>
        /// Only the four listed exception types are logged and mapped to null; any other exception
        /// propagates.
        /// </summary>
        private static InvoiceHeaderDefaultsSnapshot TryLoad()
        {
            try { return TryLoad(FilePath); }
            catch (Exception error) when (error is IOException
                || error is UnauthorizedAccessException
                || error is InvalidDataException || error is XmlException)
            { AppDiagnostics.Log("InvoiceHeaderDefaultsRead", error); return null; }
        }

        private static InvoiceHeaderDefaultsSnapshot TryLoad(string path)
        {
            // A missing file is the normal first-run case and returns null without logging.
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // An empty file, or one larger than 16384 bytes, is rejected before parsing.
            if (info.Length <= 0 || info.Length > MaximumBytes)
                throw new InvalidDataException("Invoice header defaults file size is invalid.");
            XDocument document;
            // DTDs are refused and no resolver is set, so the parser loads no external content;
            // the character cap repeats the size limit.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumBytes
            };
            using (FileStream stream = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(stream, settings))
                document = XDocument.Load(reader, LoadOptions.None);
            XElement root = document.Root;
            // The root must be InvoiceHeaderDefaults with version 1 and exactly two children, one
            // Sales and one Purchase. An extra third element, a duplicate Sales or version 2 each
            // fail.
            if (root == null || root.Name != "InvoiceHeaderDefaults"
                || (string)root.Attribute("version") != "1"
                || root.Elements().Count() != 2
                || root.Elements("Sales").Count() != 1
                || root.Elements("Purchase").Count() != 1)
                throw new InvalidDataException("Invoice header defaults structure is invalid.");
            return new InvoiceHeaderDefaultsSnapshot
            {
                Sales = Read(root.Element("Sales")),
                Purchase = Read(root.Element("Purchase"))
            };
        }

        private static ReportPrintOptions Read(XElement element)
        {
            // An element needs exactly seven attributes and no children. An unknown attribute in
            // place of a known one passes this count, but it leaves that flag null below, where it
            // is rejected.
            if (element == null || element.HasElements || element.Attributes().Count() != Flags.Length)
                throw new InvalidDataException("Invoice header defaults flags are invalid.");
            bool[] values = new bool[Flags.Length];
            for (int i = 0; i < Flags.Length; i++)
            {
                string text = (string)element.Attribute(Flags[i]);
                // Only the exact lowercase words pass; True, 1 or a missing attribute throws.
                if (!string.Equals(text, "true", StringComparison.Ordinal)
                    && !string.Equals(text, "false", StringComparison.Ordinal))
                    throw new InvalidDataException("Invoice header default flag is invalid.");
                values[i] = text == "true";
            }
            return new ReportPrintOptions
            {
                Orientation = ReportPageOrientation.Portrait,
                Density = ReportDensity.Standard,
                ShowCompanyName = values[0], ShowLogo = values[1],
                ShowTaxNumber = values[2], ShowCommercialRegistration = values[3],
                ShowMobile = values[4], ShowAddress = values[5],
                ShowWebsite = values[6]
            };
        }

        /// <summary>
        /// Commits the snapshot so that the target is either the old file or the complete new one.
        /// </summary>
        private static void Write(string path, InvoiceHeaderDefaultsSnapshot snapshot)
        {
            XDocument document = new XDocument(
                new XElement("InvoiceHeaderDefaults",
                    new XAttribute("version", "1"),
                    Write("Sales", snapshot.Sales),
                    Write("Purchase", snapshot.Purchase)));
            // The GUID suffix gives each write its own staging file beside the target, so
            // concurrent or leftover temporary files never collide.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew refuses an existing file, and WriteThrough with Flush(true) pushes the
                // bytes to disk before the swap.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    document.Save(stream);
                    stream.Flush(true);
                    // An oversized result throws before the swap; the finally block then deletes
                    // the temporary file and the target stays untouched.
                    if (stream.Length > MaximumBytes)
                        throw new InvalidDataException("Invoice header defaults exceed the size limit.");
                }
                // Replace with a null backup name swaps the file in place without keeping a
                // backup; Move is used only when no target exists yet.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // After a successful swap the temporary file is gone, so this deletes only what a
                // failed write left behind.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        private static XElement Write(string name, ReportPrintOptions options)
        {
            // Attribute names match Flags, and values are written as lowercase true or false,
            // which is the only form Read accepts.
            return new XElement(name,
                new XAttribute("ShowCompanyName", options.ShowCompanyName ? "true" : "false"),
                new XAttribute("ShowLogo", options.ShowLogo ? "true" : "false"),
                new XAttribute("ShowTaxNumber", options.ShowTaxNumber ? "true" : "false"),
                new XAttribute("ShowCommercialRegistration", options.ShowCommercialRegistration ? "true" : "false"),
                new XAttribute("ShowMobile", options.ShowMobile ? "true" : "false"),
                new XAttribute("ShowAddress", options.ShowAddress ? "true" : "false"),
                new XAttribute("ShowWebsite", options.ShowWebsite ? "true" : "false"));
        }
    }
}
