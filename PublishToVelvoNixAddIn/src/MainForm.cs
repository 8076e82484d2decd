/*
 * The window gathers the account, the layer choice and the options, and hands every request to the
 * processing loop through State and ControlSync.Signal. ControlSync's task and processing events
 * are turned into entries in ControlSync.Tasks or into further signalled states. Most public
 * methods the loop calls check InvokeRequired and re-invoke themselves on the window's thread; the
 * ones that don't must already be called there. Closing is two-step: FormClosing cancels and
 * signals the loop, and only the later CloseMe call lets the close go through.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// The publisher window. Each user action sets State and signals ControlSync's processing
    /// loop; the loop calls back into the window from its own thread, so those calls marshal
    /// themselves onto the window's thread.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Nothing, set by the constructor and by Reset, means no request is pending.
        /// </summary>
        public ControlSync.FormSyncState State { get; set; }
        /// <summary>
        /// Wraps checkedListBoxLayers, so it is created only after InitializeComponent has made
        /// that control.
        /// </summary>
        public LayerList Layers { get; private set; }

        /// <summary>
        /// Set by EnableStartButton and never cleared, so SetActiveElementsEnabled keeps Publish
        /// off until EnableStartButton has run once.
        /// </summary>
        private bool hasLayers = false;
        /// <summary>
        /// Only CloseMe sets this; while it is false, FormClosing cancels every close.
        /// </summary>
        private bool closeRequested = false;

        public MainForm()
        {
            InitializeComponent();
            Layers = new LayerList(checkedListBoxLayers);
            textBoxUsername.Text = Persistence.LastUsername;
            State = ControlSync.FormSyncState.Nothing;
            // These static events hold delegates to this window until they are removed in
            // FormClosing or Dispose.
            ControlSync.TaskEvent += onTaskEvent;
            ControlSync.ProcessingEvent += onProcessingEvent;
        }

        public string Username { get { return textBoxUsername.Text; } }
        public string Password { get { return textBoxPassword.Text; } }
        public bool UpdateExisting { get { return checkBoxUpdateExisting.Checked; } }
        public bool UploadSymbols { get { return checkBoxUploadSymbols.Checked; } }
        public bool UploadData { get { return checkBoxUploadData.Checked; } }
        public ListView LogView { get { return listViewLog; } }

        /// <summary>
        /// "t" when the map is to be public, else "f".
        /// </summary>
        public string mapVisibility()
        {
            return checkBoxPublic.Checked ? "t" : "f";
        }

        /// <summary>
        /// The layers are listed once the window is shown, so the list's handle exists by then.
        /// </summary>
        public void ReadyToPopulateLayers()
        {
            Shown += (sender, e) => signal(ControlSync.FormSyncState.PopulateLayerList);
        }

        private void signal(ControlSync.FormSyncState state)
        {
            // State is written before Set, so the thread woken by the signal reads the new
            // request.
            State = state;
            ControlSync.Signal.Set();
        }

        private void onTaskEvent(ControlSync.TaskEventArgs e)
        {
            // A Start event adds the task to ControlSync.Tasks; every other event type updates the
            // task already there.
            if (e.Type == ControlSync.TaskEventType.Start)
                ControlSync.Tasks.Add(e.Task);
            else
                ControlSync.Tasks.Update(e.Task);
        }

        private void onProcessingEvent(ControlSync.ProcessingEventArgs e)
        {
            // End and Error are sent back to the loop as states; Abort only adds a Canceled entry,
            // and any other type is ignored.
            switch (e.Type)
            {
                case ControlSync.ProcessingEventType.End:
                    signal(ControlSync.FormSyncState.EndProcessing);
                    break;
                case ControlSync.ProcessingEventType.Error:
                    signal(ControlSync.FormSyncState.Error);
                    break;
                case ControlSync.ProcessingEventType.Abort:
                    ControlSync.Tasks.Add(new PublishTask()
                    {
                        Name = "Publishing",
                        Status = PublishTask.PublishTaskStatus.Canceled,
                        Message = "Publishing was cancelled."
                    });
                    break;
            }
        }

        public void EnableStartButton()
        {
            if (InvokeRequired)
            {
                // Invoke runs the method again on the window's thread and blocks the calling
                // thread until it returns.
                Invoke(new Action(EnableStartButton));
                return;
            }
            hasLayers = true;
            buttonPublish.Enabled = true;
        }

        public void SetActiveElementsEnabled(bool enabled, bool abortEnabled)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool, bool>(SetActiveElementsEnabled), enabled, abortEnabled);
                return;
            }
            groupBoxLogin.Enabled = enabled;
            checkedListBoxLayers.Enabled = enabled;
            groupBoxOptions.Enabled = enabled;
            // Publish needs both: with enabled true before EnableStartButton has run, it stays
            // disabled.
            buttonPublish.Enabled = enabled && hasLayers;
            buttonUpdate.Enabled = enabled;
            buttonAbort.Enabled = abortEnabled;
        }

        /// <summary>
        /// Back to idle: inputs enabled, Abort off and no state pending.
        /// </summary>
        public void Reset()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(Reset));
                return;
            }
            SetActiveElementsEnabled(true, false);
            State = ControlSync.FormSyncState.Nothing;
        }

        public void ClearLog()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ClearLog));
                return;
            }
            listViewLog.Items.Clear();
        }

        /// <summary>
        /// Does not marshal, so it must be called on the window's thread.
        /// </summary>
        public void ensureVisibleAndSelectItem(ListViewItem item)
        {
            item.Selected = true;
            item.EnsureVisible();
        }

        public void updateListViewItem(int index, PublishTask task)
        {
            // index is the row's position in the log; sub-items 1 and 2 are the Status and Message
            // columns, after the Task column.
            var item = listViewLog.Items[index];
            item.SubItems[1].Text = task.Status.GetDescription();
            item.SubItems[2].Text = task.Message;
        }

        public void ShowLoggedInGroup()
        {
            // Does not marshal, so it must be called on the window's thread.
            groupBoxOptions.Visible = true;
        }

        /// <summary>
        /// Shows the map this user published from this document, and offers to update it only
        /// when there is one.
        /// </summary>
        public void InitMapInfo()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(InitMapInfo));
                return;
            }
            ShowMapUrl(Persistence.PublishedMapUrl);
            // An id of -1 means no map was published; then the option is disabled and unchecked,
            // while an id of 5 enables and checks it.
            checkBoxUpdateExisting.Enabled = Persistence.PublishedMapId > -1;
            checkBoxUpdateExisting.Checked = checkBoxUpdateExisting.Enabled;
        }

        public void ShowMapUrl(string url)
        {
            // A null url returns before any marshalling, so the link stays as it was.
            if (url == null)
                return;
            if (InvokeRequired)
            {
                Invoke(new Action<string>(ShowMapUrl), url);
                return;
            }
            linkLabelMapUrl.Text = url;
            linkLabelMapUrl.Visible = true;
        }

        public void showUpdateButton()
        {
            // Does not marshal, so it must be called on the window's thread.
            buttonUpdate.Visible = true;
        }

        /// <summary>
        /// Reports the updater's exit code: 0 updated, 1 already up to date, anything else failed.
        /// </summary>
        public void FinishUpdate(int exitCode)
        {
            // For example, exit code 0 gives Done with the updated message, and 3 gives Error with
            // the failure message.
            var task = new PublishTask()
            {
                Name = "Updating the add-in",
                Status = exitCode > 1 ? PublishTask.PublishTaskStatus.Error : PublishTask.PublishTaskStatus.Done
            };
            if (exitCode == 0)
                task.Message = "The add-in was updated. Restart ArcMap to use it.";
            else if (exitCode == 1)
                task.Message = "The add-in is already up to date.";
            else
                task.Message = "The update failed.";
            ControlSync.Tasks.Add(task);
            // FinishUpdate itself does not marshal, but SetActiveElementsEnabled does.
            SetActiveElementsEnabled(true, false);
        }

        /// <summary>
        /// Called by the processing loop once it has ended, so the window really closes.
        /// </summary>
        public void CloseMe()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(CloseMe));
                return;
            }
            // The flag is set before Close, so the FormClosing handler that Close raises lets this
            // close proceed.
            closeRequested = true;
            Close();
        }

        private void buttonLogin_Click(object sender, EventArgs e)
        {
            signal(ControlSync.FormSyncState.Login);
        }

        private void buttonPublish_Click(object sender, EventArgs e)
        {
            signal(ControlSync.FormSyncState.StartProcessing);
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            signal(ControlSync.FormSyncState.Abort);
            // Besides the state the loop reads, the running upload is cancelled directly.
            GcRest.CancelCurrentUpload();
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            signal(ControlSync.FormSyncState.Update);
        }

        private void linkLabelMapUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Opens the shown URL with the system's default handler; any exception is
                // swallowed.
                Process.Start(linkLabelMapUrl.Text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The window stays open until the processing loop has ended and calls CloseMe. Closing
        /// while publishing aborts the run first.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (closeRequested)
            {
                // The window is closing for real, so the static handlers go now; Dispose removes
                // them again, which does nothing once they are gone.
                ControlSync.TaskEvent -= onTaskEvent;
                ControlSync.ProcessingEvent -= onProcessingEvent;
                return;
            }
            // Every close that CloseMe did not start is cancelled, and the loop is asked to close
            // instead.
            e.Cancel = true;
            // Only the StartProcessing state counts as publishing here, so closing then aborts the
            // run first; every other state just asks the loop to close.
            if (State == ControlSync.FormSyncState.StartProcessing)
            {
                signal(ControlSync.FormSyncState.AbortAndClose);
                GcRest.CancelCurrentUpload();
            }
            else
                signal(ControlSync.FormSyncState.Close);
        }
    }
}
