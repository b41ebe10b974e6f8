/*
 * Collects the settings for one new eDAQ layer. Five mutually exclusive radio buttons pick its
 * kind, two check boxes and a thermocouple list add options, and Add or Cancel closes the form.
 * The getters read the controls directly, so they reflect whatever is set when called.
 */
using System.Windows.Forms;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Modal picker for one emulated eDAQ layer and its settings; read the properties after the
    /// dialog returns OK.
    /// </summary>
    public class AddEdaqLayerDialog : Form
    {
        public AddEdaqLayerDialog()
        {
            InitializeComponent();
        }

        public string LayerType
        {
            // All the radios share one table panel, so at most one is checked. BRG starts checked,
            // so null comes back only if code clears every option.
            get
            {
                // Maps the checked option to its short layer code, the name of its image resource.
                if (_brgRadio.Checked)
                {
                    return "brg";
                }
                else if (_dioRadio.Checked)
                {
                    return "dio";
                }
                else if (_hlsRadio.Checked)
                {
                    return "hls";
                }
                else if (_itbRadio.Checked)
                {
                    return "itb";
                }
                else if (_ntbRadio.Checked)
                {
                    return "ntb";
                }
                else
                {
                    return null;
                }
            }
        }

        public bool HasAnalogOutputs => _analogOutputsCheckBox.Checked;

        public bool HasBankedExcitation => _bankedExcitationCheckBox.Checked;

        /// <summary>
        /// The list is a drop-down list that starts at index 3, "K". This is one of its eight
        /// letters unless code clears the selection, in which case it is null.
        /// </summary>
        public string ThermocoupleType => (string)_thermocoupleComboBox.SelectedItem;

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rows auto-size, and each control's top margin sets the gaps between the groups.
        /// </summary>
        private void InitializeComponent()
        {
            _tableLayout = new System.Windows.Forms.TableLayoutPanel();
            _brgRadio = new System.Windows.Forms.RadioButton();
            _dioRadio = new System.Windows.Forms.RadioButton();
            _hlsRadio = new System.Windows.Forms.RadioButton();
            _itbRadio = new System.Windows.Forms.RadioButton();
            _ntbRadio = new System.Windows.Forms.RadioButton();
            _analogOutputsCheckBox = new System.Windows.Forms.CheckBox();
            _bankedExcitationCheckBox = new System.Windows.Forms.CheckBox();
            _thermocouplePanel = new System.Windows.Forms.FlowLayoutPanel();
            _thermocoupleLabel = new System.Windows.Forms.Label();
            _thermocoupleComboBox = new System.Windows.Forms.ComboBox();
            _cancelButton = new System.Windows.Forms.Button();
            _addButton = new System.Windows.Forms.Button();
            _buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            _tableLayout.SuspendLayout();
            _thermocouplePanel.SuspendLayout();
            _buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableLayout
            // 
            _tableLayout.AutoSize = true;
            _tableLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _tableLayout.ColumnCount = 1;
            _tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            _tableLayout.Controls.Add(_brgRadio, 0, 0);
            _tableLayout.Controls.Add(_dioRadio, 0, 1);
            _tableLayout.Controls.Add(_hlsRadio, 0, 2);
            _tableLayout.Controls.Add(_itbRadio, 0, 3);
            _tableLayout.Controls.Add(_ntbRadio, 0, 4);
            _tableLayout.Controls.Add(_analogOutputsCheckBox, 0, 5);
            _tableLayout.Controls.Add(_bankedExcitationCheckBox, 0, 6);
            _tableLayout.Controls.Add(_thermocouplePanel, 0, 7);
            _tableLayout.Controls.Add(_buttonPanel, 0, 8);
            _tableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            _tableLayout.Location = new System.Drawing.Point(0, 0);
            _tableLayout.Name = "_tableLayout";
            _tableLayout.Padding = new System.Windows.Forms.Padding(15);
            _tableLayout.RowCount = 9;
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.Size = new System.Drawing.Size(420, 420);
            _tableLayout.TabIndex = 0;
            // 
            // _brgRadio
            // 
            _brgRadio.AutoSize = true;
            _brgRadio.Checked = true;
            _brgRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _brgRadio.Image = Quatezo.Emulator.Properties.Resources.brg_80x11;
            _brgRadio.Location = new System.Drawing.Point(15, 15);
            _brgRadio.Margin = new System.Windows.Forms.Padding(0);
            _brgRadio.Name = "_brgRadio";
            _brgRadio.Size = new System.Drawing.Size(231, 17);
            _brgRadio.TabIndex = 0;
            _brgRadio.TabStop = true;
            _brgRadio.Text = "BRG Bridge Layer";
            _brgRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _brgRadio.UseVisualStyleBackColor = true;
            // 
            // _dioRadio
            // 
            _dioRadio.AutoSize = true;
            _dioRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _dioRadio.Image = Quatezo.Emulator.Properties.Resources.dio_80x11;
            _dioRadio.Location = new System.Drawing.Point(15, 52);
            _dioRadio.Margin = new System.Windows.Forms.Padding(0, 20, 0, 0);
            _dioRadio.Name = "_dioRadio";
            _dioRadio.Size = new System.Drawing.Size(250, 17);
            _dioRadio.TabIndex = 1;
            _dioRadio.TabStop = true;
            _dioRadio.Text = "DIO Digital I/O Layer";
            _dioRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _dioRadio.UseVisualStyleBackColor = true;
            // 
            // _hlsRadio
            // 
            _hlsRadio.AutoSize = true;
            _hlsRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _hlsRadio.Image = Quatezo.Emulator.Properties.Resources.hls_80x11;
            _hlsRadio.Location = new System.Drawing.Point(15, 89);
            _hlsRadio.Margin = new System.Windows.Forms.Padding(0, 20, 0, 0);
            _hlsRadio.Name = "_hlsRadio";
            _hlsRadio.Size = new System.Drawing.Size(333, 17);
            _hlsRadio.TabIndex = 2;
            _hlsRadio.TabStop = true;
            _hlsRadio.Text = "HLS Simultaneous High Level Layer";
            _hlsRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _hlsRadio.UseVisualStyleBackColor = true;
            // 
            // _itbRadio
            // 
            _itbRadio.AutoSize = true;
            _itbRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _itbRadio.Image = Quatezo.Emulator.Properties.Resources.itb_80x11;
            _itbRadio.Location = new System.Drawing.Point(15, 126);
            _itbRadio.Margin = new System.Windows.Forms.Padding(0, 20, 0, 0);
            _itbRadio.Name = "_itbRadio";
            _itbRadio.Size = new System.Drawing.Size(273, 17);
            _itbRadio.TabIndex = 3;
            _itbRadio.TabStop = true;
            _itbRadio.Text = "ITB Isolated Thermocouple Layer";
            _itbRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _itbRadio.UseVisualStyleBackColor = true;
            // 
            // _ntbRadio
            // 
            _ntbRadio.AutoSize = true;
            _ntbRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _ntbRadio.Image = Quatezo.Emulator.Properties.Resources.ntb_80x11;
            _ntbRadio.Location = new System.Drawing.Point(15, 163);
            _ntbRadio.Margin = new System.Windows.Forms.Padding(0, 20, 0, 0);
            _ntbRadio.Name = "_ntbRadio";
            _ntbRadio.Size = new System.Drawing.Size(273, 17);
            _ntbRadio.TabIndex = 4;
            _ntbRadio.TabStop = true;
            _ntbRadio.Text = "NTB Non-isolated Thermocouple Layer";
            _ntbRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _ntbRadio.UseVisualStyleBackColor = true;
            // 
            // _analogOutputsCheckBox
            // 
            _analogOutputsCheckBox.AutoSize = true;
            _analogOutputsCheckBox.Location = new System.Drawing.Point(15, 210);
            _analogOutputsCheckBox.Margin = new System.Windows.Forms.Padding(0, 30, 0, 0);
            _analogOutputsCheckBox.Name = "_analogOutputsCheckBox";
            _analogOutputsCheckBox.Size = new System.Drawing.Size(180, 17);
            _analogOutputsCheckBox.TabIndex = 5;
            _analogOutputsCheckBox.Text = "Has analog &outputs";
            _analogOutputsCheckBox.UseVisualStyleBackColor = true;
            // 
            // _bankedExcitationCheckBox
            // 
            _bankedExcitationCheckBox.AutoSize = true;
            _bankedExcitationCheckBox.Location = new System.Drawing.Point(15, 237);
            _bankedExcitationCheckBox.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            _bankedExcitationCheckBox.Name = "_bankedExcitationCheckBox";
            _bankedExcitationCheckBox.Size = new System.Drawing.Size(180, 17);
            _bankedExcitationCheckBox.TabIndex = 6;
            _bankedExcitationCheckBox.Text = "Has &banked excitation";
            _bankedExcitationCheckBox.UseVisualStyleBackColor = true;
            // 
            // _thermocouplePanel
            // 
            _thermocouplePanel.AutoSize = true;
            _thermocouplePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _thermocouplePanel.Controls.Add(_thermocoupleLabel);
            _thermocouplePanel.Controls.Add(_thermocoupleComboBox);
            _thermocouplePanel.Location = new System.Drawing.Point(15, 264);
            _thermocouplePanel.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
            _thermocouplePanel.Name = "_thermocouplePanel";
            _thermocouplePanel.Size = new System.Drawing.Size(200, 21);
            _thermocouplePanel.TabIndex = 7;
            _thermocouplePanel.WrapContents = false;
            // 
            // _thermocoupleLabel
            // 
            _thermocoupleLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _thermocoupleLabel.AutoSize = true;
            _thermocoupleLabel.Location = new System.Drawing.Point(0, 4);
            _thermocoupleLabel.Margin = new System.Windows.Forms.Padding(0);
            _thermocoupleLabel.Name = "_thermocoupleLabel";
            _thermocoupleLabel.Size = new System.Drawing.Size(100, 13);
            _thermocoupleLabel.TabIndex = 0;
            _thermocoupleLabel.Text = "&Thermocouple type:";
            // 
            // _thermocoupleComboBox
            // 
            _thermocoupleComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _thermocoupleComboBox.Items.AddRange(new object[] { "B", "E", "J", "K", "N", "R", "S", "T" });
            _thermocoupleComboBox.Location = new System.Drawing.Point(105, 0);
            _thermocoupleComboBox.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
            _thermocoupleComboBox.Name = "_thermocoupleComboBox";
            _thermocoupleComboBox.SelectedIndex = 3;
            _thermocoupleComboBox.Size = new System.Drawing.Size(60, 21);
            _thermocoupleComboBox.TabIndex = 1;
            // 
            // _cancelButton
            // 
            _cancelButton.AutoSize = true;
            _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(110, 0);
            _cancelButton.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Padding = new System.Windows.Forms.Padding(3);
            _cancelButton.Size = new System.Drawing.Size(100, 33);
            _cancelButton.TabIndex = 1;
            _cancelButton.Text = "&Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _addButton
            // 
            _addButton.AutoSize = true;
            _addButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            _addButton.Location = new System.Drawing.Point(0, 0);
            _addButton.Margin = new System.Windows.Forms.Padding(0);
            _addButton.Name = "_addButton";
            _addButton.Padding = new System.Windows.Forms.Padding(3);
            _addButton.Size = new System.Drawing.Size(100, 33);
            _addButton.TabIndex = 0;
            _addButton.Text = "&Add";
            _addButton.UseVisualStyleBackColor = true;
            // 
            // _buttonPanel
            // 
            _buttonPanel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            _buttonPanel.AutoSize = true;
            _buttonPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _buttonPanel.Controls.Add(_addButton);
            _buttonPanel.Controls.Add(_cancelButton);
            _buttonPanel.Location = new System.Drawing.Point(195, 335);
            _buttonPanel.Margin = new System.Windows.Forms.Padding(0, 50, 0, 0);
            _buttonPanel.Name = "_buttonPanel";
            _buttonPanel.Size = new System.Drawing.Size(210, 33);
            _buttonPanel.TabIndex = 8;
            // 
            // AddEdaqLayerDialog
            // 
            this.AcceptButton = _addButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = _cancelButton;
            this.ClientSize = new System.Drawing.Size(420, 420);
            this.Controls.Add(_tableLayout);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddEdaqLayerDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Emulated eDAQ Layer";
            _tableLayout.ResumeLayout(false);
            _tableLayout.PerformLayout();
            _thermocouplePanel.ResumeLayout(false);
            _thermocouplePanel.PerformLayout();
            _buttonPanel.ResumeLayout(false);
            _buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RadioButton _brgRadio;
        private System.Windows.Forms.RadioButton _dioRadio;
        private System.Windows.Forms.RadioButton _hlsRadio;
        private System.Windows.Forms.RadioButton _itbRadio;
        private System.Windows.Forms.RadioButton _ntbRadio;
        private System.Windows.Forms.CheckBox _analogOutputsCheckBox;
        private System.Windows.Forms.CheckBox _bankedExcitationCheckBox;
        private System.Windows.Forms.FlowLayoutPanel _thermocouplePanel;
        private System.Windows.Forms.Label _thermocoupleLabel;
        private System.Windows.Forms.ComboBox _thermocoupleComboBox;
        private System.Windows.Forms.TableLayoutPanel _tableLayout;
        private System.Windows.Forms.FlowLayoutPanel _buttonPanel;
        /// <summary>
        /// As AcceptButton, Add answers Enter with OK. Cancel, the CancelButton, answers Esc with
        /// Cancel.
        /// </summary>
        private System.Windows.Forms.Button _addButton;
        private System.Windows.Forms.Button _cancelButton;
    }
}
