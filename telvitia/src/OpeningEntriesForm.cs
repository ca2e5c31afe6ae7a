/*
 * Reuses JournalEntriesForm by passing it two fixed strings; it adds no behavior of its own.
 */
using System.Windows.Forms;

namespace telvitia
{
    public class OpeningEntriesForm : JournalEntriesForm
    {
        public OpeningEntriesForm() : base("القيود الإفتتاحية", "OpeningEntry")
        {
        }
    }
}
