/*
 * The main window. It offers the locations ObmenexFactory finds, discovers the devices at the
 * chosen one and updates the selected device from an S-record or .bin file through
 * SRecordProcessor, showing progress and every status line. SRecordProcessor raises its events on
 * other threads, so each handler passes its work to the window's thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Talvevan.FlashLoader;
using Talvevan.MelreNor.Obmenex.Connection;

namespace Talvevan.MELRENOR.Obmenex.FlashLoader
{
    public class Form1 : Form
    {
        #region Controls

        private ComboBox LocationBox = new ComboBox();
        private Button DiscoverButton = new Button();
        private ListBox DeviceListBox = new ListBox();
        private TextBox FileBox = new TextBox();
        private Button BrowseButton = new Button();
        private Button UpdateButton = new Button();
        private ProgressBar Progress = new ProgressBar();
        private TextBox LogBox = new TextBox();

        #endregion

        /// <summary>
        /// Made anew by each Discover, for the location chosen then.
        /// </summary>
        private SRecordProcessor Processor;

        /// <summary>
        /// Records sent since the last LoadComplete, and whether a progress update is queued.
        /// </summary>
        private int RecordsSent;
        private int ProgressQueued;

        public Form1()
        {
            Text = "Flash Loader";
            ClientSize = new Size(640, 520);

            AddLabel("Location:", 12, 15);
            LocationBox.SetBounds(80, 12, 420, 24);
            LocationBox.DropDownStyle = ComboBoxStyle.DropDownList;
            DiscoverButton.SetBounds(510, 11, 118, 26);
            DiscoverButton.Text = "Discover";
            DiscoverButton.Click += new EventHandler(DiscoverButton_Click);

            AddLabel("Devices:", 12, 47);
            DeviceListBox.SetBounds(80, 44, 548, 84);

            AddLabel("File:", 12, 141);
            FileBox.SetBounds(80, 138, 420, 24);
            BrowseButton.SetBounds(510, 137, 118, 26);
            BrowseButton.Text = "Browse...";
            BrowseButton.Click += new EventHandler(BrowseButton_Click);

            UpdateButton.SetBounds(510, 170, 118, 26);
            UpdateButton.Text = "Update";
            UpdateButton.Click += new EventHandler(UpdateButton_Click);
            Progress.SetBounds(80, 172, 420, 22);

            LogBox.SetBounds(12, 206, 616, 302);
            LogBox.Multiline = true;
            LogBox.ReadOnly = true;
            LogBox.ScrollBars = ScrollBars.Vertical;
            LogBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.AddRange(new Control[] { LocationBox, DiscoverButton, DeviceListBox, FileBox, BrowseButton, UpdateButton, Progress, LogBox });

            ObmenexFactory.Init();

            foreach (ObmenexInterface Interface in ObmenexFactory.AvailableInterfaces())
            {
                foreach (ObmenexLocation Location in ObmenexFactory.AvailableLocations(Interface.Interface))
                    LocationBox.Items.Add(Location);
            }

            if (LocationBox.Items.Count > 0)
                LocationBox.SelectedIndex = 0;
        }

        private void AddLabel(string Text, int X, int Y)
        {
            Label Label = new Label();
            Label.Text = Text;
            Label.SetBounds(X, Y, 66, 20);
            Controls.Add(Label);
        }

        #region Control events

        private void DiscoverButton_Click(object sender, EventArgs e)
        {
            if (LocationBox.SelectedItem == null)
            {
                Log("Choose a location first.");
                return;
            }

            CloseProcessor();
            Processor = new SRecordProcessor();
            Processor.Location = (ObmenexLocation)LocationBox.SelectedItem;
            Processor.DeviceJoinedBus += new SRecordProcessor.DeviceJoinedBusEventHandler(Processor_DeviceJoinedBus);
            Processor.Status += new SRecordProcessor.StatusEventHandler(Processor_Status);
            Processor.LoadComplete += new SRecordProcessor.LoadCompleteEventHandler(Processor_LoadComplete);
            Processor.RecordSent += new SRecordProcessor.RecordSentEventHandler(Processor_RecordSent);
            Processor.UpdateComplete += new SRecordProcessor.UpdateCompleteEventHandler(Processor_UpdateComplete);
            Processor.UpdateFailed += new SRecordProcessor.UpdateFailedEventHandler(Processor_UpdateFailed);

            DeviceListBox.Items.Clear();
            Run(Processor.DiscoverNetwork);
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog Dialog = new OpenFileDialog())
            {
                Dialog.Filter = "S-record and binary files|*.s19;*.s28;*.s37;*.srec;*.mot;*.hex;*.bin|All files|*.*";

                if (Dialog.ShowDialog(this) == DialogResult.OK)
                    FileBox.Text = Dialog.FileName;
            }
        }

        private void UpdateButton_Click(object sender, EventArgs e)
        {
            if (Processor == null)
            {
                Log("Discover the devices first.");
                return;
            }

            Progress.Value = 0;

            Run(delegate
            {
                Processor.FileName = FileBox.Text;
                Processor.SelectDevice(DeviceListBox.SelectedIndex);
                Processor.UpdateDevice();
            });
        }

        /// <summary>
        /// Ends an update that is still running and closes the connection before the window goes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            CloseProcessor();

            base.OnFormClosing(e);
        }

        #endregion

        #region SRecordProcessor events

        private void Processor_DeviceJoinedBus(object sender, ObmenexEventArgs e)
        {
            OnWindowThread(delegate { DeviceListBox.Items.Add(string.Format("{0}: {1} ({2})", e.zone, e.name, e.partNumber)); });
        }

        private void Processor_Status(object sender, StatusEventArgs e)
        {
            Log(e.Message);
        }

        private void Processor_LoadComplete(object sender, LoadCompleteEventArgs e)
        {
            RecordsSent = 0;

            OnWindowThread(delegate
            {
                Progress.Maximum = (int)e.RecordCount;
                Progress.Value = 0;
            });
        }

        private void Processor_RecordSent(object sender, RecordEventArgs e)
        {
            Interlocked.Increment(ref RecordsSent);

            // A call queued for every record would flood the window's queue on a long file and
            // hold up closing it, so one queued call at a time brings the bar up to the count.
            if (Interlocked.Exchange(ref ProgressQueued, 1) == 0)
            {
                OnWindowThread(delegate
                {
                    ProgressQueued = 0;
                    Progress.Value = Math.Min(RecordsSent, Progress.Maximum);
                });
            }
        }

        private void Processor_UpdateComplete(object sender, EventArgs e)
        {
            Log("Update complete.");
        }

        private void Processor_UpdateFailed(object sender, UpdateFailedEventArgs e)
        {
            Log("Update failed: " + e.ExceptionStatus.Message);
        }

        #endregion

        #region Auxiliary Methods

        /// <summary>
        /// Ends the current processor's update and closes its connection, so that the next one can
        /// open the port.
        /// </summary>
        private void CloseProcessor()
        {
            if (Processor != null)
            {
                Processor.Terminate();
                Processor.Close();
            }
        }

        /// <summary>
        /// Runs a SRecordProcessor call; what it throws goes into the log.
        /// </summary>
        private void Run(MethodInvoker Call)
        {
            try
            {
                Call();
            }
            catch (Exception Ex)
            {
                Log(Ex.Message);
            }
        }

        /// <summary>
        /// Adds a line to the log, and to the standard output.
        /// </summary>
        private void Log(string Message)
        {
            Console.WriteLine(Message);
            OnWindowThread(delegate { LogBox.AppendText(Message + Environment.NewLine); });
        }

        /// <summary>
        /// Queues work for the window's thread; once the window has closed it is dropped.
        /// </summary>
        private void OnWindowThread(MethodInvoker Work)
        {
            try
            {
                if (!IsDisposed)
                    BeginInvoke(Work);
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion
    }
}
