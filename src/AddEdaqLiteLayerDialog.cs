/*
 * Modal picker for one emulated eDAQ Lite layer. Its four radio buttons share one table container,
 * so checking one clears the others. LayerType turns the checked button into a short code after
 * the dialog closes. Add returns DialogResult.OK and Cancel returns Cancel, and Enter and Escape
 * press them too.
 */
using System.Windows.Forms;

namespace Quatezo.Emulator
{
    public class AddEdaqLiteLayerDialog : Form
    {
        public AddEdaqLiteLayerDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks the buttons in order and returns the code of the first checked one; the
        /// thermocouple button maps to "ntb". It returns null only if no button is checked, and the
        /// BRG button starts checked.
        /// </summary>
        public string LayerType
        {
            get
            {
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
                else if (_tcbRadio.Checked)
                {
                    return "ntb";
                }
                else
                {
                    return null;
                }
            }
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
            _brgRadio = new System.Windows.Forms.RadioButton();
            _dioRadio = new System.Windows.Forms.RadioButton();
            _hlsRadio = new System.Windows.Forms.RadioButton();
            _tcbRadio = new System.Windows.Forms.RadioButton();
            _cancelButton = new System.Windows.Forms.Button();
            _addButton = new System.Windows.Forms.Button();
            _buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            _tableLayout.SuspendLayout();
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
            _tableLayout.Controls.Add(_tcbRadio, 0, 3);
            _tableLayout.Controls.Add(_buttonPanel, 0, 4);
            _tableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            _tableLayout.Location = new System.Drawing.Point(0, 0);
            _tableLayout.Name = "_tableLayout";
            _tableLayout.Padding = new System.Windows.Forms.Padding(15);
            _tableLayout.RowCount = 5;
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            _tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            _tableLayout.Size = new System.Drawing.Size(921, 399);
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
            _brgRadio.Text = "BRG Lite Bridge Layer";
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
            _dioRadio.TabIndex = 3;
            _dioRadio.TabStop = true;
            _dioRadio.Text = "DIO Lite Digital I/O Layer";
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
            _hlsRadio.TabIndex = 4;
            _hlsRadio.TabStop = true;
            _hlsRadio.Text = "HLS Lite Simultaneous High Level Layer";
            _hlsRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _hlsRadio.UseVisualStyleBackColor = true;
            // 
            // _tcbRadio
            // 
            _tcbRadio.AutoSize = true;
            _tcbRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte) 0);
            _tcbRadio.Image = Quatezo.Emulator.Properties.Resources.ntb_80x11;
            _tcbRadio.Location = new System.Drawing.Point(15, 126);
            _tcbRadio.Margin = new System.Windows.Forms.Padding(0, 20, 0, 0);
            _tcbRadio.Name = "_tcbRadio";
            _tcbRadio.Size = new System.Drawing.Size(273, 17);
            _tcbRadio.TabIndex = 8;
            _tcbRadio.TabStop = true;
            _tcbRadio.Text = "TCB Lite Thermocouple Layer";
            _tcbRadio.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            _tcbRadio.UseVisualStyleBackColor = true;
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
            _buttonPanel.Location = new System.Drawing.Point(696, 272);
            _buttonPanel.Margin = new System.Windows.Forms.Padding(0, 50, 0, 0);
            _buttonPanel.Name = "_buttonPanel";
            _buttonPanel.Size = new System.Drawing.Size(210, 33);
            _buttonPanel.TabIndex = 4;
            // 
            // AddEdaqLiteLayerDialog
            // 
            this.AcceptButton = _addButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = _cancelButton;
            this.ClientSize = new System.Drawing.Size(921, 399);
            this.Controls.Add(_tableLayout);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddEdaqLiteLayerDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Emulated eDAQ Lite Layer";
            _tableLayout.ResumeLayout(false);
            _tableLayout.PerformLayout();
            _buttonPanel.ResumeLayout(false);
            _buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RadioButton _brgRadio;
        private System.Windows.Forms.RadioButton _dioRadio;
        private System.Windows.Forms.RadioButton _hlsRadio;
        private System.Windows.Forms.RadioButton _tcbRadio;
        private System.Windows.Forms.TableLayoutPanel _tableLayout;
        private System.Windows.Forms.FlowLayoutPanel _buttonPanel;
        private System.Windows.Forms.Button _addButton;
        private System.Windows.Forms.Button _cancelButton;
    }
}
