using System;
using System.Reflection;
using System.Windows.Forms;
using GameBoy_Assembler_Plus;
using Xunit;

public class DialogTests
{
    // Shows the dialog as a caller does and runs the action once it is on screen. A dialog that
    // the action leaves open is aborted after five seconds.
    static DialogResult ShowAndDo(Action<frmDisassemble> action)
    {
        using (var dialog = new frmDisassemble())
        using (var timeout = new Timer { Interval = 5000 })
        {
            timeout.Tick += (s, e) => dialog.DialogResult = DialogResult.Abort;
            dialog.Shown += (s, e) => { timeout.Start(); dialog.BeginInvoke(new Action(() => action(dialog))); };
            return dialog.ShowDialog();
        }
    }

    static void Click(Form dialog, string text)
    {
        foreach (Control c in dialog.Controls)
            if (c is Button && c.Text == text) ((Button)c).PerformClick();
    }

    // Delivers Enter to the start address box as the keyboard does, as a WM_CHAR message, so that
    // KeyPreview routes it to the form first. (SendKeys under Mono and Xvfb delivered nothing.)
    static void PressEnter(frmDisassemble dialog)
    {
        foreach (Control box in dialog.nStart.Controls)
        {
            if (!(box is TextBoxBase)) continue;
            box.Focus();
            var message = Message.Create(box.Handle, 0x0102, (IntPtr)'\r', IntPtr.Zero);
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { message });
        }
    }

    [Fact]
    public void DefaultsAreBranchModeWithNopBreakAndBanks()
    {
        using (var dialog = new frmDisassemble())
        {
            Assert.True(dialog.rbBranch.Checked);
            Assert.False(dialog.rbAddress.Checked);
            Assert.True(dialog.chkNop.Checked);
            Assert.False(dialog.chkRAM.Checked);
            Assert.True(dialog.chkBanks.Checked);
        }
    }

    [Fact]
    public void ChangingTheStopAddressSelectsAddressMode()
    {
        using (var dialog = new frmDisassemble())
        {
            dialog.nAddress.Maximum = 0xFFFF;
            dialog.nAddress.Value = 0x150;
            Assert.True(dialog.rbAddress.Checked);
            Assert.False(dialog.rbBranch.Checked);
        }
    }

    [Fact]
    public void OkAndEnterConfirmAndCancelCancels()
    {
        Assert.Equal(DialogResult.OK, ShowAndDo(d => Click(d, "OK")));
        Assert.Equal(DialogResult.Cancel, ShowAndDo(d => Click(d, "Cancel")));
        Assert.Equal(DialogResult.OK, ShowAndDo(PressEnter));
    }
}
