/*
 * Hosts the axSaxComm ActiveX control in a form and lets any thread dispose it: DisposeAxForm
 * calls SafeDisposeAxForm, which moves the Dispose call onto the form's own thread.
 */
using AxSaxComm8;

namespace calravia.DrariVel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal partial class AxSaxForm : System.Windows.Forms.Form
    {
        public AxSaxForm()
        {
            InitializeComponent();
        }

        private void SafeDisposeAxForm()
        {
            //se sono su di un thread diverso da quello del form
            if (this.InvokeRequired)
            {
                SafeDisposeAxFormCallBack d = SafeDisposeAxForm;
                // Invoke blocks until the form's thread re-runs this method, where InvokeRequired
                // is false, so Dispose runs there.
                this.Invoke(d);
            }
            else
            {
                this.Dispose();
            }
        }

        public void DisposeAxForm()
        {
            SafeDisposeAxForm();
        }

        private delegate void SafeDisposeAxFormCallBack();
    }
}
