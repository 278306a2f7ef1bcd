/*
 * A dialog that gathers disassembly options: a hexadecimal start address, a stop mode (follow
 * branches until the call stack empties, or stop at an address), and three flags. The input
 * controls are public fields. OK or Enter closes the dialog with DialogResult.OK, and Cancel
 * closes it with Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GameBoy_Assembler_Plus {
    public class frmDisassemble : Form {
        private Label label1;
        private Button button1;
        private Button button2;
        public NumericUpDown nStart;
        public RadioButton rbBranch;
        public RadioButton rbAddress;
        public NumericUpDown nAddress;
        public CheckBox chkNop;
        public CheckBox chkRAM;
        public CheckBox chkBanks;
        private IContainer components = null;

        public frmDisassemble() {
            InitializeComponent();
        }

        private void frmDisassemble_Load(object sender, EventArgs e) {

        }

        private void button1_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void button2_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// KeyPreview is set, so the form sees Enter before the focused control. The null EventArgs
        /// is harmless because button2_Click never reads it.
        /// </summary>
        private void frmDisassemble_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == '\r') {
                e.Handled = true;
                button2_Click(this, null);
            }
        }

        /// <summary>
        /// Any value change, including from the arrow buttons, checks rbAddress. Because both radio
        /// buttons sit on the form itself, this unchecks rbBranch.
        /// </summary>
        private void nAddress_ValueChanged(object sender, EventArgs e) {
            rbAddress.Checked = true;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.label1 = new Label();
            this.nStart = new NumericUpDown();
            this.rbBranch = new RadioButton();
            this.rbAddress = new RadioButton();
            this.nAddress = new NumericUpDown();
            this.button1 = new Button();
            this.button2 = new Button();
            this.chkNop = new CheckBox();
            this.chkRAM = new CheckBox();
            this.chkBanks = new CheckBox();
            ((ISupportInitialize)this.nStart).BeginInit();
            ((ISupportInitialize)this.nAddress).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 14);
            this.label1.Name = "label1";
            this.label1.Size = new Size(73, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Start Address:";
            // 
            // nStart
            // 
            this.nStart.Hexadecimal = true;
            this.nStart.Location = new Point(91, 12);
            this.nStart.Name = "nStart";
            this.nStart.Size = new Size(174, 20);
            this.nStart.TabIndex = 1;
            // 
            // rbBranch
            // 
            this.rbBranch.AutoSize = true;
            this.rbBranch.Checked = true;
            this.rbBranch.Location = new Point(12, 38);
            this.rbBranch.Name = "rbBranch";
            this.rbBranch.Size = new Size(170, 17);
            this.rbBranch.TabIndex = 2;
            this.rbBranch.TabStop = true;
            this.rbBranch.Text = "Branch until call stack is empty";
            this.rbBranch.UseVisualStyleBackColor = true;
            // 
            // rbAddress
            // 
            this.rbAddress.AutoSize = true;
            this.rbAddress.Location = new Point(12, 61);
            this.rbAddress.Name = "rbAddress";
            this.rbAddress.Size = new Size(141, 17);
            this.rbAddress.TabIndex = 3;
            this.rbAddress.Text = "Until address is reached:";
            this.rbAddress.UseVisualStyleBackColor = true;
            // 
            // nAddress
            // 
            this.nAddress.Hexadecimal = true;
            this.nAddress.Location = new Point(159, 61);
            this.nAddress.Name = "nAddress";
            this.nAddress.Size = new Size(106, 20);
            this.nAddress.TabIndex = 4;
            this.nAddress.ValueChanged += new EventHandler(this.nAddress_ValueChanged);
            // 
            // button1
            // 
            this.button1.Location = new Point(149, 130);
            this.button1.Name = "button1";
            this.button1.Size = new Size(116, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "Cancel";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new Point(12, 130);
            this.button2.Name = "button2";
            this.button2.Size = new Size(117, 23);
            this.button2.TabIndex = 6;
            this.button2.Text = "OK";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // chkNop
            // 
            this.chkNop.AutoSize = true;
            this.chkNop.Checked = true;
            this.chkNop.CheckState = CheckState.Checked;
            this.chkNop.Location = new Point(188, 39);
            this.chkNop.Name = "chkNop";
            this.chkNop.Size = new Size(80, 17);
            this.chkNop.TabIndex = 7;
            this.chkNop.Text = "NOP Break";
            this.chkNop.UseVisualStyleBackColor = true;
            // 
            // chkRAM
            // 
            this.chkRAM.AutoSize = true;
            this.chkRAM.Location = new Point(12, 84);
            this.chkRAM.Name = "chkRAM";
            this.chkRAM.Size = new Size(232, 17);
            this.chkRAM.TabIndex = 8;
            this.chkRAM.Text = "Disassemble RAM-Only Procedures (>7FFF)";
            this.chkRAM.UseVisualStyleBackColor = true;
            // 
            // chkBanks
            // 
            this.chkBanks.AutoSize = true;
            this.chkBanks.Checked = true;
            this.chkBanks.CheckState = CheckState.Checked;
            this.chkBanks.Location = new Point(12, 107);
            this.chkBanks.Name = "chkBanks";
            this.chkBanks.Size = new Size(137, 17);
            this.chkBanks.TabIndex = 9;
            this.chkBanks.Text = "Emulate Bank Changes";
            this.chkBanks.UseVisualStyleBackColor = true;
            // 
            // frmDisassemble
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(277, 165);
            this.Controls.Add(this.chkBanks);
            this.Controls.Add(this.chkRAM);
            this.Controls.Add(this.chkNop);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.nAddress);
            this.Controls.Add(this.rbAddress);
            this.Controls.Add(this.rbBranch);
            this.Controls.Add(this.nStart);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "frmDisassemble";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Disassemble";
            this.Load += new EventHandler(this.frmDisassemble_Load);
            this.KeyPress += new KeyPressEventHandler(this.frmDisassemble_KeyPress);
            ((ISupportInitialize)this.nStart).EndInit();
            ((ISupportInitialize)this.nAddress).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
