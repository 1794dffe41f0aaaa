/*
 * Runs a three-page dialog that puts a copy of Reflector.exe at the path passed to the
 * constructor, either by copying a file the user picks or by downloading a zip file and extracting
 * it. displayWizardPage is the single place that switches pages, and entering a page starts that
 * page's work at once: the local copy runs synchronously, while the download runs on a background
 * thread. The Downloader events come back on that thread and are re-posted to the UI thread with
 * BeginInvoke. The downloader and isDownloading fields are shared by the page logic, the Back
 * button and OnClosing, so a running download can be cancelled from any of them. Finish closes the
 * dialog with DialogResult.OK.
 */
using System;
using TestDriven.Services.Registry;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace TestDriven.Services.Reflector
{
	/// <summary>
	/// Form that guides the user in locating, or downloading .NET Reflector to the local machine.
	/// </summary>
	public class GetReflectorWizardForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// The state of the wizard when the user is displayed different pages
		/// </summary>
		private enum DownloadWizardState
		{
		    /// <summary>
		    /// User is choosing whether to locate Reflector locally, or download it
		    /// </summary>
		    ChooseReflectorSource = 0,

			/// <summary>
			/// We are copying Reflector from the location provided by the user
			/// </summary>
			CopyLocalReflector = 1,
		    
			/// <summary>
			/// Download Reflector from the web
			/// </summary>
		    DownloadFromWebsite = 2,
		}

		/// <summary>
		/// Current page. It is changed only through displayWizardPage, which keeps it in step with
		/// the visible panel.
		/// </summary>
		private DownloadWizardState wizardState = DownloadWizardState.ChooseReflectorSource;
		/// <summary>
		/// Destination path of Reflector.exe. Its directory also receives Reflector.cfg and the
		/// temporary zip file.
		/// </summary>
		private string application;
		/// <summary>
		/// A new downloader is created for each download attempt and is kept so it can be cancelled
		/// and its handlers detached.
		/// </summary>
		private Downloader downloader;
		/// <summary>
		/// True from the start of a download until onDownloadCompleted finishes, or until it is
		/// cancelled. A failed download leaves it true.
		/// </summary>
		private bool isDownloading;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.Panel pnlButtons;
		private System.Windows.Forms.Button btnPrevious;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Panel pnlTop;
		private System.Windows.Forms.Button btnChooseReflectorLocation;
		private System.Windows.Forms.TextBox txtLocalReflectorLocation;
		private System.Windows.Forms.RadioButton radLocationDownload;
		private System.Windows.Forms.RadioButton radLocationLocal;
		private System.Windows.Forms.Panel pnlIntroPage;
		private System.Windows.Forms.Label lblIntoPageTitle;
		private System.Windows.Forms.ErrorProvider errorProvider;
		private System.Windows.Forms.PictureBox logoPictureBox;
		private System.Windows.Forms.Panel pnlCopyLocalReflector;
		private System.Windows.Forms.Label lblCopyLocalTitle;
		private System.Windows.Forms.Label lblLocalDestination;
		private System.Windows.Forms.Panel pnlDownloadFromWebsite;
		private System.Windows.Forms.Label lblTitleDownload;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.RichTextBox rtbDownloadOutput;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		
		/// <summary>
		/// Initializes a new instance of the <see cref="GetReflectorWizardForm">GetReflectorWizardForm</see> class.
		/// </summary>
		public GetReflectorWizardForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			// Color the 'Choose Reflector Location' button correctly
			//
			if(System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion().IndexOf("v1")==0)
			{
				// Applied only when the runtime version string starts with "v1".
				this.btnChooseReflectorLocation.BackColor = System.Drawing.SystemColors.Control;
			}

			//
			// Set the right initial wizard page
			//
			this.displayWizardPage(wizardState);
		}

		/// <summary>
		/// Constructor that allows specifying the Reflector.exe application to install.
		/// </summary>
		public GetReflectorWizardForm (string application) : this() {
			// Runs after the parameterless constructor, so the first page is already shown before
			// the destination is known.
			this.application = application;
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.pnlTop = new System.Windows.Forms.Panel();
			this.pnlDownloadFromWebsite = new System.Windows.Forms.Panel();
			this.rtbDownloadOutput = new System.Windows.Forms.RichTextBox();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.lblTitleDownload = new System.Windows.Forms.Label();
			this.pnlCopyLocalReflector = new System.Windows.Forms.Panel();
			this.lblLocalDestination = new System.Windows.Forms.Label();
			this.lblCopyLocalTitle = new System.Windows.Forms.Label();
			this.pnlIntroPage = new System.Windows.Forms.Panel();
			this.btnChooseReflectorLocation = new System.Windows.Forms.Button();
			this.txtLocalReflectorLocation = new System.Windows.Forms.TextBox();
			this.radLocationDownload = new System.Windows.Forms.RadioButton();
			this.radLocationLocal = new System.Windows.Forms.RadioButton();
			this.lblIntoPageTitle = new System.Windows.Forms.Label();
			this.logoPictureBox = new System.Windows.Forms.PictureBox();
			this.pnlButtons = new System.Windows.Forms.Panel();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnPrevious = new System.Windows.Forms.Button();
			this.errorProvider = new System.Windows.Forms.ErrorProvider();
			this.pnlTop.SuspendLayout();
			this.pnlDownloadFromWebsite.SuspendLayout();
			this.pnlCopyLocalReflector.SuspendLayout();
			this.pnlIntroPage.SuspendLayout();
			this.pnlButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlTop
			// 
			this.pnlTop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlTop.BackColor = System.Drawing.Color.White;
			this.pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pnlTop.Controls.Add(this.pnlDownloadFromWebsite);
			this.pnlTop.Controls.Add(this.pnlCopyLocalReflector);
			this.pnlTop.Controls.Add(this.pnlIntroPage);
			this.pnlTop.Controls.Add(this.logoPictureBox);
			this.pnlTop.Location = new System.Drawing.Point(-2, -2);
			this.pnlTop.Name = "pnlTop";
			this.pnlTop.Size = new System.Drawing.Size(446, 170);
			this.pnlTop.TabIndex = 0;
			// 
			// pnlDownloadFromWebsite
			// 
			this.pnlDownloadFromWebsite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlDownloadFromWebsite.Controls.Add(this.rtbDownloadOutput);
			this.pnlDownloadFromWebsite.Controls.Add(this.progressBar);
			this.pnlDownloadFromWebsite.Controls.Add(this.lblTitleDownload);
			this.pnlDownloadFromWebsite.Location = new System.Drawing.Point(116, 4);
			this.pnlDownloadFromWebsite.Name = "pnlDownloadFromWebsite";
			this.pnlDownloadFromWebsite.Size = new System.Drawing.Size(316, 156);
			this.pnlDownloadFromWebsite.TabIndex = 12;
			this.pnlDownloadFromWebsite.Visible = false;
			// 
			// rtbDownloadOutput
			// 
			this.rtbDownloadOutput.Location = new System.Drawing.Point(12, 28);
			this.rtbDownloadOutput.Name = "rtbDownloadOutput";
			this.rtbDownloadOutput.ReadOnly = true;
			this.rtbDownloadOutput.Size = new System.Drawing.Size(298, 92);
			this.rtbDownloadOutput.TabIndex = 13;
			this.rtbDownloadOutput.Text = "";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 124);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(298, 23);
			this.progressBar.TabIndex = 12;
			// 
			// lblTitleDownload
			// 
			this.lblTitleDownload.Location = new System.Drawing.Point(9, 8);
			this.lblTitleDownload.Name = "lblTitleDownload";
			this.lblTitleDownload.Size = new System.Drawing.Size(292, 16);
			this.lblTitleDownload.TabIndex = 11;
			this.lblTitleDownload.Text = "Downloading Reflector from www.tooldownloads.example...";
			// 
			// pnlCopyLocalReflector
			// 
			this.pnlCopyLocalReflector.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlCopyLocalReflector.Controls.Add(this.lblLocalDestination);
			this.pnlCopyLocalReflector.Controls.Add(this.lblCopyLocalTitle);
			this.pnlCopyLocalReflector.Location = new System.Drawing.Point(116, 4);
			this.pnlCopyLocalReflector.Name = "pnlCopyLocalReflector";
			this.pnlCopyLocalReflector.Size = new System.Drawing.Size(316, 152);
			this.pnlCopyLocalReflector.TabIndex = 11;
			this.pnlCopyLocalReflector.Visible = false;
			// 
			// lblLocalDestination
			// 
			this.lblLocalDestination.Location = new System.Drawing.Point(20, 32);
			this.lblLocalDestination.Name = "lblLocalDestination";
			this.lblLocalDestination.Size = new System.Drawing.Size(300, 52);
			this.lblLocalDestination.TabIndex = 12;
			// 
			// lblCopyLocalTitle
			// 
			this.lblCopyLocalTitle.Location = new System.Drawing.Point(10, 8);
			this.lblCopyLocalTitle.Name = "lblCopyLocalTitle";
			this.lblCopyLocalTitle.Size = new System.Drawing.Size(310, 16);
			this.lblCopyLocalTitle.TabIndex = 11;
			this.lblCopyLocalTitle.Text = "Reflector has been copied for use by TestDriven.NET to:";
			// 
			// pnlIntroPage
			// 
			this.pnlIntroPage.Controls.Add(this.btnChooseReflectorLocation);
			this.pnlIntroPage.Controls.Add(this.txtLocalReflectorLocation);
			this.pnlIntroPage.Controls.Add(this.radLocationLocal);
			this.pnlIntroPage.Controls.Add(this.radLocationDownload);
			this.pnlIntroPage.Controls.Add(this.lblIntoPageTitle);
			this.pnlIntroPage.Location = new System.Drawing.Point(116, 4);
			this.pnlIntroPage.Name = "pnlIntroPage";
			this.pnlIntroPage.Size = new System.Drawing.Size(316, 156);
			this.pnlIntroPage.TabIndex = 10;
			// 
			// btnChooseReflectorLocation
			// 
			this.btnChooseReflectorLocation.Location = new System.Drawing.Point(233, 62);
			this.btnChooseReflectorLocation.Name = "btnChooseReflectorLocation";
			this.btnChooseReflectorLocation.TabIndex = 12;
			this.btnChooseReflectorLocation.Text = "&Select...";
			this.btnChooseReflectorLocation.Click += new System.EventHandler(this.btnChooseReflectorLocation_Click);
			// 
			// txtLocalReflectorLocation
			// 
			this.txtLocalReflectorLocation.BackColor = System.Drawing.Color.White;
			this.txtLocalReflectorLocation.Location = new System.Drawing.Point(25, 64);
			this.txtLocalReflectorLocation.Name = "txtLocalReflectorLocation";
			this.txtLocalReflectorLocation.Size = new System.Drawing.Size(200, 21);
			this.txtLocalReflectorLocation.TabIndex = 11;
			this.txtLocalReflectorLocation.Text = "";
			// 
			// radLocationDownload
			// 
			this.radLocationDownload.Location = new System.Drawing.Point(9, 96);
			this.radLocationDownload.Name = "radLocationDownload";
			this.radLocationDownload.Size = new System.Drawing.Size(280, 20);
			this.radLocationDownload.TabIndex = 14;
			this.radLocationDownload.Text = "&Download it for me now from the internet.";
			// 
			// radLocationLocal
			// 
			this.radLocationLocal.Location = new System.Drawing.Point(9, 44);
			this.radLocationLocal.Name = "radLocationLocal";
			this.radLocationLocal.Size = new System.Drawing.Size(280, 20);
			this.radLocationLocal.TabIndex = 13;
			this.radLocationLocal.TabStop = true;
			this.radLocationLocal.Text = "&Installed locally at this location:";
			// 
			// lblIntoPageTitle
			// 
			this.lblIntoPageTitle.Location = new System.Drawing.Point(9, 8);
			this.lblIntoPageTitle.Name = "lblIntoPageTitle";
			this.lblIntoPageTitle.Size = new System.Drawing.Size(292, 32);
			this.lblIntoPageTitle.TabIndex = 10;
			this.lblIntoPageTitle.Text = "Please select the location of Sam Sample\'s Reflector application for .NET:";
			// 
			// logoPictureBox
			// 
			this.logoPictureBox.Location = new System.Drawing.Point(-20, 12);
			this.logoPictureBox.Name = "logoPictureBox";
			this.logoPictureBox.Size = new System.Drawing.Size(140, 144);
			this.logoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.logoPictureBox.TabIndex = 0;
			this.logoPictureBox.TabStop = false;
			// 
			// pnlButtons
			// 
			this.pnlButtons.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlButtons.Controls.Add(this.btnCancel);
			this.pnlButtons.Controls.Add(this.btnNext);
			this.pnlButtons.Controls.Add(this.btnPrevious);
			this.pnlButtons.Location = new System.Drawing.Point(-2, 168);
			this.pnlButtons.Name = "pnlButtons";
			this.pnlButtons.Size = new System.Drawing.Size(446, 44);
			this.pnlButtons.TabIndex = 1;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(188, 8);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 0;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnNext
			// 
			this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnNext.Location = new System.Drawing.Point(356, 8);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(76, 23);
			this.btnNext.TabIndex = 2;
			this.btnNext.Text = "&Next >";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnPrevious
			// 
			this.btnPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnPrevious.Enabled = false;
			this.btnPrevious.Location = new System.Drawing.Point(272, 8);
			this.btnPrevious.Name = "btnPrevious";
			this.btnPrevious.Size = new System.Drawing.Size(76, 23);
			this.btnPrevious.TabIndex = 1;
			this.btnPrevious.Text = "< &Back";
			this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// GetReflectorWizardForm
			// 
			this.ShowInTaskbar = false;
			this.AcceptButton = this.btnNext;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(438, 208);
			this.Controls.Add(this.pnlButtons);
			this.Controls.Add(this.pnlTop);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GetReflectorWizardForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "TestDriven.NET Reflector Integration";
			this.pnlTop.ResumeLayout(false);
			this.pnlDownloadFromWebsite.ResumeLayout(false);
			this.pnlCopyLocalReflector.ResumeLayout(false);
			this.pnlIntroPage.ResumeLayout(false);
			this.pnlButtons.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Clean up any resources being used by the GetReflectorWizardForm..
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if( components != null )
					components.Dispose();

			base.Dispose( disposing );
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			
			// Bitmap(Type, string) loads the gif as an embedded resource found through the type's
			// namespace. This is skipped in the designer.
			if (!this.DesignMode)
			{
				// load the logo bitmap
				Bitmap image = new Bitmap(GetType(),"TDReflectorWizard.gif");
				logoPictureBox.Image = image;
			}

		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			// Cancels any running download and detaches the handlers, so a late callback from the
			// download thread does not reach a form that is closing.
			this.cancelDownloadIfInProgress();
			this.cleanupPreviousDownloadEventHandlers();
		}

		private void btnChooseReflectorLocation_Click(object sender, System.EventArgs e)
		{
			using (OpenFileDialog fileDialog = new OpenFileDialog())
			{
				fileDialog.Filter = "Sam Sample's .NET Reflector|Reflector.exe";
				fileDialog.Title = "Choose a local version of .NET Reflector (Reflector.exe)";
				DialogResult fileResult = fileDialog.ShowDialog(this);

				// Only a dialog result other than Cancel replaces the text the user typed.
				if (fileResult!=DialogResult.Cancel)
				{
					this.txtLocalReflectorLocation.Text = fileDialog.FileName;
				}
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void cancelDownloadIfInProgress() 
		{
			if (this.downloader != null && this.isDownloading)
			{
				this.downloader.CancelDownload();
				this.isDownloading = false;
			}
		}

		private void btnNext_Click(object sender, System.EventArgs e)
		{
			switch (this.wizardState) 
			{
				case DownloadWizardState.ChooseReflectorSource:
					// Clears the error from an earlier attempt before the input is checked again.
					this.errorProvider.SetError(this.txtLocalReflectorLocation, null);
		            if (this.radLocationLocal.Checked) 
					{
						// The path must be non-empty, end in reflector.exe in any letter case, and
						// exist. For example, C:\Tools\REFLECTOR.EXE passes if the file exists,
						// while C:\Tools\Reflector.dll fails.
						if (this.txtLocalReflectorLocation.Text.Length == 0 ||
							! this.txtLocalReflectorLocation.Text
							.ToLower().EndsWith("reflector.exe") ||
							!File.Exists(this.txtLocalReflectorLocation.Text))
						{
							this.errorProvider.SetError(
								this.txtLocalReflectorLocation,
								"Specify a valid path to Reflector.exe");
							this.errorProvider.SetIconAlignment(
								this.txtLocalReflectorLocation,
								ErrorIconAlignment.MiddleLeft);
							// Leaves the wizard on the first page with the error icon shown.
							break;
						} 
						else 
						{
							this.displayWizardPage(DownloadWizardState.CopyLocalReflector);
						}
					} 
					else 
					{
						this.displayWizardPage(DownloadWizardState.DownloadFromWebsite);
					}
					break;

				case DownloadWizardState.CopyLocalReflector:
				case DownloadWizardState.DownloadFromWebsite:
					// Both later pages finish the same way. The caller of ShowDialog sees OK,
					// while the Cancel button returns Cancel through its designer-set
					// DialogResult.
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
			}
		}

		private void btnPrevious_Click(object sender, System.EventArgs e)
		{
			switch (this.wizardState) {
				case DownloadWizardState.ChooseReflectorSource:
					break;

				case DownloadWizardState.CopyLocalReflector:
				case DownloadWizardState.DownloadFromWebsite:
					// On the copy page this does nothing, because no download is running there.
					this.cancelDownloadIfInProgress();
					displayWizardPage(DownloadWizardState.ChooseReflectorSource);
					break;

			}
		}

		private void displayWizardPage(DownloadWizardState newWizardState) 
		{
			// The state is set before the work of the page starts, so Next and Back act on the new
			// page even if that work throws.
			this.wizardState = newWizardState;

			pnlIntroPage.Visible = false;
			pnlCopyLocalReflector.Visible = false;
			pnlDownloadFromWebsite.Visible = false;

			switch (newWizardState) 
			{
				case DownloadWizardState.ChooseReflectorSource:
					pnlIntroPage.Visible = true;

					btnPrevious.Enabled = false;
					btnNext.Text = "&Next >";
					btnNext.Enabled = true;
					// Coming back to the first page always resets the choice to the download
					// option.
					radLocationDownload.Checked = true;
					radLocationDownload.Select();
					break;

				case DownloadWizardState.CopyLocalReflector:
					pnlCopyLocalReflector.Visible = true;
					pnlIntroPage.Visible = false;

					btnPrevious.Enabled = true;
					btnNext.Text = "&Finish";
					btnNext.Enabled = true;

					// The copy happens here, when the page opens. Finish only closes the dialog.
					startLocalCopy();
					break;

				case DownloadWizardState.DownloadFromWebsite:
					pnlDownloadFromWebsite.Visible = true;

					btnPrevious.Enabled = true;
					btnNext.Text = "&Finish";
					// Finish stays disabled until onDownloadCompleted enables it. After a failure,
					// only Back or Cancel can be used.
					btnNext.Enabled = false;

					startDownload();
					break;
			}
		}

		private void startLocalCopy()
		{
			// The label shows the destination directory and is read again as that directory when
			// Reflector.cfg is copied.
			lblLocalDestination.Text = Path.GetDirectoryName(this.application);
			// Overwrites any existing file at the destination.
			File.Copy(this.txtLocalReflectorLocation.Text,this.application,true);
			// A Reflector.cfg found beside the chosen exe is copied along with it.
			string configFile = Path.Combine(Path.GetDirectoryName(
				this.txtLocalReflectorLocation.Text),"Reflector.cfg");
			if (File.Exists(configFile))
			{
				string destCopyPath = Path.Combine(lblLocalDestination.Text,
					"Reflector.cfg");
				// File.Copy without the overwrite flag throws if the target exists, so the old
				// file is deleted first.
				if (File.Exists(destCopyPath))
					File.Delete(destCopyPath);
				File.Copy(configFile,destCopyPath);
			}
		}

		private void startDownload()
		{
			// start the download
			progressBar.Minimum = 0;
			// A maximum of 0 keeps the bar empty until the first progress report sets the real
			// size.
			progressBar.Maximum = 0;
			progressBar.Value = 0;
			// Detaches from any earlier downloader before the field is replaced, so its late
			// events no longer reach this form.
			this.cleanupPreviousDownloadEventHandlers();
			this.downloader = new Downloader("TestDriven.NET",TestDrivenRegistry.ProductVersion);
			this.downloader.ProgressUpdated += 
				new DownloadProgressHandler(this.onProgressUpdated);
			this.downloader.DownloadCompleted += 
				new DownloadCompleteHandler(this.onDownloadCompleted);
			this.downloader.DownloadFailed += 
				new DownloadExceptionHandler(this.onDownloadFailed);
			this.rtbDownloadOutput.Clear();
			// Set before the thread starts, so Back or closing can cancel the download right away.
			this.isDownloading = true;
			// Written without a newline. The first progress report or a failure completes this
			// line.
			this.addOutputMessage("Contacting website...");
			// Download runs off the UI thread. Every handler below re-posts itself to the UI
			// thread.
			Thread downloadThread = new Thread(new ThreadStart(this.downloader.
				Download));
			downloadThread.Start();
		}

		private void cleanupPreviousDownloadEventHandlers()
		{
			if (this.downloader != null)
			{
				this.downloader.ProgressUpdated -= 
					new DownloadProgressHandler(this.onProgressUpdated);
				this.downloader.DownloadCompleted -= 
					new DownloadCompleteHandler(this.onDownloadCompleted);
				this.downloader.DownloadFailed -= 
					new DownloadExceptionHandler(this.onDownloadFailed);
			}
		}

		private void onProgressUpdated(int bytesSoFar, int totalBytes)
		{
			if (this.InvokeRequired)
			{
				DownloadProgressHandler deleg = new DownloadProgressHandler(
					this.onProgressUpdated);
				// Re-posts the same call to the UI thread asynchronously and returns. The else
				// branch then runs there.
				this.BeginInvoke(deleg,new object[] {bytesSoFar,totalBytes});
			}
			else 
			{
				// A total of -1 means the size is unknown, so the bar is hidden instead of being
				// scaled.
				if (totalBytes != -1)
				{
					this.progressBar.Minimum = 0;
					this.progressBar.Maximum = totalBytes;
					this.progressBar.Value = bytesSoFar;
					// The first report completes the "Contacting website..." line. For (0, 150000)
					// the output reads "Contacting website... OK" followed by "Downloading 150000
					// bytes...".
					if (bytesSoFar == 0) 
					{
						this.addOutputMessageLine(" OK");
						this.addOutputMessage("Downloading " + totalBytes + 
							" bytes...");
					}

				} 
				else
				{
					this.progressBar.Visible = false;
				}
			}
		}

		private void onDownloadCompleted(byte[] dataDownloaded)
		{
			if (this.InvokeRequired) 
			{
				DownloadCompleteHandler deleg = new DownloadCompleteHandler(
					this.onDownloadCompleted);
				this.BeginInvoke(deleg,new object[] {dataDownloaded});
			}
			else 
			{
				// If the size was never known, the bar is shown again at full, 1 of 1.
				if (! this.progressBar.Visible)
				{
					this.progressBar.Visible = true;
					this.progressBar.Minimum = 0;
					this.progressBar.Value = this.progressBar.Maximum = 1;
				}

				// write to the ZIP file
				string zipFileName = Path.Combine(
					Path.GetDirectoryName(this.application),
					"Reflector.zip");
				// FileMode.Create replaces any zip left over from an earlier run.
				FileStream fs = new FileStream(zipFileName, FileMode.Create);
				fs.Write(dataDownloaded,0,dataDownloaded.Length);
				fs.Flush();
				fs.Close();
				this.addOutputMessageLine(" completed");

				// extract the ZIP file's contents
				this.addOutputMessage("Extracting Reflector.exe from zip file...");
				// Only the Reflector.exe entry is extracted, and it is written to the destination
				// path.
				ZipUtilities.UnzipFile(zipFileName,"Reflector.exe",
					this.application);
				this.addOutputMessageLine(" completed");

				// delete the ZIP file
				this.addOutputMessage("Deleting zip file...");
				File.Delete(zipFileName);
				this.addOutputMessageLine(" completed");
				this.addOutputMessage("Ready.");
				this.btnNext.Enabled = true;
				// Cleared so that closing the form afterwards does not try to cancel a finished
				// download.
				this.isDownloading = false;
			}
		}

		private void onDownloadFailed(Exception ex)
		{
			if (this.InvokeRequired) 
			{
				DownloadExceptionHandler deleg = new DownloadExceptionHandler(
					this.onDownloadFailed);
				this.BeginInvoke(deleg,new object[] {ex});
			}
			else 
			{
				// Completes the pending line, such as "Contacting website...", with the failure
				// text.
				this.addOutputMessageLine(" Failed");
				this.addOutputMessageLine(ex.Message);
				this.addOutputMessageLine("");
				this.addOutputMessage("If your Internet access is through a proxy server the automatic download may not work. Please download manually from http://www.tooldownloads.example/dotnet/");
			}
		}

		/// <summary>
		/// Adds no newline, so the next message continues the same line. Refresh repaints at once,
		/// so each step's text appears while the UI thread is still busy.
		/// </summary>
		private void addOutputMessage(string message) 
		{
			this.rtbDownloadOutput.AppendText(message);
			this.rtbDownloadOutput.Refresh();
		}

		private void addOutputMessageLine(string message) 
		{
			this.rtbDownloadOutput.AppendText(message + '\n');
			this.rtbDownloadOutput.Refresh();
		}
	} // GetReflectorWizardForm
} // TestDriven.Services.Reflector
