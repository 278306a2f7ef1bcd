/*
 * Compiles single source lines against a label list and a current offset, and compares the bytes,
 * as spaced hex pairs, with the expected output. Two helpers build that text and the label lists.
 * The jump tests trace how label offsets become absolute addresses or jr displacements. The error
 * test fixes the byte pattern returned for each kind of failure.
 */
using System;
using System.Collections.Generic;
using GameBoy_Assembler_Plus;
using Xunit;

public class AssemblerTests
{
    /// <summary>
    /// Shared empty list for lines that name no label; no test adds to it.
    /// </summary>
    static readonly List<CodeLabel> NoLabels = new List<CodeLabel>();

    static string Compile(string line, List<CodeLabel> labels, int offset)
    {
        // BitConverter.ToString joins bytes as "06-05", so swapping the dashes for spaces gives
        // the "06 05" form of the expected strings.
        return BitConverter.ToString(new Assembler().CompileLine(line, labels, offset)).Replace("-", " ");
    }

    /// <summary>
    /// Takes alternating name and offset arguments; an odd count throws IndexOutOfRangeException at
    /// nameOffset[i + 1], and a wrong type throws InvalidCastException.
    /// </summary>
    static List<CodeLabel> Labels(params object[] nameOffset)
    {
        var labels = new List<CodeLabel>();
        for (int i = 0; i < nameOffset.Length; i += 2)
            labels.Add(new CodeLabel { Label = (string)nameOffset[i], Offset = (int)nameOffset[i + 1] });
        return labels;
    }

    [Theory]
    [InlineData("ld b,05", "06 05")]
    [InlineData("ld a,(ff00+44)", "F0 44")]
    [InlineData("ld a,(ff00 + 44)", "F0 44")]
    [InlineData("LD HL,1234", "21 34 12")]
    [InlineData("xor a,b", "A8")]
    [InlineData("cp a,10", "FE 10")]
    [InlineData("bit 3,b", "CB 58")]
    [InlineData("ret nz", "C0")]
    [InlineData("srl b", "CB 38")]
    [InlineData("raw 01 02 03 04", "01 02 03 04")]
    public void AssemblesALineIntoItsBytes(string line, string bytes)
    {
        Assert.Equal(bytes, Compile(line, NoLabels, 0));
    }

    [Fact]
    public void HexDigitsThatNameARegisterNeedALeadingZero()
    {
        // A bare c is read as register C, giving the one-byte register load, while 0c is the
        // immediate 0x0C.
        Assert.Equal("41", Compile("ld b,c", NoLabels, 0));
        Assert.Equal("06 0C", Compile("ld b,0c", NoLabels, 0));
    }

    [Fact]
    public void JpAndCallToALabelWriteItsOffsetLittleEndian()
    {
        var labels = Labels("start", 0x0150, "wait", 0x2345);
        Assert.Equal("C3 50 01", Compile("jp start", labels, 0x200));
        Assert.Equal("CD 45 23", Compile("call wait", labels, 0x200));
        Assert.Equal("CA 50 01", Compile("jp z,start", labels, 0x200));
    }

    [Fact]
    public void JrToALabelGivesTheDisplacementFromTheNextInstruction()
    {
        // The line sits at 0x100 and jr is two bytes, so displacements count from 0x102: loop
        // gives -2, written FE, and ahead gives 0x110 - 0x102 = 0x0E.
        var labels = Labels("ahead", 0x110, "loop", 0x100);
        Assert.Equal("18 FE", Compile("jr loop", labels, 0x100));
        Assert.Equal("20 FE", Compile("jr nz,loop", labels, 0x100));
        Assert.Equal("18 0E", Compile("jr ahead", labels, 0x100));
        Assert.Equal("38 0E", Compile("jr c,ahead", labels, 0x100));
    }

    [Theory]
    [InlineData("push", "A0 FF 53 FF")]                       // syntax: missing operand
    [InlineData("bit 8,b", "A0 FF 53 FF")]                    // syntax: bit number past 7
    [InlineData("call twice ; go there now", "A0 FF 53 FF")]  // syntax: label defined twice
    [InlineData("mov a,b", "A0 FF 4F FF FF")]                 // opcode: unknown mnemonic
    [InlineData("push sp", "A0 FF 4F FF FF")]                 // opcode: operand fits no case
    [InlineData("jp nowhere", "A0 FF 4C FF FF FF FF")]        // label: not in the list
    [InlineData("jr far", "A0 FF 53 FF FF FF FF FF")]         // out of scope: 128 bytes ahead
    [InlineData("jr nz,behind", "A0 FF 53 FF FF FF FF FF")]   // out of scope: 129 bytes behind
    [InlineData("jr wayahead", "A0 FF 53 FF FF FF FF FF")]    // out of scope: 382 bytes ahead
    [InlineData("jr c,wayahead", "A0 FF 53 FF FF FF FF FF")]
    [InlineData("jr wayback", "A0 FF 53 FF FF FF FF FF")]     // out of scope: 258 bytes behind
    [InlineData("jr z,wayback", "A0 FF 53 FF FF FF FF FF")]
    public void ErrorsComeBackAsTheirPatterns(string line, string error)
    {
        // From 0x102, far is 128 ahead, past +127, and behind is 129 back, past -128; twice has
        // two offsets, which triggers the duplicate-label error.
        var labels = Labels("far", 0x182, "behind", 0x81, "wayahead", 0x280, "wayback", 0, "twice", 0, "twice", 1);
        Assert.Equal(error, Compile(line, labels, 0x100));
    }
}
