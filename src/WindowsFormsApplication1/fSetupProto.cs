/*
 * A Windows Forms window type that adds no members of its own to Form.
 */
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public class fSetupProto : Form
    {
    }
}
