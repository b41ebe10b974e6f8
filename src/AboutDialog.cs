/*
 * Shows a fixed About window. InitializeComponent stacks an image, two labels and an OK button in
 * one column, and the constructor then fills in the edition and the running assembly's version.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Shows the program's name with its edition and version.
    /// </summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            // Must come first, because the labels that the next lines edit are created here.
            InitializeComponent();

            _nameLabel.Text = _nameLabel.Text.Replace("DEVTYPE", Flavor.PrettyName);
            _versionLabel.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _tableLayout = new System.Windows.Forms.TableLayoutPanel();
            _pictureBox = new System.Windows.Forms.PictureBox();
            _nameLabel = new System.Windows.Forms.Label();
            _versionLabel = new System.Windows.Forms.Label();
            _okButton = new System.Windows.Forms.Button();
            _tableLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) (_pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // _tableLayout
            // 
            _tableLayout.AutoSize = true;
            _tableLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tableLayout.ColumnCount = 1;
            _tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            _tableLayout.Controls.Add(_pictureBox, 0, 0);
            _tableLayout.Controls.Add(_nameLabel, 0, 1);
            _tableLayout.Controls.Add(_versionLabel, 0, 2);
            _tableLayout.Controls.Add(_okButton, 0, 3);
            _tableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            _tableLayout.Location = new System.Drawing.Point(0, 0);
            _tableLayout.Name = "_tableLayout";
            _tableLayout.Padding = new System.Windows.Forms.Padding(15);
            _tableLayout.RowCount = 4;
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.Size = new System.Drawing.Size(360, 200);
            _tableLayout.TabIndex = 0;
            // 
            // _pictureBox
            // 
            _pictureBox.Image = Quatezo.Emulator.Properties.Resources.about_somatxr;
            _pictureBox.Location = new System.Drawing.Point(15, 15);
            _pictureBox.Margin = new System.Windows.Forms.Padding(0);
            _pictureBox.Name = "_pictureBox";
            _pictureBox.Size = new System.Drawing.Size(330, 60);
            _pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            _pictureBox.TabIndex = 0;
            _pictureBox.TabStop = false;
            // 
            // _nameLabel
            // 
            _nameLabel.AutoSize = true;
            _nameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _nameLabel.Location = new System.Drawing.Point(15, 90);
            _nameLabel.Margin = new System.Windows.Forms.Padding(0, 15, 0, 0);
            _nameLabel.Name = "_nameLabel";
            _nameLabel.Size = new System.Drawing.Size(250, 13);
            _nameLabel.TabIndex = 1;
            _nameLabel.Text = "QuatezoXR Emulator - DEVTYPE Edition";
            // 
            // _versionLabel
            // 
            _versionLabel.AutoSize = true;
            _versionLabel.Location = new System.Drawing.Point(15, 113);
            _versionLabel.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            _versionLabel.Name = "_versionLabel";
            _versionLabel.Size = new System.Drawing.Size(100, 13);
            _versionLabel.TabIndex = 2;
            _versionLabel.Text = "Version";
            // 
            // _okButton
            // 
            _okButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            _okButton.AutoSize = true;
            _okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            _okButton.Location = new System.Drawing.Point(245, 151);
            _okButton.Margin = new System.Windows.Forms.Padding(0, 25, 0, 0);
            _okButton.Name = "_okButton";
            _okButton.Padding = new System.Windows.Forms.Padding(3);
            _okButton.Size = new System.Drawing.Size(100, 33);
            _okButton.TabIndex = 0;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            // 
            // AboutDialog
            // 
            this.AcceptButton = _okButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = _okButton;
            this.ClientSize = new System.Drawing.Size(360, 200);
            this.Controls.Add(_tableLayout);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About";
            _tableLayout.ResumeLayout(false);
            _tableLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) (_pictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tableLayout;
        private System.Windows.Forms.PictureBox _pictureBox;
        private System.Windows.Forms.Label _nameLabel;
        private System.Windows.Forms.Label _versionLabel;
        /// <summary>
        /// This button is both AcceptButton and CancelButton, so Enter and Esc each close the
        /// dialog with OK.
        /// </summary>
        private System.Windows.Forms.Button _okButton;
    }
}
