using System;
using System.Windows.Forms;

using DialogResult = System.Windows.Forms.DialogResult;

namespace Quatezo.Emulator
{
    partial class EmulationSettingsDialog
    {
        System.ComponentModel.IContainer        components;
        CheckBox                               _httpCheckBox;
        CheckBox                               _httpsCheckBox;
        Button                                 _okButton;
        Button                                 _cancelButton;
        NumericUpDown                          _httpPortField;
        NumericUpDown                          _httpsPortField;
        FlowLayoutPanel                        _mainLayoutPanel;
        FlowLayoutPanel                        _buttonLayoutPanel;
        TableLayoutPanel                       _tableLayoutPanel;
        Label                                  _serialNumberLabel;
        TextBox                                _serialNumberTextBox;

        public EmulationSettingsDialog()
        {
            InitializeComponent();
        }

        void OnHttpCheckChanged(object sender, EventArgs e)
        {
            _httpPortField.Enabled = _httpCheckBox.Checked;
        }

        void OnHttpsCheckChanged(object sender, EventArgs e)
        {
            _httpsPortField.Enabled = _httpsCheckBox.Checked;
        }

        public ushort? HttpPort
        {
            get
            {
                if (!_httpCheckBox.Checked)
                    return null;
                return (ushort)_httpPortField.Value;
            }

            set
            {
                _httpCheckBox.Checked = value.HasValue;
                _httpPortField.Value  = value ?? 80;
            }
        }

        public ushort? HttpsPort
        {
            get
            {
                if (!_httpsCheckBox.Checked)
                    return null;
                return (ushort)_httpsPortField.Value;
            }

            set
            {
                _httpsCheckBox.Checked = value.HasValue;
                _httpsPortField.Value  = value ?? 443;
            }
        }

        public string SerialNumber
        {
            get { return _serialNumberTextBox.Text.ToLowerInvariant(); }
            set { _serialNumberTextBox.Text = value; }
        }

        void OnOkButtonClick(object sender, EventArgs e)
        {
            if (!_serialNumberRE.IsMatch(_serialNumberTextBox.Text))
            {
                MessageBox.Show(this, "The serial number consist of exactly 6 " +
                                "hexadecimal digits.", "Invalid Serial Number",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);

                DialogResult = DialogResult.None;
            }
        }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.None)
                e.Cancel = true;
        }

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            _mainLayoutPanel = new FlowLayoutPanel();
            _tableLayoutPanel = new TableLayoutPanel();
            _httpCheckBox = new CheckBox();
            _httpPortField = new NumericUpDown();
            _httpsCheckBox = new CheckBox();
            _httpsPortField = new NumericUpDown();
            _serialNumberLabel = new Label();
            _serialNumberTextBox = new TextBox();
            _buttonLayoutPanel = new FlowLayoutPanel();
            _okButton = new Button();
            _cancelButton = new Button();
            _mainLayoutPanel.SuspendLayout();
            _tableLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_httpPortField)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_httpsPortField)).BeginInit();
            _buttonLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // _mainLayoutPanel
            // 
            _mainLayoutPanel.AutoSize = true;
            _mainLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _mainLayoutPanel.Controls.Add(_tableLayoutPanel);
            _mainLayoutPanel.Controls.Add(_buttonLayoutPanel);
            _mainLayoutPanel.Dock = DockStyle.Fill;
            _mainLayoutPanel.FlowDirection = FlowDirection.TopDown;
            _mainLayoutPanel.Location = new System.Drawing.Point(0, 0);
            _mainLayoutPanel.Name = "_mainLayoutPanel";
            _mainLayoutPanel.Padding = new System.Windows.Forms.Padding(20);
            _mainLayoutPanel.Size = new System.Drawing.Size(496, 222);
            _mainLayoutPanel.TabIndex = 0;
            // 
            // _tableLayoutPanel
            // 
            _tableLayoutPanel.AutoSize = true;
            _tableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tableLayoutPanel.ColumnCount = 2;
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            _tableLayoutPanel.Controls.Add(_httpCheckBox, 0, 0);
            _tableLayoutPanel.Controls.Add(_httpPortField, 1, 0);
            _tableLayoutPanel.Controls.Add(_httpsCheckBox, 0, 1);
            _tableLayoutPanel.Controls.Add(_httpsPortField, 1, 1);
            _tableLayoutPanel.Controls.Add(_serialNumberLabel, 0, 2);
            _tableLayoutPanel.Controls.Add(_serialNumberTextBox, 1, 2);
            _tableLayoutPanel.Location = new System.Drawing.Point(23, 23);
            _tableLayoutPanel.Name = "_tableLayoutPanel";
            _tableLayoutPanel.RowCount = 3;
            _tableLayoutPanel.RowStyles.Add(new RowStyle());
            _tableLayoutPanel.RowStyles.Add(new RowStyle());
            _tableLayoutPanel.RowStyles.Add(new RowStyle());
            _tableLayoutPanel.Size = new System.Drawing.Size(377, 100);
            _tableLayoutPanel.TabIndex = 3;
            // 
            // _httpCheckBox
            // 
            _httpCheckBox.Anchor = AnchorStyles.Left;
            _httpCheckBox.AutoSize = true;
            _httpCheckBox.Checked = true;
            _httpCheckBox.CheckState = CheckState.Checked;
            _httpCheckBox.Location = new System.Drawing.Point(0, 3);
            _httpCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _httpCheckBox.Name = "_httpCheckBox";
            _httpCheckBox.Size = new System.Drawing.Size(263, 21);
            _httpCheckBox.TabIndex = 0;
            _httpCheckBox.Text = "Listen for HTTP connections on port:";
            _httpCheckBox.UseVisualStyleBackColor = true;
            _httpCheckBox.CheckedChanged += OnHttpCheckChanged;
            // 
            // _httpPortField
            // 
            _httpPortField.Anchor = AnchorStyles.Right;
            _httpPortField.Location = new System.Drawing.Point(277, 2);
            _httpPortField.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
            _httpPortField.Maximum = new decimal(new int[] {65535, 0, 0, 0});
            _httpPortField.Minimum = new decimal(new int[] {1, 0, 0, 0});
            _httpPortField.Name = "_httpPortField";
            _httpPortField.Size = new System.Drawing.Size(100, 22);
            _httpPortField.TabIndex = 1;
            _httpPortField.TextAlign = HorizontalAlignment.Right;
            _httpPortField.Value = new decimal(new int[] {80, 0, 0, 0});
            // 
            // _httpsCheckBox
            // 
            _httpsCheckBox.Anchor = AnchorStyles.Left;
            _httpsCheckBox.AutoSize = true;
            _httpsCheckBox.Checked = true;
            _httpsCheckBox.CheckState = CheckState.Checked;
            _httpsCheckBox.Location = new System.Drawing.Point(0, 30);
            _httpsCheckBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _httpsCheckBox.Name = "_httpsCheckBox";
            _httpsCheckBox.Size = new System.Drawing.Size(272, 21);
            _httpsCheckBox.TabIndex = 2;
            _httpsCheckBox.Text = "Listen for HTTPS connections on port:";
            _httpsCheckBox.UseVisualStyleBackColor = true;
            _httpsCheckBox.CheckedChanged += OnHttpsCheckChanged;
            // 
            // _httpsPortField
            // 
            _httpsPortField.Anchor = AnchorStyles.Right;
            _httpsPortField.Location = new System.Drawing.Point(277, 29);
            _httpsPortField.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
            _httpsPortField.Maximum = new decimal(new int[] {65535, 0, 0, 0});
            _httpsPortField.Minimum = new decimal(new int[] {1, 0, 0, 0});
            _httpsPortField.Name = "_httpsPortField";
            _httpsPortField.Size = new System.Drawing.Size(100, 22);
            _httpsPortField.TabIndex = 3;
            _httpsPortField.TextAlign = HorizontalAlignment.Right;
            _httpsPortField.Value = new decimal(new int[] {443, 0, 0, 0});
            // 
            // _serialNumberLabel
            // 
            _serialNumberLabel.Anchor = AnchorStyles.Left;
            _serialNumberLabel.AutoSize = true;
            _serialNumberLabel.Location = new System.Drawing.Point(0, 68);
            _serialNumberLabel.Margin = new System.Windows.Forms.Padding(0, 12, 0, 12);
            _serialNumberLabel.Name = "_serialNumberLabel";
            _serialNumberLabel.Size = new System.Drawing.Size(223, 17);
            _serialNumberLabel.TabIndex = 6;
            _serialNumberLabel.Text = "Serial number of emulated device:"; 
            // 
            // _serialNumberTextBox
            // 
            _serialNumberTextBox.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            _serialNumberTextBox.Location = new System.Drawing.Point(272, 66);
            _serialNumberTextBox.Margin = new System.Windows.Forms.Padding(0, 12, 0, 12);
            _serialNumberTextBox.Name = "_serialNumberTextBox";
            _serialNumberTextBox.Size = new System.Drawing.Size(105, 22);
            _serialNumberTextBox.TabIndex = 7;
            _serialNumberTextBox.TextAlign = HorizontalAlignment.Center;
            // 
            // _buttonLayoutPanel
            // 
            _buttonLayoutPanel.Anchor = AnchorStyles.Right;
            _buttonLayoutPanel.AutoSize = true;
            _buttonLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _buttonLayoutPanel.Controls.Add(_okButton);
            _buttonLayoutPanel.Controls.Add(_cancelButton);
            _buttonLayoutPanel.Location = new System.Drawing.Point(193, 136);
            _buttonLayoutPanel.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            _buttonLayoutPanel.Name = "_buttonLayoutPanel";
            _buttonLayoutPanel.Size = new System.Drawing.Size(210, 33);
            _buttonLayoutPanel.TabIndex = 2;
            // 
            // _okButton
            // 
            _okButton.AutoSize = true;
            _okButton.DialogResult = DialogResult.OK;
            _okButton.Location = new System.Drawing.Point(0, 0);
            _okButton.Margin = new System.Windows.Forms.Padding(0);
            _okButton.Name = "_okButton";
            _okButton.Padding = new System.Windows.Forms.Padding(3);
            _okButton.Size = new System.Drawing.Size(100, 33);
            _okButton.TabIndex = 0;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += OnOkButtonClick;
            // 
            // _cancelButton
            // 
            _cancelButton.AutoSize = true;
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(110, 0);
            _cancelButton.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Padding = new System.Windows.Forms.Padding(3);
            _cancelButton.Size = new System.Drawing.Size(100, 33);
            _cancelButton.TabIndex = 1;
            _cancelButton.Text = "Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // EmulationSettingsDialog
            // 
            AcceptButton = _okButton;
            AutoScaleMode = AutoScaleMode.None;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CancelButton = _cancelButton;
            ClientSize = new System.Drawing.Size(496, 222);
            Controls.Add(_mainLayoutPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EmulationSettingsDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Emulation Settings";
            FormClosing += OnFormClosing;
            _mainLayoutPanel.ResumeLayout(false);
            _mainLayoutPanel.PerformLayout();
            _tableLayoutPanel.ResumeLayout(false);
            _tableLayoutPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_httpPortField)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_httpsPortField)).EndInit();
            _buttonLayoutPanel.ResumeLayout(false);
            _buttonLayoutPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
