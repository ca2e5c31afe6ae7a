// The pharmacy identity block (name, tax number, registration, contacts, address, logo) chosen in
// the print options dialog and drawn at the top of printed invoices, A4 and receipt alike.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace telvitia
{
    internal sealed class InvoicePrintIdentity : IDisposable
    {
        private readonly ReportPrintOptions options;
        private Image logo;
        private bool disposed;

        /// <summary>The UI direction when the identity was chosen; print jobs follow it unless told otherwise.</summary>
        internal bool LeftToRight { get; private set; }

        /// <summary>
        /// The options are copied and the logo is read into memory now, so a logo file changed or
        /// removed after the dialog closed cannot change or break the print.
        /// </summary>
        internal InvoicePrintIdentity(ReportPrintOptions selected) : this(selected, UiDirection.IsLeftToRight, LoadLogo(selected)) { }

        private InvoicePrintIdentity(ReportPrintOptions selected, bool leftToRight, Image logo)
        {
            options = selected == null ? new ReportPrintOptions() : selected.Copy();
            LeftToRight = leftToRight;
            this.logo = logo;
        }

        /// <summary>Each print job owns its own copy (and logo bitmap) and disposes it.</summary>
        internal InvoicePrintIdentity Copy()
        {
            if (disposed) throw new ObjectDisposedException("InvoicePrintIdentity");
            return new InvoicePrintIdentity(options, LeftToRight, logo == null ? null : new Bitmap(logo));
        }

        private static Image LoadLogo(ReportPrintOptions selected)
        {
            if (selected == null || !selected.ShowLogo || string.IsNullOrWhiteSpace(selected.LogoPath)) return null;
            try
            {
                // Same limits as the report header: a missing file or one over 10 MiB prints no logo.
                FileInfo info = new FileInfo(selected.LogoPath);
                if (!info.Exists || info.Length > 10485760L) return null;
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(info.FullName)))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is OutOfMemoryException)
            {
                AppDiagnostics.Log("InvoicePrintLogo", ex);
                return null;
            }
        }

        /// <summary>
        /// Draws the visible identity items at the top of bounds and returns the height used,
        /// 0 when nothing is visible. The logo sits on the leading side; on narrow receipt paper
        /// it goes above centred text. Throws when the block is taller than bounds.
        /// </summary>
        internal float Draw(Graphics g, RectangleF bounds, bool rightToLeft)
        {
            if (disposed) throw new ObjectDisposedException("InvoicePrintIdentity");
            List<string> details = new List<string>();
            List<string> registration = new List<string>();
            if (options.ShowTaxNumber && !string.IsNullOrWhiteSpace(options.TaxNumber))
                registration.Add((rightToLeft ? "الرقم الضريبي: " : "Tax no.: ") + options.TaxNumber.Trim());
            if (options.ShowCommercialRegistration && !string.IsNullOrWhiteSpace(options.CommercialRegistration))
                registration.Add((rightToLeft ? "السجل التجاري: " : "Registration: ") + options.CommercialRegistration.Trim());
            if (registration.Count > 0) details.Add(string.Join("  |  ", registration));
            List<string> contacts = new List<string>();
            if (options.ShowMobile && !string.IsNullOrWhiteSpace(options.Mobile))
                contacts.Add((rightToLeft ? "الجوال: " : "Mobile: ") + options.Mobile.Trim());
            if (options.ShowWebsite && !string.IsNullOrWhiteSpace(options.Website))
                contacts.Add((rightToLeft ? "الموقع: " : "Website: ") + options.Website.Trim());
            if (contacts.Count > 0) details.Add(string.Join("  |  ", contacts));
            if (options.ShowAddress && !string.IsNullOrWhiteSpace(options.Address)) details.Add(options.Address.Trim());
            string company = options.ShowCompanyName && !string.IsNullOrWhiteSpace(options.CompanyName) ? options.CompanyName.Trim() : null;
            bool hasLogo = options.ShowLogo && logo != null;
            if (company == null && details.Count == 0 && !hasLogo) return 0;

            // Beside the text the logo takes a 66-unit slot; text narrower than 160 units moves it
            // above the text instead.
            bool logoAbove = hasLogo && bounds.Width - 66 < 160;
            float textWidth = hasLogo && !logoAbove ? bounds.Width - 66 : bounds.Width;
            if (textWidth < 80)
                throw new InvalidOperationException("عرض الصفحة لا يكفي لبيانات المنشأة في الفاتورة.");
            using (Font companyFont = AppFonts.Create(logoAbove ? 10F : 11F, FontStyle.Bold))
            using (Font detailFont = AppFonts.Create(logoAbove ? 7.5F : 8F))
            using (StringFormat format = new StringFormat { Alignment = logoAbove ? StringAlignment.Center : StringAlignment.Near, FormatFlags = rightToLeft ? StringFormatFlags.DirectionRightToLeft : 0 })
            {
                float companyHeight = company == null ? 0 : (float)Math.Ceiling(g.MeasureString(company, companyFont, new SizeF(textWidth, 100000), format).Height) + 2;
                float[] detailHeights = details.Select(line => (float)Math.Ceiling(g.MeasureString(line, detailFont, new SizeF(textWidth, 100000), format).Height) + 2).ToArray();
                float content = companyHeight + detailHeights.Sum();
                float logoSlot = hasLogo ? 62 : 0;
                // 10 units below the block hold the separator line and spacing.
                float height = (logoAbove ? logoSlot + content : Math.Max(logoSlot, content)) + 10;
                if (height > bounds.Height)
                    throw new InvalidOperationException("بيانات المنشأة أطول من مساحة الصفحة؛ اختر ورقًا أكبر أو قلل البيانات المعروضة.");
                float textLeft = hasLogo && !logoAbove && !rightToLeft ? bounds.Left + 66 : bounds.Left;
                float cursor = bounds.Top + (logoAbove ? logoSlot : 0);
                if (company != null)
                {
                    g.DrawString(company, companyFont, Brushes.Black, new RectangleF(textLeft, cursor, textWidth, companyHeight), format);
                    cursor += companyHeight;
                }
                for (int i = 0; i < details.Count; i++)
                {
                    g.DrawString(details[i], detailFont, Brushes.DimGray, new RectangleF(textLeft, cursor, textWidth, detailHeights[i]), format);
                    cursor += detailHeights[i];
                }
                if (hasLogo)
                {
                    // The logo keeps its aspect ratio inside a 56×56 box.
                    float boxX = logoAbove ? bounds.Left + (bounds.Width - 56) / 2 : rightToLeft ? bounds.Right - 60 : bounds.Left + 2;
                    float scale = Math.Min(56F / logo.Width, 56F / logo.Height), w = logo.Width * scale, h = logo.Height * scale;
                    g.DrawImage(logo, boxX + (56 - w) / 2, bounds.Top + 2 + (56 - h) / 2, w, h);
                }
                g.DrawLine(Pens.LightGray, bounds.Left, bounds.Top + height - 3, bounds.Right, bounds.Top + height - 3);
                return height;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            logo?.Dispose();
            logo = null;
        }
    }
}
