/*
 * Main window; its constructor only applies the designer-set size and title.
 */
using System.Windows.Forms;

namespace BatteryLifeManager
{
    // BLM 메인 창.
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
