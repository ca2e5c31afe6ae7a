/*
 * A DataGridView subclass that turns on double buffering when constructed.
 */
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class MedicineDataGridView : DataGridView
    {
        public MedicineDataGridView() { DoubleBuffered = true; }
    }
}
