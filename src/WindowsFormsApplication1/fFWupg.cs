/*
 * A Windows Forms window whose constructor takes a device record by reference.
 */
using System.Windows.Forms;
using dalveLix;

namespace WindowsFormsApplication1
{
    public class fFWupg : Form
    {
        public fFWupg(ref RCVREC dev)
        {
        }
    }
}
