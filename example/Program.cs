/*
 * Reads a source file line by line, assembles each instruction with Assembler.CompileLine at a
 * running byte offset, and prints a listing of offset, source and hex bytes. Label lines record
 * the current offset in a list that is passed to each later CompileLine call. Results that
 * ErrorName recognises are printed as errors and do not advance the offset. With --disassemble, it
 * shows the dialog instead and prints the settings chosen there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GameBoy_Assembler_Plus;

/// <summary>
/// A caller of the library: assembles a source file in one pass, or shows the Disassemble dialog
/// and prints what it was given.
/// </summary>
class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Exactly one argument is required; anything else prints usage and exits with 1.
        if (args.Length != 1)
        {
            Console.WriteLine("usage: Example.exe FILE | --disassemble");
            return 1;
        }
        if (args[0] == "--disassemble")
        {
            Disassemble();
            return 0;
        }

        var assembler = new Assembler();
        var labels = new List<CodeLabel>();
        // Counts bytes emitted so far; labels take this value, and only successful lines advance
        // it.
        int offset = 0;
        foreach (string text in File.ReadAllLines(args[0]))
        {
            string line = text.Trim();
            if (line == "") continue;
            // Labels are added only as they are met, so a line that names a label defined further
            // down finds it missing from the list.
            if (line.EndsWith(":"))
            {
                // CompileLine lowercases its tokens, so the label is stored lowercased too.
                string name = line.Substring(0, line.Length - 1).ToLower();
                labels.Add(new CodeLabel { Label = name, Offset = offset, StartOffset = 0 });
                Console.WriteLine("{0:X4}  {1}", offset, line);
                continue;
            }
            byte[] bytes = assembler.CompileLine(line, labels, offset);
            string error = ErrorName(bytes);
            // An error line leaves the offset unchanged, so the next line is assembled at the same
            // address.
            if (error != null)
            {
                Console.WriteLine("{0:X4}    {1,-20} {2} error", offset, line, error);
                continue;
            }
            Console.WriteLine("{0:X4}    {1,-20} {2}", offset, line, BitConverter.ToString(bytes).Replace("-", " "));
            offset += bytes.Length;
        }
        return 0;
    }

    /// <summary>
    /// The error patterns start with A0 FF and are told apart by their length.
    /// </summary>
    static string ErrorName(byte[] bytes)
    {
        // An array of fewer than four bytes is never an error; a four-byte array starting A0 FF
        // reads as "syntax".
        if (bytes.Length < 4 || bytes[0] != 0xA0 || bytes[1] != 0xFF) return null;
        switch (bytes.Length)
        {
            case 4: return "syntax";
            case 5: return "opcode";
            case 7: return "label";
            case 8: return "out of scope";
            default: return null;
        }
    }

    static void Disassemble()
    {
        using (var dialog = new frmDisassemble())
        {
            // The designer leaves NumericUpDown's default maximum of 100.
            dialog.nStart.Maximum = 0xFFFF;
            // Raising both maximums lets any 16-bit address up to FFFF be entered.
            dialog.nAddress.Maximum = 0xFFFF;
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Disassemble cancelled");
                return;
            }
            // NumericUpDown.Value is a decimal, so it is cast to int before hex formatting.
            Console.WriteLine("Start address:        {0:X4}", (int)dialog.nStart.Value);
            Console.WriteLine("Mode:                 {0}", dialog.rbBranch.Checked ? "branch until call stack is empty" : "until address is reached");
            Console.WriteLine("Stop address:         {0:X4}", (int)dialog.nAddress.Value);
            Console.WriteLine("NOP break:            {0}", dialog.chkNop.Checked);
            Console.WriteLine("RAM-only procedures:  {0}", dialog.chkRAM.Checked);
            Console.WriteLine("Emulate bank changes: {0}", dialog.chkBanks.Checked);
        }
    }
}
