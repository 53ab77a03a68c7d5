/*
 * Shows a firmware update dialog that runs the update on a BackgroundWorker and reflects its
 * percentage, status text and outcome. FileName, Connection, Automatic and SelectedEPCS must be
 * set before the form is shown, since Shown and the worker read them. The update's events arrive
 * on the worker thread, so each handler re-posts itself to the UI thread with BeginInvoke before
 * touching controls. Close stays disabled, with no control box, until the update finishes or
 * fails.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RemoteUpdateLibrary
{
    public partial class BasicUpdateForm : Form,iUpdateFormInterface
    {
        string _FileName = "";
        string _Connection = "";
        /// <summary>
        ///  Comunication type eth,jtag
        /// </summary>
        public string Connection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
        public bool Automatic { get; set; }
        public Byte SelectedEPCS { get; set; }
        public bool UseMagicWord { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public BasicUpdateForm()
        {
            InitializeComponent();
            UseMagicWord = true;
            this.OnProcessUpdate += new UpdateMessage(BasicUpdateForm_OnProcessUpdate);
        }

        /// <summary>
        /// Displays a process update message
        /// </summary>
        /// <param name="TextMessage"></param>
        void BasicUpdateForm_OnProcessUpdate(String TextMessage)
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not block, so the worker keeps running while the message waits
                // in the UI message queue.
                this.BeginInvoke(new UpdateMessage(BasicUpdateForm_OnProcessUpdate), TextMessage);
                return;
            }
            DateTime Actual = DateTime.Now;
            string Message = Actual.ToLongTimeString() + "  " + TextMessage;
        }//BasicUpdateForm_OnProcessUpdate

        /// <summary>
        /// Shown event on this form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BasicUpdateForm_Shown(object sender, EventArgs e)
        {
            if (_FileName.Length > 0 && Automatic)
            {
                StartProgramming();
            }
        }

        /// <summary>
        /// Starts programming process on background
        /// </summary>
        private void StartProgramming()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is still running,
            // so a second start while busy is ignored instead.
            if (!bgWorker_programing.IsBusy)
                bgWorker_programing.RunWorkerAsync();
        }

        /// <summary>
        /// Event Process Finished
        /// </summary>
        /// <param name="TextMessage"></param>
        private void NiosUpdate_OnProcessFinished(String TextMessage)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new UpdateMessage(NiosUpdate_OnProcessFinished), TextMessage);
                return;
            }
            btnClose.Enabled = true;
            if (Automatic)
            {
                // Setting DialogResult on a form shown with ShowDialog hides it and returns OK to
                // the caller; without Automatic the user closes it with the now enabled button.
                this.DialogResult = DialogResult.OK;
            }
        }//NiosUpdate_OnProcessFinished

        /// <summary>
        /// The error processing
        /// </summary>
        /// <param name="TextMessage">Text error message</param>
        private void NiosUpdate_OnProcessError(String TextMessage)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new UpdateMessage(NiosUpdate_OnProcessError), TextMessage);
                return;
            }
            // Unlike a finish, an error never sets DialogResult, so even an automatic run stays
            // open until the user presses Close.
            this.BasicUpdateForm_OnProcessUpdate(TextMessage);
            btnClose.Enabled = true;
        }//NiosUpdate_OnProcessError

        #region FormEvent
        /// <summary>
        /// Process Worker for run the programming process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgWorker_programing_DoWork(object sender, DoWorkEventArgs e)
        {
            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("Starting update");
            }
            // _FileName and _Connection are read once here on the worker thread, so later changes
            // do not reach a run already started.
            NiosFwUpdate ups = new NiosFwUpdate(_FileName, _Connection, 9450);
            // Handlers are attached before SelectEPCS and StartUpdate so that events raised during
            // those calls reach the form.
            ups.OnProcessError += new NiosFwUpdate.UpdateMessage(NiosUpdate_OnProcessError);
            ups.OnProcessFinished += new NiosFwUpdate.UpdateMessage(NiosUpdate_OnProcessFinished);
            ups.OnProcessBlock += new NiosFwUpdate.UpdateMessage(NiosUpdate_OnProcessBlock);
            ups.OnUpdatePercentage += new NiosFwUpdate.UpdatePercentage(NiosUpdate_OnUpdatePercentage);

            try
            {
                ups.SelectEPCS(this.SelectedEPCS);

                // Each call blocks this worker thread until it returns, so reconfiguration and Close
                // always follow the update in this order.
                ups.StartUpdate();
                ups.ReconfigFpga();
            }
            finally
            {
                ups.Close();
            }
            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("closing update");
            }
        }//BgWorker

        /// <summary>
        /// Runs on the UI thread when DoWork ends; an exception it threw is shown as an error.
        /// </summary>
        private void bgWorker_programing_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NiosUpdate_OnProcessError(e.Error.Message);
            }
        }




        void NiosUpdate_OnUpdatePercentage(double BlockPercentage)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new NiosFwUpdate.UpdatePercentage(NiosUpdate_OnUpdatePercentage), BlockPercentage);
                return;
            }
            // The cast truncates, so 57.9 shows as 57; the bar keeps its default 0 to 100 range,
            // and a value outside it makes the Value setter throw ArgumentOutOfRangeException.
            ProgramProgress.Value = (int)BlockPercentage;
        }

        /// <summary>
        /// Displays a text process message
        /// </summary>
        /// <param name="TextMessage">Text to display</param>
        void NiosUpdate_OnProcessBlock(String TextMessage)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new UpdateMessage(NiosUpdate_OnProcessBlock), TextMessage);
                return;
            }
            // The same block message goes to the progress bar's Text and to the auto-sized label
            // above it.
            ProgramProgress.Text = TextMessage;
            lb_Action.Text = TextMessage;
        }//NiosUpdate_OnProcessBlock

        /// <summary>
        /// Close Form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, EventArgs e)
        {
            // The button's DialogResult of OK is also returned to a ShowDialog caller.
            Close();
        }//btnClose_Click
        #endregion

        #region public event
        public delegate void UpdateMessage(String TextMessage);
        /// <summary>
        /// Raised at the start and end of DoWork on the worker thread; the constructor subscribes
        /// the form's own handler.
        /// </summary>
        public event UpdateMessage OnProcessUpdate;
        #endregion

        private void BasicUpdateForm_Load(object sender, EventArgs e)
        {

        }
    }//BasicUpdateForm
}//namespace
