/*
 * Lets the user pick one emulated module type from the device catalog and give it a six-digit hex
 * serial number. The constructor binds the list to the catalog and fills in a random serial. Each
 * selection change or serial edit reruns EnableAddButton, and activating a list item presses Add
 * if it is enabled. Callers read DeviceType and SerialNumber after an OK result.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Quatezo.Emulator
{
    public class AddQuatezoXRModuleDialog : Form
    {
        public AddQuatezoXRModuleDialog()
        {
            InitializeComponent();

            _deviceListView.DataSource = DeviceCatalog.Instance.DeviceTypes;
            // Next(0xFFFF) gives 0 to 65534, so after adding 1 the OR yields 0xEE0001 to 0xEEFFFF;
            // for example, 0x1233 becomes "ee1234". Setting Text raises TextChanged, but Add stays
            // disabled because no row is selected yet.
            _serialNumberTextBox.Text = string.Format("{0:x6}", 0xEE0000 | new Random().Next(0xFFFF) + 1);
        }

        public void EnableAddButton()
        {
            _addButton.Enabled =
                (_deviceListView.SelectedObjects.Count == 1)
                && _serialNumberRegex.IsMatch(_serialNumberTextBox.Text);
        }

        private void OnItemActivate(object sender, EventArgs e)
        {
            if (_addButton.Enabled)
            {
                _addButton.PerformClick();
            }
        }

        private void OnSerialNumberTextChanged(object sender, EventArgs e)
        {
            EnableAddButton();
        }

        private void OnSelectedIndexChanged(object sender, EventArgs e)
        {
            EnableAddButton();
        }

        /// <summary>
        /// Casts the single selected row object, which is only meaningful once a row is selected;
        /// Add is enabled only when one is.
        /// </summary>
        public DeviceType DeviceType => (DeviceType) _deviceListView.SelectedObject;

        public string SerialNumber => _serialNumberTextBox.Text;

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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddQuatezoXRModuleDialog));
            _tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            _rightFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            _addButton = new System.Windows.Forms.Button();
            _cancelButton = new System.Windows.Forms.Button();
            _deviceListView = new BrightIdeasSoftware.DataListView();
            _deviceListView_DeviceTypeColumn = new BrightIdeasSoftware.OLVColumn();
            _deviceListView_DescriptionColumn = new BrightIdeasSoftware.OLVColumn();
            _imageList = new System.Windows.Forms.ImageList(components);
            _leftFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            _serialNumberLabel = new System.Windows.Forms.Label();
            _serialNumberTextBox = new System.Windows.Forms.TextBox();
            _tableLayoutPanel.SuspendLayout();
            _rightFlowLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) (_deviceListView)).BeginInit();
            _leftFlowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableLayoutPanel
            // 
            _tableLayoutPanel.ColumnCount = 2;
            _tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            _tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tableLayoutPanel.Controls.Add(_rightFlowLayoutPanel, 1, 1);
            _tableLayoutPanel.Controls.Add(_deviceListView, 0, 0);
            _tableLayoutPanel.Controls.Add(_leftFlowLayoutPanel, 0, 1);
            _tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            _tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            _tableLayoutPanel.Name = "_tableLayoutPanel";
            _tableLayoutPanel.RowCount = 2;
            _tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            _tableLayoutPanel.Size = new System.Drawing.Size(595, 336);
            _tableLayoutPanel.TabIndex = 0;
            // 
            // _rightFlowLayoutPanel
            // 
            _rightFlowLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            _rightFlowLayoutPanel.AutoSize = true;
            _rightFlowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _rightFlowLayoutPanel.Controls.Add(_addButton);
            _rightFlowLayoutPanel.Controls.Add(_cancelButton);
            _rightFlowLayoutPanel.Location = new System.Drawing.Point(375, 293);
            _rightFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(10, 0, 10, 10);
            _rightFlowLayoutPanel.Name = "_rightFlowLayoutPanel";
            _rightFlowLayoutPanel.Size = new System.Drawing.Size(210, 33);
            _rightFlowLayoutPanel.TabIndex = 2;
            _rightFlowLayoutPanel.WrapContents = false;
            // 
            // _addButton
            // 
            _addButton.AutoSize = true;
            _addButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            _addButton.Enabled = false;
            _addButton.Location = new System.Drawing.Point(0, 0);
            _addButton.Margin = new System.Windows.Forms.Padding(0);
            _addButton.Name = "_addButton";
            _addButton.Padding = new System.Windows.Forms.Padding(3);
            _addButton.Size = new System.Drawing.Size(100, 33);
            _addButton.TabIndex = 0;
            _addButton.Text = "&Add";
            _addButton.UseVisualStyleBackColor = true;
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
            // _deviceListView
            // 
            _deviceListView.AllColumns.Add(_deviceListView_DeviceTypeColumn);
            _deviceListView.AllColumns.Add(_deviceListView_DescriptionColumn);
            _deviceListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            _deviceListView.AutoGenerateColumns = false;
            _deviceListView.CellEditUseWholeCell = false;
            _deviceListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            _deviceListView_DeviceTypeColumn,
            _deviceListView_DescriptionColumn});
            _tableLayoutPanel.SetColumnSpan(_deviceListView, 2);
            _deviceListView.Cursor = System.Windows.Forms.Cursors.Default;
            _deviceListView.DataSource = null;
            _deviceListView.FullRowSelect = true;
            _deviceListView.GridLines = true;
            _deviceListView.HideSelection = false;
            _deviceListView.HighlightBackgroundColor = System.Drawing.Color.Empty;
            _deviceListView.HighlightForegroundColor = System.Drawing.Color.Empty;
            _deviceListView.Location = new System.Drawing.Point(10, 10);
            _deviceListView.Margin = new System.Windows.Forms.Padding(10);
            _deviceListView.MultiSelect = false;
            _deviceListView.Name = "_deviceListView";
            _deviceListView.RowHeight = 26;
            _deviceListView.ShowGroups = false;
            _deviceListView.Size = new System.Drawing.Size(575, 273);
            _deviceListView.SmallImageList = _imageList;
            _deviceListView.TabIndex = 1;
            _deviceListView.UseCompatibleStateImageBehavior = false;
            _deviceListView.View = System.Windows.Forms.View.Details;
            _deviceListView.SelectionChanged += new System.EventHandler(OnSelectedIndexChanged);
            _deviceListView.ItemActivate += new System.EventHandler(OnItemActivate);
            // 
            // _deviceListView_DeviceTypeColumn
            // 
            _deviceListView_DeviceTypeColumn.AspectName = "Name";
            _deviceListView_DeviceTypeColumn.ImageAspectName = "ImageName";
            _deviceListView_DeviceTypeColumn.Text = "Device Type";
            _deviceListView_DeviceTypeColumn.Width = 150;
            // 
            // _deviceListView_DescriptionColumn
            // 
            _deviceListView_DescriptionColumn.AspectName = "Description";
            _deviceListView_DescriptionColumn.Text = "Description";
            _deviceListView_DescriptionColumn.Width = 300;
            // 
            // _imageList
            // 
            _imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageList.ImageStream")));
            _imageList.TransparentColor = System.Drawing.Color.Transparent;
            _imageList.Images.SetKeyName(0, "MX411B-R");
            _imageList.Images.SetKeyName(1, "MX471B-R");
            _imageList.Images.SetKeyName(2, "MX840B-R");
            _imageList.Images.SetKeyName(3, "MX878B");
            _imageList.Images.SetKeyName(4, "MX1601B-R");
            _imageList.Images.SetKeyName(5, "MX1609KB-R");
            _imageList.Images.SetKeyName(6, "MX1615B-R");
            _imageList.Images.SetKeyName(7, "CX23-R");
            _imageList.Images.SetKeyName(8, "MX460B-R");
            // 
            // _leftFlowLayoutPanel
            // 
            _leftFlowLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _leftFlowLayoutPanel.AutoSize = true;
            _leftFlowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _leftFlowLayoutPanel.Controls.Add(_serialNumberLabel);
            _leftFlowLayoutPanel.Controls.Add(_serialNumberTextBox);
            _leftFlowLayoutPanel.Location = new System.Drawing.Point(10, 299);
            _leftFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(10, 0, 10, 10);
            _leftFlowLayoutPanel.Name = "_leftFlowLayoutPanel";
            _leftFlowLayoutPanel.Size = new System.Drawing.Size(194, 20);
            _leftFlowLayoutPanel.TabIndex = 2;
            _leftFlowLayoutPanel.WrapContents = false;
            // 
            // _serialNumberLabel
            // 
            _serialNumberLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _serialNumberLabel.AutoSize = true;
            _serialNumberLabel.Location = new System.Drawing.Point(0, 3);
            _serialNumberLabel.Margin = new System.Windows.Forms.Padding(0);
            _serialNumberLabel.Name = "_serialNumberLabel";
            _serialNumberLabel.Size = new System.Drawing.Size(74, 13);
            _serialNumberLabel.TabIndex = 0;
            _serialNumberLabel.Text = "Serial &number:";
            // 
            // _serialNumberTextBox
            // 
            _serialNumberTextBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _serialNumberTextBox.Location = new System.Drawing.Point(79, 0);
            _serialNumberTextBox.Margin = new System.Windows.Forms.Padding(5, 0, 0, 0);
            _serialNumberTextBox.Name = "_serialNumberTextBox";
            _serialNumberTextBox.Size = new System.Drawing.Size(115, 20);
            _serialNumberTextBox.TabIndex = 1;
            _serialNumberTextBox.TextChanged += new System.EventHandler(OnSerialNumberTextChanged);
            // 
            // AddQuatezoXRModuleDialog
            // 
            this.AcceptButton = _addButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = _cancelButton;
            this.ClientSize = new System.Drawing.Size(595, 336);
            this.Controls.Add(_tableLayoutPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddQuatezoXRModuleDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Emulated QuatezoXR Module";
            _tableLayoutPanel.ResumeLayout(false);
            _tableLayoutPanel.PerformLayout();
            _rightFlowLayoutPanel.ResumeLayout(false);
            _rightFlowLayoutPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) (_deviceListView)).EndInit();
            _leftFlowLayoutPanel.ResumeLayout(false);
            _leftFlowLayoutPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel _tableLayoutPanel;
        private System.Windows.Forms.FlowLayoutPanel _rightFlowLayoutPanel;
        private System.Windows.Forms.Button _addButton;
        private System.Windows.Forms.Button _cancelButton;
        private BrightIdeasSoftware.DataListView _deviceListView;
        private System.Windows.Forms.FlowLayoutPanel _leftFlowLayoutPanel;
        private System.Windows.Forms.Label _serialNumberLabel;
        private System.Windows.Forms.TextBox _serialNumberTextBox;
        private BrightIdeasSoftware.OLVColumn _deviceListView_DeviceTypeColumn;
        private BrightIdeasSoftware.OLVColumn _deviceListView_DescriptionColumn;
        private System.Windows.Forms.ImageList _imageList;
        /// <summary>
        /// Matches exactly six hex digits in either case, so "EE12AB" passes while "ee123" and
        /// "ee12345" fail.
        /// </summary>
        private Regex _serialNumberRegex = new Regex("^[0-9a-fA-F]{6}$", RegexOptions.Compiled);
    }
}
