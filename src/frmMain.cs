/*
 * A Windows Forms wizard drives an external download tool through a MfgToolController, taking the
 * user from a welcome page through device detection and permission to a three-stage download, then
 * to a completed or error page. The constructor builds the controller with preparingmfg, starts it
 * and enables timer1. Each 300 ms tick pulls log text, advances the progress bar and marks stage
 * completion, then CheckWizardState picks a new state and wizard() redraws the page for it. The
 * Start button moves WizardState to the NextState that wizard() set for the current page. A
 * 60-second watchdog, restarted whenever progress moves, raises a flag that CheckWizardState turns
 * into the Error state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace FUCntr
{
	public class frmMain: Form
	{
		private const ushort Identifing_TimeOut = 2000;
		private const ushort MAX_COMMUNICATION_SIGN_COUNTER = 5;
		/// <summary>
		/// Load applies these sizes; ckDebugMode switches between FORM_HEIGHT and
		/// FORM_HEIGHT_DEBUG, choosing the direction from the current height.
		/// </summary>
		private const ushort FORM_HEIGHT = 400;
		private const ushort FORM_WIDTH = 580;

		private const ushort FORM_HEIGHT_DEBUG = 550;

		private IContainer components = null;
		private Button btnStart;
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Set by Update_Downloading_Stage when the current stage's threshold is met, and cleared
		/// by CheckWizardState on the matching transition, so each stage advances only once.
		/// </summary>
		private bool StepClientEnginedownloadedFinished = false;
		/// <summary>
		/// Set by timer_watchDog_Tick and cleared only by clr_watchDog; while it is true, every
		/// tick forces the Error state.
		/// </summary>
		private bool WatchDogTimeOut = false;
		private UserWizard WizardState = new UserWizard();
		/// <summary>
		/// True from entering startDownloading until Completed, Error or Exit; FormClosing reads it
		/// to decide whether to ask before closing.
		/// </summary>
		private bool DownloadingInProgress = false;
		private ProgressBar AppProgressBar;
		/// <summary>
		/// The watchdog flag forces Error on every tick while it is set, so this keeps the timeout
		/// line from being logged more than once.
		/// </summary>
		private bool TimeoutMessageIsNotShowed = true;
		/// <summary>
		/// Last ApplicationTaskProgress seen; Update_progress bumps the bar only when the task
		/// value differs from it.
		/// </summary>
		private ushort last_TaskValue = 0;
		private Label lblTitle;
		private Label lblmsg;
		private Label lblintroduction;
		private Button btnCancel;
		private GroupBox grpbxDebug;
		private TextBox txtMsg;
		private Button btnSend;
		private TextBox txtLog;
		private Button btnMyPath;
		private Label label1;
		private Label lblScanNewPort;
		private System.Windows.Forms.Timer timer_watchDog;
		private MfgToolController mfgApp;
		private EnvironmentChecks myuser;
		/// <summary>
		/// Keys currently held, tracked across KeyDown and KeyUp so ckDebugMode can detect the
		/// Ctrl+PageDown and Ctrl+L chords.
		/// </summary>
		private bool pageDownKey = false, controlKey = false, LKey = false;



		public frmMain()
		{
			InitializeComponent();
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
			WizardState.State = USER_WIZARD.welcome;

			myuser = new EnvironmentChecks();
			bool result = myuser.MfgToolProceesIsClosed();

			// On failure the message has been shown and Close disposes the form, so the
			// constructor returns at once and Main does not run it.
			result = preparingmfg();
			if (!result)
			{
				this.Close();
				return;
			}

			result = mfgApp.Start();
			if (!result)
			{
				MessageBox.Show(strings.messagebox_002);
				this.Close();
				return;
			}

			// Polling starts only now because every tick handler dereferences mfgApp; wizard()
			// then draws the welcome page and sets NextState to HID_Test.
			timer1.Enabled = true;
			wizard();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMain));
			this.btnStart = new Button();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.AppProgressBar = new ProgressBar();
			this.lblTitle = new Label();
			this.lblmsg = new Label();
			this.lblintroduction = new Label();
			this.btnCancel = new Button();
			this.grpbxDebug = new GroupBox();
			this.txtLog = new TextBox();
			this.btnMyPath = new Button();
			this.txtMsg = new TextBox();
			this.btnSend = new Button();
			this.label1 = new Label();
			this.lblScanNewPort = new Label();
			this.timer_watchDog = new System.Windows.Forms.Timer(this.components);
			this.grpbxDebug.SuspendLayout();
			this.SuspendLayout();

			// btnStart
			resources.ApplyResources(this.btnStart, "btnStart");
			this.btnStart.Name = "btnStart";
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new EventHandler(this.btnStart_Click);
			this.btnStart.KeyDown += new KeyEventHandler(this.btnStart_KeyDown);
			this.btnStart.KeyUp += new KeyEventHandler(this.btnStart_KeyUp);

			// timer1
			this.timer1.Interval = 300;
			this.timer1.Tick += new EventHandler(this.timer1_Tick);

			// AppProgressBar
			resources.ApplyResources(this.AppProgressBar, "AppProgressBar");
			this.AppProgressBar.MarqueeAnimationSpeed = 0;
			this.AppProgressBar.Name = "AppProgressBar";
			this.AppProgressBar.Step = 5;
			this.AppProgressBar.Style = ProgressBarStyle.Continuous;

			// lblTitle
			resources.ApplyResources(this.lblTitle, "lblTitle");
			this.lblTitle.Name = "lblTitle";

			// lblmsg
			resources.ApplyResources(this.lblmsg, "lblmsg");
			this.lblmsg.Name = "lblmsg";

			// lblintroduction
			resources.ApplyResources(this.lblintroduction, "lblintroduction");
			this.lblintroduction.Name = "lblintroduction";

			// btnCancel
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
			this.btnCancel.KeyDown += new KeyEventHandler(this.btnCancel_KeyDown);
			this.btnCancel.KeyUp += new KeyEventHandler(this.btnCancel_KeyUp);

			// grpbxDebug
			this.grpbxDebug.Controls.Add(this.txtLog);
			this.grpbxDebug.Controls.Add(this.btnMyPath);
			this.grpbxDebug.Controls.Add(this.txtMsg);
			this.grpbxDebug.Controls.Add(this.btnSend);
			resources.ApplyResources(this.grpbxDebug, "grpbxDebug");
			this.grpbxDebug.Name = "grpbxDebug";
			this.grpbxDebug.TabStop = false;

			// txtLog
			resources.ApplyResources(this.txtLog, "txtLog");
			this.txtLog.Name = "txtLog";

			// btnMyPath
			resources.ApplyResources(this.btnMyPath, "btnMyPath");
			this.btnMyPath.Name = "btnMyPath";
			this.btnMyPath.UseVisualStyleBackColor = true;
			this.btnMyPath.Click += new EventHandler(this.btnMyPath_Click);

			// txtMsg
			resources.ApplyResources(this.txtMsg, "txtMsg");
			this.txtMsg.Name = "txtMsg";
			this.txtMsg.KeyDown += new KeyEventHandler(this.txtMsg_KeyDown);

			// btnSend
			resources.ApplyResources(this.btnSend, "btnSend");
			this.btnSend.Name = "btnSend";
			this.btnSend.UseVisualStyleBackColor = true;
			this.btnSend.Click += new EventHandler(this.btnSend_Click);

			// label1
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";

			// lblScanNewPort
			resources.ApplyResources(this.lblScanNewPort, "lblScanNewPort");
			this.lblScanNewPort.ForeColor = Color.Red;
			this.lblScanNewPort.Name = "lblScanNewPort";

			// timer_watchDog
			this.timer_watchDog.Interval = 60000;
			this.timer_watchDog.Tick += new EventHandler(this.timer_watchDog_Tick);

			// frmMain
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.lblScanNewPort);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.grpbxDebug);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblintroduction);
			this.Controls.Add(this.lblmsg);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.AppProgressBar);
			this.Controls.Add(this.btnStart);
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.Name = "frmMain";
			this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
			this.Load += new EventHandler(this.frmMain_Load);
			this.KeyDown += new KeyEventHandler(this.frmMain_KeyDown);
			this.KeyUp += new KeyEventHandler(this.frmMain_KeyUp);
			this.grpbxDebug.ResumeLayout(false);
			this.grpbxDebug.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Stage one counts as finished when ApplicationProgress exceeds 20 or the task reaches
		/// 100; stage two when ApplicationProgress reaches 40. Stage three has no threshold here
		/// and waits for Completed or Error.
		/// </summary>
		private void Update_Downloading_Stage()
		{

			switch (WizardState.State)
			{
				case USER_WIZARD.startDownloading:
					if (mfgApp.ApplicationProgress > 20 || mfgApp.ApplicationTaskProgress == 100)
					{
						StepClientEnginedownloadedFinished = true;
					}
					break;
				case USER_WIZARD.startDownloading2:
					if (mfgApp.ApplicationProgress >= 40)
					{
						StepClientEnginedownloadedFinished = true;
					}
					break;
			}
		}

		/// <summary>
		/// Progress is read before CheckWizardState, so movement on this tick clears a pending
		/// timeout first, and the stage flag is set before it is consumed.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			Update_terminal();
			Update_progress();
			Update_Downloading_Stage();
			CheckWizardState();
		}

		/// <summary>
		/// The if/else chain applies at most one transition per tick, in the order written; for
		/// example, in startDownloading with Completed true and the stage flag set, Completed wins.
		/// wizard() runs only when the state changed, so pages and the HID_Test scan loop are not
		/// rerun every 300 ms.
		/// </summary>
		private void CheckWizardState()
		{
			bool stateIsCanged = false;

			if (WatchDogTimeOut)
			{
				WizardState.State = USER_WIZARD.Error;
				stateIsCanged = true;

				if (TimeoutMessageIsNotShowed)
				{
					addToLog("TimeOut during downloading");
					TimeoutMessageIsNotShowed = false;
				}
			}

			// Identification moves the welcome or scanning page to the permission page; losing it
			// while on the permission page drops back to welcome.
			if ((WizardState.State == USER_WIZARD.HID_Test || WizardState.State == USER_WIZARD.welcome) && mfgApp.Identify)
			{
				WizardState.State = USER_WIZARD.DownloadingPermition;
				stateIsCanged = true;
			}
			else if (WizardState.State == USER_WIZARD.DownloadingPermition && !mfgApp.Identify)
			{
				WizardState.State = USER_WIZARD.welcome;
				stateIsCanged = true;
			}
			else if ((WizardState.State == USER_WIZARD.startDownloading || WizardState.State == USER_WIZARD.startDownloading2 || WizardState.State == USER_WIZARD.startDownloading3) && mfgApp.Completed)
			{
				WizardState.State = USER_WIZARD.Completed;
				stateIsCanged = true;
			}
			else if ((WizardState.State == USER_WIZARD.startDownloading || WizardState.State == USER_WIZARD.startDownloading2 || WizardState.State == USER_WIZARD.startDownloading3) && mfgApp.Error)
			{
				WizardState.State = USER_WIZARD.Error;
				stateIsCanged = true;
			}
			else if (WizardState.State == USER_WIZARD.startDownloading && StepClientEnginedownloadedFinished)
			{
				StepClientEnginedownloadedFinished = false;
				WizardState.State = USER_WIZARD.startDownloading2;
				stateIsCanged = true;
			}
			else if (WizardState.State == USER_WIZARD.startDownloading2 && StepClientEnginedownloadedFinished)
			{
				WizardState.State = USER_WIZARD.startDownloading3;
				StepClientEnginedownloadedFinished = false;
				stateIsCanged = true;
			}

			// This check runs after the chain, so a stage advance on the same tick still yields to
			// a reported error, and HID_Test goes to Error when mfgApp.IS_ALIVE is false.
			if ((WizardState.State == USER_WIZARD.startDownloading || WizardState.State == USER_WIZARD.startDownloading2 || WizardState.State == USER_WIZARD.startDownloading3) && mfgApp.Error)
			{
				WizardState.State = USER_WIZARD.Error;
				stateIsCanged = true;
			}
			else if (WizardState.State == USER_WIZARD.HID_Test && !mfgApp.IS_ALIVE)
			{
				WizardState.State = USER_WIZARD.Error;
				stateIsCanged = true;
			}


			if (stateIsCanged)
			{
				wizard();
			}
		}

		/// <summary>
		/// Disabling and re-enabling restarts the 60 000 ms countdown from zero, and any pending
		/// timeout is cleared with it.
		/// </summary>
		private void clr_watchDog()
		{
			timer_watchDog.Enabled = false;
			timer_watchDog.Interval = 60000;
			timer_watchDog.Enabled = true;
			WatchDogTimeOut = false;
		}



		/// <summary>
		/// The bar follows ApplicationProgress upward only, ignoring values above 100 or below what
		/// is shown. Each change of ApplicationTaskProgress adds 3, clamped to Maximum: with
		/// Maximum 100, a Value of 97 passes the test and becomes 100, while 98 fails it and is set
		/// to 100 directly. Any movement restarts the watchdog.
		/// </summary>
		private void Update_progress()
		{
			ushort progress = mfgApp.ApplicationProgress;

			if (progress <= 100 && AppProgressBar.Value < progress)
			{
				AppProgressBar.Value = progress;
				clr_watchDog();
			}

			progress = mfgApp.ApplicationTaskProgress;

			if (progress != last_TaskValue)
			{
				if (AppProgressBar.Value <= AppProgressBar.Maximum - 3)
				{
					AppProgressBar.Value += 3;
					last_TaskValue = progress;
				}
				else
				{
					AppProgressBar.Value = AppProgressBar.Maximum;
					last_TaskValue = progress;
				}

				clr_watchDog();
			}
		}

		/// <summary>
		/// Draws the page for WizardState.State and sets NextState for btnStart_Click. It runs on
		/// the UI thread, and some cases block it with Thread.Sleep.
		/// </summary>
		private void wizard()
		{

			switch (WizardState.State)
			{
				case USER_WIZARD.welcome:
					btnCancel.Text = strings.Cancel;
					btnCancel.Enabled = true;
					btnStart.Text = strings.Next;
					btnStart.Enabled = true;

					lblTitle.Text = myuser.ReplaceString(strings.A_wizardTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.A_wizardmsgIntroduction);
					lblmsg.Text = myuser.ReplaceString(strings.A_wizardmsg);
					WizardState.NextState = USER_WIZARD.HID_Test;

					break;

				case USER_WIZARD.DownloadingPermition:
					lblScanNewPort.Visible = false;
					btnCancel.Text = strings.Cancel;
					btnCancel.Enabled = true;
					btnStart.Text = strings.Next;
					btnStart.Enabled = true;

					lblTitle.Text = myuser.ReplaceString(strings.B_wizardTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.B_wizardmsgIntroduction);
					lblmsg.Text = myuser.ReplaceString(strings.B_wizardmsg);
					WizardState.NextState = USER_WIZARD.startDownloading;

					break;

				// DoEvents lets the scanning label paint before the loop blocks the UI thread. The
				// loop sends up to three more Scan messages 300 ms apart, stopping early once
				// Identify is true. NextState stays HID_Test so Next repeats the scan, and the
				// move to the permission page happens in CheckWizardState.
				case USER_WIZARD.HID_Test:
					lblScanNewPort.Visible = true;
					lblScanNewPort.Text = myuser.ReplaceString(strings.NewUSBPORTScanning);
					Application.DoEvents();
					mfgApp.SendMsg("Scan");
					btnCancel.Text = strings.Cancel;
					btnCancel.Enabled = true;
					btnStart.Text = strings.Next;
					btnStart.Enabled = true;
					lblTitle.Text = myuser.ReplaceString(strings.A_wizardTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.A_wizardmsgIntroduction);
					lblmsg.Text = myuser.ReplaceString(strings.A_wizardmsg);
					WizardState.NextState = USER_WIZARD.HID_Test;

					UInt32 i = 0;
					while (i < 3)
					{
						mfgApp.SendMsg("Scan");
						Thread.Sleep(300);
						if (mfgApp.Identify)
						{
							break;
						}
						i++;
					}
					lblScanNewPort.Text = myuser.ReplaceString(strings.NewUSBport);
					lblScanNewPort.Visible = true;
					mfgApp.SendMsg("Scan");
					break;

				// Cancel is hidden and the watchdog enabled; NextState is not changed, because the
				// later stages advance only from the timer. Closing the window still prompts,
				// since DownloadingInProgress is set.
				case USER_WIZARD.startDownloading:
					btnStart.Enabled = false;
					btnCancel.Visible = false;
					timer_watchDog.Enabled = true;
					DownloadingInProgress = true;
					mfgApp.SendMsg("Start");
					AppProgressBar.Visible = true;
					lblTitle.Text = myuser.ReplaceString(strings.C_wizardTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.C_wizardmsgIntroduction);
					lblmsg.Text = myuser.ReplaceString(strings.C_wizardmsg);

					break;

				case USER_WIZARD.startDownloading2:
					lblintroduction.Text = myuser.ReplaceString(strings.C2_wizardmsgIntroduction);
					break;

				case USER_WIZARD.startDownloading3:
					lblintroduction.Text = myuser.ReplaceString(strings.C3_wizardmsgIntroduction);
					break;

				// The bar is filled and painted before the thread blocks. The watchdog and
				// DownloadingInProgress are cleared before the controller closes, so a later
				// window close does not prompt. Start now leads to Exit.
				case USER_WIZARD.Completed:
					AppProgressBar.Value = AppProgressBar.Maximum;
					Application.DoEvents();
					timer_watchDog.Enabled = false;
					DownloadingInProgress = false;
					mfgApp.close();
					Thread.Sleep(500);
					btnStart.Text = strings.exit;
					btnStart.Enabled = true;
					lblTitle.Text = myuser.ReplaceString(strings.C4_wizardTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.C4_wizardmsgIntroduction);
					AppProgressBar.Visible = false;
					WizardState.NextState = USER_WIZARD.Exit;
					break;

				// Reached from the watchdog, from a controller error during download, or from
				// HID_Test; Start then leads to Exit.
				case USER_WIZARD.Error:
					lblScanNewPort.Visible = false;
					timer_watchDog.Enabled = false;
					DownloadingInProgress = false;
					btnStart.Text = strings.exit;
					btnStart.Enabled = true;
					mfgApp.close();
					lblTitle.Text = myuser.ReplaceString(strings.FailedTitle);
					lblintroduction.Text = myuser.ReplaceString(strings.FailedIntroduction);
					lblmsg.Text = myuser.ReplaceString(strings.Failedmsg);
					AppProgressBar.Visible = false;
					Application.DoEvents();
					WizardState.NextState = USER_WIZARD.Exit;
					break;

				// Disabling timer1 before Close stops further ticks from polling the controller.
				// FormClosing then sees DownloadingInProgress false and calls mfgApp.close()
				// again.
				case USER_WIZARD.Exit:
					lblScanNewPort.Visible = false;
					DownloadingInProgress = false;
					mfgApp.close();
					timer1.Enabled = false;
					this.Close();
					break;

				case USER_WIZARD.HID_Problem:
					MessageBox.Show("HID_Problem");
					break;
			}
		}

		/// <summary>
		/// Only the constructor calls this, so mfgApp is null and the dialog is skipped. In that
		/// branch only Yes replaces the controller, while No or Cancel return false. When init
		/// fails, the text it returns in msg is shown and false is returned.
		/// </summary>
		private bool preparingmfg()
		{
			string msg;
			if (mfgApp != null)
			{
				if (MessageBox.Show(strings.messagebox_001, strings.alreadyopened, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					mfgApp.close();
					mfgApp = null;
				}
				else
				{
					return false;
				}
			}


			mfgApp = new MfgToolController(Application.StartupPath);


			if (!mfgApp.init(out msg))
			{
				MessageBox.Show(msg);
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// The effect depends on the NextState from the last wizard() call: the welcome page leads
		/// to HID_Test, the permission page starts the download, and the Completed and Error pages
		/// lead to Exit.
		/// </summary>
		private void btnStart_Click(object sender, EventArgs e)
		{
			WizardState.State = WizardState.NextState;
			wizard();
		}

		/// <summary>
		/// An empty or null string from get_strBuilder means no new text; otherwise it is appended
		/// and selected, and DoEvents repaints the log.
		/// </summary>
		private void Update_terminal()
		{
			string str;
			mfgApp.get_strBuilder(out str);
			if (!String.IsNullOrEmpty(str))
			{
				addToLog(str);

				// Selects the newly appended text, falling back to 0 when the offset is 0 or 1;
				// for example, a 10-character log with 4 new characters selects from 6.
				txtLog.SelectionStart = txtLog.Text.Length - str.Length > 1 ? txtLog.Text.Length - str.Length : 0;
				txtLog.SelectionLength = str.Length;
				txtLog.ScrollToCaret();
				Application.DoEvents();
			}
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(strings.CancelWizard, strings.CancelTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				mfgApp.close();
				this.Close();
			}
		}

		private void btnSend_Click(object sender, EventArgs e)
		{
			SendMsg(txtMsg.Text);
		}

		private void SendMsg(String str)
		{
			if (str.Length > 0)
			{
				mfgApp.SendMsg(str);
			}
		}

		/// <summary>
		/// During a download only Yes closes the controller and lets the form close; No or Cancel
		/// sets e.Cancel. Otherwise the controller is closed without asking.
		/// </summary>
		private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (DownloadingInProgress)
			{
				if (MessageBox.Show(myuser.ReplaceString(strings.ExitWhileDownloading),
					myuser.ReplaceString(strings.ExitWhileDownloadingTitle), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) == DialogResult.Yes)
				{
					mfgApp.close();
				}
				else
				{
					e.Cancel = true;
				}
			}
			else
			{
				mfgApp.close();
			}
		}

		private void frmMain_Load(object sender, EventArgs e)
		{
			// The title goes through ReplaceString like every page text.
			this.Text = myuser.ReplaceString("%NAME% Field Upgrade Tool");
			this.Width = FORM_WIDTH;
			this.Height = FORM_HEIGHT;
		}

		private void btnScan_Click(object sender, EventArgs e)
		{
			mfgApp.SendMsg("Scan");
		}

		private void btnMyPath_Click(object sender, EventArgs e)
		{
			addToLog("--------------------" + Application.StartupPath + "---------------------");


		}


		private void addToLog(string str)
		{
			this.txtLog.AppendText(str);

			txtLog.SelectionStart = txtLog.Text.Length - str.Length > 1 ? txtLog.Text.Length - str.Length : 0;
			txtLog.SelectionLength = str.Length;
			txtLog.ScrollToCaret();
		}

		/// <summary>
		/// Logs each InstanceName from the root\WMI class MSWmi_PnPInstanceNames, then the count. A
		/// ManagementException is shown in a message box instead of being thrown.
		/// </summary>
		private void hidList()
		{
			UInt16 numberOfInstances = 0;
			try
			{
				ManagementObjectSearcher searcher =
					new ManagementObjectSearcher("root\\WMI",
					"SELECT * FROM MSWmi_PnPInstanceNames");

				foreach (ManagementObject queryObj in searcher.Get())
				{
					numberOfInstances++;
					addToLog(Environment.NewLine + queryObj["InstanceName"]);
				}
				addToLog(Environment.NewLine + numberOfInstances);
			}
			catch (ManagementException err)
			{
				MessageBox.Show("An error occurred while querying for WMI data: " + err.Message);
			}
		}

		private void USBList()
		{
			List<USBDeviceInfo> usbDevices = GetUSBDevices();


			foreach (var usbDevice in usbDevices)
			{		
				addToLog(Environment.NewLine + usbDevice.DeviceID + "<=>" + usbDevice.PnpDeviceID + "<=>" + usbDevice.Description);
			}
		}

		/// <summary>
		/// The three Win32_USBHub properties are copied out before the collection is disposed; a
		/// missing property stays null after the cast.
		/// </summary>
		static List<USBDeviceInfo> GetUSBDevices()
		{
			List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

			ManagementObjectCollection collection;
			using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub"))
				collection = searcher.Get();

			foreach (var device in collection)
			{
				devices.Add(new USBDeviceInfo(
				(string)device.GetPropertyValue("DeviceID"),
				(string)device.GetPropertyValue("PNPDeviceID"),
				(string)device.GetPropertyValue("Description")
				));
			}

			collection.Dispose();
			return devices;
		}



		/// <summary>
		/// Read-only after construction, since the setters are private.
		/// </summary>
		private class USBDeviceInfo
		{
			public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
			{
				this.DeviceID = deviceID;
				this.PnpDeviceID = pnpDeviceID;
				this.Description = description;
			}
			public string DeviceID { get; private set; }
			public string PnpDeviceID { get; private set; }
			public string Description { get; private set; }
		}

		/// <summary>
		/// Enter sends the typed text, as btnSend does; empty text is skipped by SendMsg, and the
		/// box is not cleared.
		/// </summary>
		private void txtMsg_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				SendMsg(this.txtMsg.Text);
			}
		}

		/// <summary>
		/// Ctrl+PageDown shows or hides the debug group by switching heights, and Ctrl+L copies the
		/// whole log. When both chords are held, PageDown takes precedence.
		/// </summary>
		private void ckDebugMode(KeyEventArgs e)

		{

			if (e.KeyCode == Keys.PageDown)
				pageDownKey = true;
			if (e.KeyCode == Keys.ControlKey)
				controlKey = true;
			if (e.KeyCode == Keys.L)
				LKey = true;

			if (pageDownKey == true && controlKey == true)
			{
				if (this.Height != FORM_HEIGHT_DEBUG)
				{
					this.Height = FORM_HEIGHT_DEBUG;
					grpbxDebug.Visible = true;
				}
				else
				{
					this.Height = FORM_HEIGHT;
					grpbxDebug.Visible = false;
				}
			}
			else
			if (LKey == true && controlKey == true)
			{
				this.txtLog.SelectAll();
				this.txtLog.Copy();
				// The box takes the focus, so the key-ups of Ctrl and L never arrive here.
				controlKey = false;
				LKey = false;
				MessageBox.Show("The log has been copied to the clipboard");
			}

		}


		/// <summary>
		/// Clears the flag for each released key, so a chord is detected only while its keys are
		/// held together.
		/// </summary>
		private void ReleaseDebugMode(KeyEventArgs e)
		{

			if (e.KeyCode == Keys.PageDown)
				pageDownKey = false;
			if (e.KeyCode == Keys.ControlKey)
				controlKey = false;
			if (e.KeyCode == Keys.L)
				LKey = false;
		}

		/// <summary>
		/// Key events go to the focused control, so the same press and release pair is wired on the
		/// buttons and on the form.
		/// </summary>
		private void btnStart_KeyDown(object sender, KeyEventArgs e)
		{
			ckDebugMode(e);
		}

		private void btnStart_KeyUp(object sender, KeyEventArgs e)
		{
			ReleaseDebugMode(e);
		}

		private void btnScan_KeyDown(object sender, KeyEventArgs e)
		{
			ckDebugMode(e);
		}

		private void btnScan_KeyUp(object sender, KeyEventArgs e)
		{
			ReleaseDebugMode(e);
		}

		private void btnCancel_KeyDown(object sender, KeyEventArgs e)
		{
			ckDebugMode(e);
		}

		private void btnCancel_KeyUp(object sender, KeyEventArgs e)
		{
			ReleaseDebugMode(e);
		}

		private void frmMain_KeyDown(object sender, KeyEventArgs e)
		{
			ckDebugMode(e);
		}

		private void frmMain_KeyUp(object sender, KeyEventArgs e)
		{
			ReleaseDebugMode(e);
		}

		/// <summary>
		/// Fires after 60 s without progress since the last clr_watchDog. It only sets the flag,
		/// and the next timer1 tick acts on it.
		/// </summary>
		private void timer_watchDog_Tick(object sender, EventArgs e)
		{
			WatchDogTimeOut = true;
		}
	}
}
