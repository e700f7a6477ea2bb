/*
 * Runs an UpdateTask on a pool thread once the dialog is shown, then closes the form when it
 * returns; the cancel button only sets the task's cancel flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DikeUpdaterWin
{
    partial class UpdateForm : Form
    {
        UpdateTask task;

        public UpdateForm()
        {
            InitializeComponent();
        }

        private async void UpdateForm_Shown(object sender, EventArgs e)
        {
            // The Progress is created on the UI thread, so its callback updates the label and bar
            // there.
            task = new UpdateTask(Handle, new Progress<UpdateTaskStatus>(status =>
            {
                statusLabel.Text = status.msg;
                progressBar.Value = status.progress;
            }));
            await Task.Run(() => task.execute());
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            task.userCanceled = true;
        }
    }
}
