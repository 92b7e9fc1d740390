/*
 * Base form that sets the application's Program icon resource on every derived window.
 */
using System.Windows.Forms;

namespace SetConnection.UI
{
    public class ProgForm : Form
    {
        public ProgForm()
            : base()
        {
            this.Icon = SetConnection.Properties.Resources.Program;
        }
    }
}
