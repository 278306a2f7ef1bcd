/*
 * Turns one line of Game Boy assembly text into its machine-code bytes. CompileLine lowercases the
 * line, splits it into tokens and switches on the first token, the mnemonic. It then picks an
 * opcode from the operand tokens, reading hex numbers through GetByte and resolving jump and call
 * targets from the caller's label list. For relative jumps it also uses the line's own offset,
 * thisOffset. Bytes are written into a small GBFile buffer through the WriteOpcode overloads, and
 * the count written, BufferLocation, decides the outcome: zero becomes ERR_OPCODE, otherwise a
 * trimmed copy of the buffer is returned. Failures come back as one of the fixed error arrays
 * instead of an exception, and the class's fields are only read, so calls do not affect one
 * another.
 */
using System;
using System.Collections.Generic;
using GBHL;
using System.Globalization;

namespace GameBoy_Assembler_Plus
{
    /// <summary>
    /// One instance can compile any number of lines in any order. Each CompileLine call builds its
    /// own buffer, and label addresses and the line's offset come in as arguments rather than being
    /// stored here.
    /// </summary>
    public class Assembler
    {
        /// <summary>
        /// Separators for tokenizing a line. Parentheses and '+' are not separators, so "(hl)" or
        /// "(ff00+44)" stays one token. Empty entries are kept, so "ld a, b" splits into "ld", "a",
        /// "", "b", and the operand lands at an index the handlers do not read. Text after ';' or
        /// '/' becomes extra tokens, which most handlers ignore because they read only tokens[1]
        /// and tokens[2].
        /// </summary>
        char[] splits = new char[] { '\n', ',', ' ', '.', '/', ';', '{', '}', '\t' };

        /// <summary>
        /// Each error array is returned directly in place of instruction bytes, and the same
        /// instance is handed out on every failure of its kind. Their lengths are 4, 5, 7 and 8
        /// bytes, while every instruction built outside the raw case is 1 to 3 bytes long.
        /// </summary>
        byte[] ERR_SYNTAX = new byte[] { 0xA0, 0xFF, 0x53, 0xFF }; //finalize, SYNtax error
        byte[] ERR_OPCODE = new byte[] { 0xA0, 0xFF, 0x4F, 0xFF, 0xFF }; //finalize, OPCode error
        byte[] ERR_LABEL = new byte[] { 0xA0, 0xFF, 0x4C, 0xFF, 0xFF, 0xFF, 0xFF }; //finalize, Label error
        byte[] ERR_OUTOFSCOPE = new byte[] { 0xA0, 0xFF, 0x53, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }; //finalize, SCOPE error

        //Have to set thisOffset to the offset of this line of code in the file.
        public byte[] CompileLine(string s, List<CodeLabel> labels, int thisOffset)
        {
            // Three bytes is enough for the longest instruction built here: an opcode followed by
            // a 16-bit operand. CB-prefixed instructions and opcodes with an 8-bit operand use two
            // bytes. Only the raw case replaces this buffer with a larger one.
            GBFile g = new GBFile(new byte[3]);

            // Lowercasing makes mnemonics, registers and hex digits case-insensitive, and label
            // lookups compare against this lowercased text. s must not be null: ToLower runs
            // before the try block, so a null line throws to the caller instead of becoming
            // ERR_SYNTAX. A line with leading whitespace gets an empty first token and ends in the
            // default case as ERR_OPCODE.
            string[] tokens = s.ToLower().Split(splits);

            if (tokens.Length > 0)
            {
                // Handlers index tokens[1], tokens[2] and sometimes tokens[4] without checking the
                // count, and they call Substring with lengths taken from IndexOf. Too few
                // operands, or a missing ')', throw inside this block, and the catch turns any
                // such exception into ERR_SYNTAX. For example, "ld a" has no tokens[2].
                try
                {
                    // i holds a parsed hex operand, or -1 when the token is not hex. offset holds
                    // a label address or jr displacement, and either holds a bit number or a reset
                    // vector.
                    int i;

                    int offset;
                    int either;

                    // Each case either returns an error array at once or writes bytes and breaks.
                    // A case that breaks without writing anything, such as "swap x", is turned
                    // into ERR_OPCODE by the BufferLocation check after the try.
                    switch (tokens[0])
                    {
                        #region LD group
                        // The ld branches are tried in order, and that order matters. A register
                        // letter a to f is also valid hex, so the immediate test comes first with
                        // an exception for those letters. The (ff00+c) forms must come before
                        // (ff00+n), and those before the general (nn) form, because each later
                        // pattern also matches the earlier text and would produce a different
                        // opcode.
                        case "ld":
                            // The first group handles an 8-bit destination: a register, or the
                            // memory forms (hl), (de) and (bc). Register pairs, sp, and the
                            // (ff00+...) and (nn) destinations fall to the else-if chain further
                            // down.
                            if (IsSingleRegister(tokens[1]) || tokens[1] == "(hl)" || tokens[1] == "(de)" || tokens[1] == "(bc)")
                            {
                                i = GetByte(tokens[2]);
                                // The letters a to f parse as hex 10 to 15, so a value in that
                                // range counts as an immediate only when written with a leading
                                // zero. For example, "ld a,5" gives 3E 05 and "ld a,10" gives 3E
                                // 10 (0x10 is 16). "ld a,0c" gives 3E 0C, while "ld b,c" parses 12
                                // with no leading zero and drops to the register-to-register
                                // branch, giving 0x41.
                                if (i != -1 && (i > 15 || tokens[2].StartsWith("0") || i < 10))
                                {
                                    // Only the eight destinations listed have an immediate form.
                                    // When the destination is (de) or (bc), nothing is written
                                    // here, the rest of the chain is skipped because this branch
                                    // was taken, and the line ends as ERR_OPCODE at the final
                                    // buffer check.
                                    switch (tokens[1])
                                    {
                                        case "a": WriteOpcode(ref g, 0x3E, i); break;
                                        case "b": WriteOpcode(ref g, 0x06, i); break;
                                        case "c": WriteOpcode(ref g, 0x0E, i); break;
                                        case "d": WriteOpcode(ref g, 0x16, i); break;
                                        case "e": WriteOpcode(ref g, 0x1E, i); break;
                                        case "h": WriteOpcode(ref g, 0x26, i); break;
                                        case "l": WriteOpcode(ref g, 0x2E, i); break;
                                        case "(hl)": WriteOpcode(ref g, 0x36, i); break;
                                    }
                                    // Leaves the ld case once an immediate form has been written.
                                    // Without a write, control also leaves this if-else chain and
                                    // reaches the same break further down.
                                    if (g.BufferLocation > 0) break;
                                }
                                else if ((IsSingleRegister(tokens[2]) && IsSingleRegister(tokens[1])) || (tokens[2] == "(hl)" && IsSingleRegister(tokens[1])) || tokens[1] == "a" && (tokens[2] == "(bc)" || tokens[2] == "(de)"))
                                {
                                    // The register-to-register encoding is 0x40 + 8 * destination
                                    // + source, with source codes b=0, c=1, d=2, e=3, h=4, l=5,
                                    // (hl)=6, a=7. For example, "ld d,e" is 0x40 + 8*2 + 3 = 0x53.
                                    // The a destination also accepts (bc) and (de), which use 0x0A
                                    // and 0x1A.
                                    switch (tokens[1])
                                    {
                                        case "a":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x7F); break;
                                                case "b": WriteOpcode(ref g, 0x78); break;
                                                case "c": WriteOpcode(ref g, 0x79); break;
                                                case "d": WriteOpcode(ref g, 0x7A); break;
                                                case "e": WriteOpcode(ref g, 0x7B); break;
                                                case "h": WriteOpcode(ref g, 0x7C); break;
                                                case "l": WriteOpcode(ref g, 0x7D); break;
                                                case "(hl)": WriteOpcode(ref g, 0x7E); break;
                                                case "(bc)": WriteOpcode(ref g, 0x0A); break;
                                                case "(de)": WriteOpcode(ref g, 0x1A); break;
                                            }
                                            break;

                                        case "b":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x47); break;
                                                case "b": WriteOpcode(ref g, 0x40); break;
                                                case "c": WriteOpcode(ref g, 0x41); break;
                                                case "d": WriteOpcode(ref g, 0x42); break;
                                                case "e": WriteOpcode(ref g, 0x43); break;
                                                case "h": WriteOpcode(ref g, 0x44); break;
                                                case "l": WriteOpcode(ref g, 0x45); break;
                                                case "(hl)": WriteOpcode(ref g, 0x46); break;
                                                // IsSingleRegister also accepts "f", and the else-if
                                                // test lets it through as a source, so "ld b,f"
                                                // reaches this default and returns ERR_OPCODE. In
                                                // the a destination switch the same operand writes
                                                // nothing and ends as ERR_OPCODE at the final check.
                                                default: return ERR_OPCODE;
                                            }
                                            break;

                                        case "c":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x4F); break;
                                                case "b": WriteOpcode(ref g, 0x48); break;
                                                case "c": WriteOpcode(ref g, 0x49); break;
                                                case "d": WriteOpcode(ref g, 0x4A); break;
                                                case "e": WriteOpcode(ref g, 0x4B); break;
                                                case "h": WriteOpcode(ref g, 0x4C); break;
                                                case "l": WriteOpcode(ref g, 0x4D); break;
                                                case "(hl)": WriteOpcode(ref g, 0x4E); break;
                                                default: return ERR_OPCODE;
                                            }
                                            break;

                                        case "d":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x57); break;
                                                case "b": WriteOpcode(ref g, 0x50); break;
                                                case "c": WriteOpcode(ref g, 0x51); break;
                                                case "d": WriteOpcode(ref g, 0x52); break;
                                                case "e": WriteOpcode(ref g, 0x53); break;
                                                case "h": WriteOpcode(ref g, 0x54); break;
                                                case "l": WriteOpcode(ref g, 0x55); break;
                                                case "(hl)": WriteOpcode(ref g, 0x56); break;
                                                default: return ERR_OPCODE;
                                            }
                                            break;

                                        case "e":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x5F); break;
                                                case "b": WriteOpcode(ref g, 0x58); break;
                                                case "c": WriteOpcode(ref g, 0x59); break;
                                                case "d": WriteOpcode(ref g, 0x5A); break;
                                                case "e": WriteOpcode(ref g, 0x5B); break;
                                                case "h": WriteOpcode(ref g, 0x5C); break;
                                                case "l": WriteOpcode(ref g, 0x5D); break;
                                                case "(hl)": WriteOpcode(ref g, 0x5E); break;
                                                default: return ERR_OPCODE;
                                            }
                                            break;

                                        case "h":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x67); break;
                                                case "b": WriteOpcode(ref g, 0x60); break;
                                                case "c": WriteOpcode(ref g, 0x61); break;
                                                case "d": WriteOpcode(ref g, 0x62); break;
                                                case "e": WriteOpcode(ref g, 0x63); break;
                                                case "h": WriteOpcode(ref g, 0x64); break;
                                                case "l": WriteOpcode(ref g, 0x65); break;
                                                case "(hl)": WriteOpcode(ref g, 0x66); break;
                                                default: return ERR_OPCODE;
                                            }
                                            break;

                                        case "l":
                                            switch (tokens[2])
                                            {
                                                case "a": WriteOpcode(ref g, 0x6F); break;
                                                case "b": WriteOpcode(ref g, 0x68); break;
                                                case "c": WriteOpcode(ref g, 0x69); break;
                                                case "d": WriteOpcode(ref g, 0x6A); break;
                                                case "e": WriteOpcode(ref g, 0x6B); break;
                                                case "h": WriteOpcode(ref g, 0x6C); break;
                                                case "l": WriteOpcode(ref g, 0x6D); break;
                                                case "(hl)": WriteOpcode(ref g, 0x6E); break;
                                                default: return ERR_OPCODE;
                                            }
                                            break;
                                    }
                                }
                                else if (s.ToLower().StartsWith("ld a,(ff00+c)"))
                                {
                                    // The (ff00+c) forms must be tested before "ld a,(ff00+":
                                    // otherwise Substring would extract "c", GetByte would read it
                                    // as 12, and the line would encode as F0 0C instead of the
                                    // single byte F2. Both the spaced and unspaced spellings are
                                    // accepted, but only as the exact text at the start of the
                                    // line.
                                    WriteOpcode(ref g, 0xF2);
                                }
                                else if (s.ToLower().StartsWith("ld a,(ff00 + c)"))
                                {
                                    WriteOpcode(ref g, 0xF2);
                                }
                                else if (s.ToLower().StartsWith("ld a,(ff00+"))
                                {
                                    // "(ff00+" is six characters, so the substring runs from index
                                    // 6 up to ')'. For "ld a,(ff00+44)", tokens[2] is "(ff00+44)",
                                    // the ')' is at index 8, and the extracted text is "44",
                                    // giving F0 44. A value wider than a byte is cut to its low 8
                                    // bits by the cast in WriteOpcode.
                                    i = GetByte(tokens[2].Substring(6, tokens[2].IndexOf(')') - 6));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xF0, i);
                                }
                                else if (s.ToLower().StartsWith("ld a,(ff00 + "))
                                {
                                    // Spaces split the spaced form into several tokens, so it
                                    // reads from the original line instead. "ld a,(ff00 + " is 13
                                    // characters long. For "ld a,(ff00 + 44)" the text between
                                    // index 13 and the first ')' is "44", giving F0 44. GetByte
                                    // accepts surrounding white space, but any other extra
                                    // characters make it return -1 and the line ERR_SYNTAX.
                                    i = GetByte(s.Substring(13, s.IndexOf(')') - 13));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xF0, i);
                                }
                                else if (tokens[1] == "a" && tokens[2].StartsWith("(") && tokens[2].EndsWith(")"))
                                {
                                    // A load from an absolute address reads the hex between the
                                    // parentheses. For example, "ld a,(c000)" gives FA 00 C0: the
                                    // low byte comes first and the high byte second, which the
                                    // byte cast in WriteOpcode takes from i >> 8.
                                    i = GetByte(tokens[2].Substring(1, tokens[2].IndexOf(')') - 1));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xFA, i & 0xFF, i >> 8);
                                }
                                else if (tokens[1] == "(hl)" && IsSingleRegister(tokens[2]))
                                {
                                    // Reached for "(hl)" with a register source, because register
                                    // letters failed the immediate test above. For example, "ld
                                    // (hl),b" parses "b" as 11, is not an immediate, and encodes
                                    // here as 0x70. "ld (hl),f" passes IsSingleRegister but has no
                                    // encoding, so it returns ERR_OPCODE.
                                    switch (tokens[2])
                                    {
                                        case "a": WriteOpcode(ref g, 0x77); break;
                                        case "b": WriteOpcode(ref g, 0x70); break;
                                        case "c": WriteOpcode(ref g, 0x71); break;
                                        case "d": WriteOpcode(ref g, 0x72); break;
                                        case "e": WriteOpcode(ref g, 0x73); break;
                                        case "h": WriteOpcode(ref g, 0x74); break;
                                        case "l": WriteOpcode(ref g, 0x75); break;
                                        default: return ERR_OPCODE;
                                    }
                                }
                                else if (tokens[1] == "(bc)" && tokens[2] == "a")
                                {
                                    // Storing a into (bc) or (de) reaches these branches because
                                    // "a" parses as 10 and so fails the immediate test at the top
                                    // of this group.
                                    WriteOpcode(ref g, 0x02);
                                }
                                else if (tokens[1] == "(de)" && tokens[2] == "a")
                                {
                                    WriteOpcode(ref g, 0x12);
                                }
                                else
                                {
                                    return ERR_OPCODE;
                                }
                            }
                            else if (IsRegisterPair(tokens[1]) || tokens[1] == "sp")
                            {
                                // "ld sp,hl" is the one register-pair load without an immediate,
                                // so it is written and the case exits before the immediate parsing
                                // below would fail on "hl".
                                if (tokens[1] == "sp" && tokens[2] == "hl")
                                {
                                    WriteOpcode(ref g, 0xF9);
                                    break;
                                }
                                // For "ld hl,sp+05" the third token is "sp+05", and Substring(3)
                                // leaves "05", giving F8 05. The displacement is one byte, and i &
                                // 0xFF keeps only its low 8 bits.
                                if (s.ToLower().StartsWith("ld hl,sp+"))
                                {
                                    i = GetByte(tokens[2].Substring(3));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xF8, i & 0xFF);
                                    break;
                                }
                                if (s.ToLower().StartsWith("ld hl,sp + "))
                                {
                                    // "ld hl,sp + " is 11 characters, so the rest of the original
                                    // line is parsed as the number. For "ld hl,sp + 05" that is
                                    // "05". Anything after the number, such as a trailing comment,
                                    // makes GetByte return -1 and the line ERR_SYNTAX.
                                    i = GetByte(s.Substring(11));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xF8, i & 0xFF);
                                    break;
                                }
                                // A 16-bit immediate is written low byte first. For example, "ld
                                // bc,1234" gives 01 34 12. A value wider than 16 bits keeps only
                                // its low 16 bits because of the masks.
                                i = GetByte(tokens[2]);
                                if (i == -1)
                                    return ERR_SYNTAX;
                                // IsRegisterPair accepts "af", but af has no immediate load. "ld
                                // af,1234" parses, matches no case here, writes nothing, and ends
                                // as ERR_OPCODE at the final buffer check.
                                switch (tokens[1])
                                {
                                    case "bc": WriteOpcode(ref g, 0x01, i & 0xFF, (i >> 8) & 0xFF); break;
                                    case "de": WriteOpcode(ref g, 0x11, i & 0xFF, (i >> 8) & 0xFF); break;
                                    case "hl": WriteOpcode(ref g, 0x21, i & 0xFF, (i >> 8) & 0xFF); break;
                                    case "sp": WriteOpcode(ref g, 0x31, i & 0xFF, (i >> 8) & 0xFF); break;
                                }
                            }
                            else if (s.ToLower().StartsWith("ld (ff00+c),a"))
                            {
                                // These store forms are checked before "ld (ff00+" for the same
                                // reason as the loads: the generic parse would extract "c" and
                                // produce E0 0C instead of E2.
                                WriteOpcode(ref g, 0xE2);
                            }
                            else if (s.ToLower().StartsWith("ld (ff00 + c),a"))
                            {
                                WriteOpcode(ref g, 0xE2);
                            }
                            else if (s.ToLower().StartsWith("ld (ff00+"))
                            {
                                // Same extraction as the load form, taken from tokens[1]. "ld
                                // (ff00+44),a" gives E0 44. Any source other than a returns
                                // ERR_OPCODE, but only after the address has parsed; a bad address
                                // returns ERR_SYNTAX first.
                                i = GetByte(tokens[1].Substring(6, tokens[1].IndexOf(')') - 6));
                                if (i == -1)
                                    return ERR_SYNTAX;
                                if (tokens[2] != "a")
                                    return ERR_OPCODE;
                                WriteOpcode(ref g, 0xE0, i);
                            }
                            else if (s.ToLower().StartsWith("ld (ff00 + "))
                            {
                                // "ld (ff00 + " is 11 characters long, and the value is read from
                                // there up to the first ')' in the original line. Spaces split the
                                // line into "ld", "(ff00", "+", "44),", and then the source, so
                                // the source register is checked as tokens[4].
                                i = GetByte(s.Substring(11, s.IndexOf(')') - 11));
                                if (i == -1)
                                    return ERR_SYNTAX;
                                if (tokens[4] != "a")
                                    return ERR_OPCODE;
                                WriteOpcode(ref g, 0xE0, i);
                            }
                            else if (tokens[1].StartsWith("(") && tokens[1].EndsWith(")"))
                            {
                                if (tokens[2] == "a")
                                {
                                    // A store of a to an absolute address. For example, "ld
                                    // (c000),a" gives EA 00 C0, low byte first.
                                    i = GetByte(tokens[1].Substring(1, tokens[1].IndexOf(')') - 1));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    WriteOpcode(ref g, 0xEA, i & 0xFF, i >> 8);
                                }
                                else if (tokens[2] == "sp")
                                {
                                    i = GetByte(tokens[1].Substring(1, tokens[1].IndexOf(')') - 1));
                                    if (i == -1)
                                        return ERR_SYNTAX;
                                    // Stores sp at an absolute address. For example, "ld
                                    // (c100),sp" gives 08 00 C1. The high byte is not masked here,
                                    // but the byte cast in WriteOpcode keeps only bits 8 to 15 of
                                    // i.
                                    WriteOpcode(ref g, 0x08, i & 0xFF, i >> 8);
                                }
                                else
                                {
                                    return ERR_OPCODE;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;

                        case "ldi":
                            // ldi and ldd take a only with (hl) as the other operand, in either
                            // direction. Any other pair returns ERR_OPCODE, and a missing operand
                            // throws and becomes ERR_SYNTAX.
                            if (tokens[1] == "a" && tokens[2] == "(hl)")
                            {
                                WriteOpcode(ref g, 0x2A);
                            }
                            else if (tokens[1] == "(hl)" && tokens[2] == "a")
                            {
                                WriteOpcode(ref g, 0x22);
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;

                        case "ldd":
                            if (tokens[1] == "a" && tokens[2] == "(hl)")
                            {
                                WriteOpcode(ref g, 0x3A);
                            }
                            else if (tokens[1] == "(hl)" && tokens[2] == "a")
                            {
                                WriteOpcode(ref g, 0x32);
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        #endregion
                        #region 16 bit load group
                        case "push":
                            // The opcode is 0xC5 + 0x10 * pair, with bc=0, de=1, hl=2, af=3, so
                            // "push de" is 0xD5. sp is not a pair for IsRegisterPair, so "push sp"
                            // returns ERR_OPCODE.
                            if (IsRegisterPair(tokens[1]))
                            {
                                if (tokens[1] == "af") WriteOpcode(ref g, 0xF5);
                                else if (tokens[1] == "bc") WriteOpcode(ref g, 0xC5);
                                else if (tokens[1] == "de") WriteOpcode(ref g, 0xD5);
                                else if (tokens[1] == "hl") WriteOpcode(ref g, 0xE5);
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;

                        case "pop":
                            // pop follows push with a base of 0xC1 instead of 0xC5, so "pop af" is
                            // 0xF1. A missing operand throws on tokens[1] and becomes ERR_SYNTAX.
                            if (IsRegisterPair(tokens[1]))
                            {
                                if (tokens[1] == "af") WriteOpcode(ref g, 0xF1);
                                else if (tokens[1] == "bc") WriteOpcode(ref g, 0xC1);
                                else if (tokens[1] == "de") WriteOpcode(ref g, 0xD1);
                                else if (tokens[1] == "hl") WriteOpcode(ref g, 0xE1);
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        #endregion
                        #region 8 bit arithmetic and logical group
                        case "add":
                            // add takes three destination forms: a (8-bit), hl (16-bit pair
                            // source) and sp (signed byte). All other destinations return
                            // ERR_OPCODE. Unlike ld, register names are matched before any hex
                            // parse, so "add a,b" is 0x80 without a leading zero, while "add a,0b"
                            // gives C6 0B.
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0x87); break;
                                    case "b": WriteOpcode(ref g, 0x80); break;
                                    case "c": WriteOpcode(ref g, 0x81); break;
                                    case "d": WriteOpcode(ref g, 0x82); break;
                                    case "e": WriteOpcode(ref g, 0x83); break;
                                    case "h": WriteOpcode(ref g, 0x84); break;
                                    case "l": WriteOpcode(ref g, 0x85); break;
                                    case "(hl)": WriteOpcode(ref g, 0x86); break;
                                    default:
                                        // Any source that is not a register name is read as an
                                        // 8-bit immediate. For example, "add a,10" gives C6 10. A
                                        // value wider than a byte is masked to its low 8 bits, so
                                        // "add a,1ff" gives C6 FF. A non-hex source returns
                                        // ERR_SYNTAX.
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xC6, i & 0xFF);
                                        break;
                                }
                            }
                            else if (tokens[1] == "hl")
                            {
                                // 16-bit add into hl uses 0x09 + 0x10 * pair (bc=0, de=1, hl=2,
                                // sp=3), so "add hl,hl" is 0x29. af is not accepted and returns
                                // ERR_OPCODE.
                                switch (tokens[2])
                                {
                                    case "bc": WriteOpcode(ref g, 0x09); break;
                                    case "de": WriteOpcode(ref g, 0x19); break;
                                    case "hl": WriteOpcode(ref g, 0x29); break;
                                    case "sp": WriteOpcode(ref g, 0x39); break;
                                    default: return ERR_OPCODE;
                                }
                            }
                            else if (tokens[1] == "sp")
                            {
                                // The operand is written as one byte. A two's complement value
                                // such as fe gives E8 FE, which the CPU applies as -2. Wider
                                // values are masked to 8 bits.
                                i = GetByte(tokens[2]);
                                if (i == -1)
                                    return ERR_SYNTAX;
                                WriteOpcode(ref g, 0xE8, i & 0xFF);
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;

                        case "adc":
                            // adc, sub, sbc, and, or, xor and cp share one layout: the register
                            // form is base + source code (b=0 through l=5, (hl)=6, a=7), and the
                            // immediate form is a separate opcode followed by the byte. Each of
                            // them requires "a" as the first operand, so "sub b" is rejected as
                            // ERR_OPCODE instead of being read as a one-operand form.
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0x8F); break;
                                    case "b": WriteOpcode(ref g, 0x88); break;
                                    case "c": WriteOpcode(ref g, 0x89); break;
                                    case "d": WriteOpcode(ref g, 0x8A); break;
                                    case "e": WriteOpcode(ref g, 0x8B); break;
                                    case "h": WriteOpcode(ref g, 0x8C); break;
                                    case "l": WriteOpcode(ref g, 0x8D); break;
                                    case "(hl)": WriteOpcode(ref g, 0x8E); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xCE, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;

                        case "sub":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0x97); break;
                                    case "b": WriteOpcode(ref g, 0x90); break;
                                    case "c": WriteOpcode(ref g, 0x91); break;
                                    case "d": WriteOpcode(ref g, 0x92); break;
                                    case "e": WriteOpcode(ref g, 0x93); break;
                                    case "h": WriteOpcode(ref g, 0x94); break;
                                    case "l": WriteOpcode(ref g, 0x95); break;
                                    case "(hl)": WriteOpcode(ref g, 0x96); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xD6, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        case "sbc":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0x9F); break;
                                    case "b": WriteOpcode(ref g, 0x98); break;
                                    case "c": WriteOpcode(ref g, 0x99); break;
                                    case "d": WriteOpcode(ref g, 0x9A); break;
                                    case "e": WriteOpcode(ref g, 0x9B); break;
                                    case "h": WriteOpcode(ref g, 0x9C); break;
                                    case "l": WriteOpcode(ref g, 0x9D); break;
                                    case "(hl)": WriteOpcode(ref g, 0x9E); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xDE, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        case "and":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0xA7); break;
                                    case "b": WriteOpcode(ref g, 0xA0); break;
                                    case "c": WriteOpcode(ref g, 0xA1); break;
                                    case "d": WriteOpcode(ref g, 0xA2); break;
                                    case "e": WriteOpcode(ref g, 0xA3); break;
                                    case "h": WriteOpcode(ref g, 0xA4); break;
                                    case "l": WriteOpcode(ref g, 0xA5); break;
                                    case "(hl)": WriteOpcode(ref g, 0xA6); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xE6, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        case "or":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0xB7); break;
                                    case "b": WriteOpcode(ref g, 0xB0); break;
                                    case "c": WriteOpcode(ref g, 0xB1); break;
                                    case "d": WriteOpcode(ref g, 0xB2); break;
                                    case "e": WriteOpcode(ref g, 0xB3); break;
                                    case "h": WriteOpcode(ref g, 0xB4); break;
                                    case "l": WriteOpcode(ref g, 0xB5); break;
                                    case "(hl)": WriteOpcode(ref g, 0xB6); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xF6, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        case "xor":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0xAF); break;
                                    case "b": WriteOpcode(ref g, 0xA8); break;
                                    case "c": WriteOpcode(ref g, 0xA9); break;
                                    case "d": WriteOpcode(ref g, 0xAA); break;
                                    case "e": WriteOpcode(ref g, 0xAB); break;
                                    case "h": WriteOpcode(ref g, 0xAC); break;
                                    case "l": WriteOpcode(ref g, 0xAD); break;
                                    case "(hl)": WriteOpcode(ref g, 0xAE); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xEE, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        case "cp":
                            if (tokens[1] == "a")
                            {
                                switch (tokens[2])
                                {
                                    case "a": WriteOpcode(ref g, 0xBF); break;
                                    case "b": WriteOpcode(ref g, 0xB8); break;
                                    case "c": WriteOpcode(ref g, 0xB9); break;
                                    case "d": WriteOpcode(ref g, 0xBA); break;
                                    case "e": WriteOpcode(ref g, 0xBB); break;
                                    case "h": WriteOpcode(ref g, 0xBC); break;
                                    case "l": WriteOpcode(ref g, 0xBD); break;
                                    case "(hl)": WriteOpcode(ref g, 0xBE); break;
                                    default:
                                        i = GetByte(tokens[2]);
                                        if (i == -1)
                                            return ERR_SYNTAX;
                                        WriteOpcode(ref g, 0xFE, i & 0xFF);
                                        break;
                                }
                            }
                            else
                            {
                                return ERR_OPCODE;
                            }
                            break;
                        // Single registers step by 8 from 0x04 (b=0x04, c=0x0C and so on up to
                        // a=0x3C), and register pairs step by 0x10 from 0x03. For example, "inc
                        // de" is 0x13. af and f match no case and return ERR_OPCODE.
                        case "inc":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0x3C); break;
                                case "b": WriteOpcode(ref g, 0x04); break;
                                case "c": WriteOpcode(ref g, 0x0C); break;
                                case "d": WriteOpcode(ref g, 0x14); break;
                                case "e": WriteOpcode(ref g, 0x1C); break;
                                case "h": WriteOpcode(ref g, 0x24); break;
                                case "l": WriteOpcode(ref g, 0x2C); break;
                                case "(hl)": WriteOpcode(ref g, 0x34); break;
                                case "bc": WriteOpcode(ref g, 0x03); break;
                                case "de": WriteOpcode(ref g, 0x13); break;
                                case "hl": WriteOpcode(ref g, 0x23); break;
                                case "sp": WriteOpcode(ref g, 0x33); break;
                                default: return ERR_OPCODE;
                            }
                            break;
                        case "dec":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0x3D); break;
                                case "b": WriteOpcode(ref g, 0x05); break;
                                case "c": WriteOpcode(ref g, 0x0D); break;
                                case "d": WriteOpcode(ref g, 0x15); break;
                                case "e": WriteOpcode(ref g, 0x1D); break;
                                case "h": WriteOpcode(ref g, 0x25); break;
                                case "l": WriteOpcode(ref g, 0x2D); break;
                                case "(hl)": WriteOpcode(ref g, 0x35); break;
                                case "bc": WriteOpcode(ref g, 0x0B); break;
                                case "de": WriteOpcode(ref g, 0x1B); break;
                                case "hl": WriteOpcode(ref g, 0x2B); break;
                                case "sp": WriteOpcode(ref g, 0x3B); break;
                                default: return ERR_OPCODE;
                            }
                            break;
                        #endregion
                        #region miscellaneous instructions
                        case "swap":
                            // All CB-prefixed cases write the prefix byte and then a second byte
                            // of group base + register code, so "swap c" is CB 31. An unknown
                            // operand writes nothing and ends as ERR_OPCODE; in this case no
                            // default returns earlier.
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x37); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x30); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x31); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x32); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x33); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x34); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x35); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x36); break;
                            }
                            break;
                        case "daa":
                            WriteOpcode(ref g, 0x27);
                            break;
                        case "cpl":
                            WriteOpcode(ref g, 0x2F);
                            break;
                        case "ccf":
                            WriteOpcode(ref g, 0x3F);
                            break;
                        case "scf":
                            WriteOpcode(ref g, 0x37);
                            break;
                        case "nop":
                            WriteOpcode(ref g, 0x00);
                            break;
                        case "halt":
                            WriteOpcode(ref g, 0x76);
                            break;
                        // stop is written as two bytes, 10 00, while the other no-operand
                        // instructions in this region are one byte each.
                        case "stop":
                            WriteOpcode(ref g, 0x10, 0x00);
                            break;
                        case "di":
                            WriteOpcode(ref g, 0xF3);
                            break;
                        case "ei":
                            WriteOpcode(ref g, 0xFB);
                            break;
                        #endregion
                        #region 8 bit rotations and shifts
                        // The four a-only rotates are single bytes. The operand forms that follow
                        // use the CB prefix, and "rlc a" gives CB 07, two bytes instead of one.
                        case "rlca":
                            WriteOpcode(ref g, 0x07);
                            break;
                        case "rla":
                            WriteOpcode(ref g, 0x17);
                            break;
                        case "rrca":
                            WriteOpcode(ref g, 0x0F);
                            break;
                        case "rra":
                            WriteOpcode(ref g, 0x1F);
                            break;
                        case "rlc":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x07); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x00); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x01); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x02); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x03); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x04); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x05); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x06); break;
                            }
                            break;
                        case "rl":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x17); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x10); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x11); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x12); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x13); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x14); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x15); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x16); break;
                            }
                            break;
                        case "rrc":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x0F); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x08); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x09); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x0A); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x0B); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x0C); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x0D); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x0E); break;
                            }
                            break;
                        case "rr":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x1F); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x18); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x19); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x1A); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x1B); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x1C); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x1D); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x1E); break;
                            }
                            break;
                        case "sla":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x27); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x20); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x21); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x22); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x23); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x24); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x25); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x26); break;
                            }
                            break;
                        case "sra":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x2F); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x28); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x29); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x2A); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x2B); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x2C); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x2D); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x2E); break;
                            }
                            break;
                        case "srl":
                            switch (tokens[1])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x3F); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x38); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x39); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x3A); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x3B); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x3C); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x3D); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x3E); break;
                            }
                            break;
                        #endregion
                        #region bit opcodes
                        case "bit":
                            // The bit number is read as hex, so only 0 to 7 are accepted. A
                            // non-hex token gives -1 and fails the same test, returning ERR_SYNTAX
                            // instead of ERR_OPCODE.
                            either = GetByte(tokens[1]);
                            if (either < 0 || either > 7) return ERR_SYNTAX;
                            // Each bit number moves the second byte up by 8. For example, "bit
                            // 3,b" is CB (0x40 + 24) = CB 58, and "bit 7,(hl)" is CB 7E. An
                            // unknown register writes nothing and ends as ERR_OPCODE.
                            either *= 8;
                            switch (tokens[2])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x47 + either); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x40 + either); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x41 + either); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x42 + either); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x43 + either); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x44 + either); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x45 + either); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x46 + either); break;
                            }
                            break;
                        // Same layout as bit with base 0xC0. For example, "set 2,a" is CB (0xC7 +
                        // 16) = CB D7.
                        case "set":
                            either = GetByte(tokens[1]);
                            if (either < 0 || either > 7) return ERR_SYNTAX;
                            either *= 8;
                            switch (tokens[2])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0xC7 + either); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0xC0 + either); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0xC1 + either); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0xC2 + either); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0xC3 + either); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0xC4 + either); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0xC5 + either); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0xC6 + either); break;
                            }
                            break;
                        // Same layout with base 0x80. For example, "res 0,c" is CB 81 and "res
                        // 7,a" is CB BF.
                        case "res":
                            either = GetByte(tokens[1]);
                            if (either < 0 || either > 7) return ERR_SYNTAX;
                            either *= 8;
                            switch (tokens[2])
                            {
                                case "a": WriteOpcode(ref g, 0xCB, 0x87 + either); break;
                                case "b": WriteOpcode(ref g, 0xCB, 0x80 + either); break;
                                case "c": WriteOpcode(ref g, 0xCB, 0x81 + either); break;
                                case "d": WriteOpcode(ref g, 0xCB, 0x82 + either); break;
                                case "e": WriteOpcode(ref g, 0xCB, 0x83 + either); break;
                                case "h": WriteOpcode(ref g, 0xCB, 0x84 + either); break;
                                case "l": WriteOpcode(ref g, 0xCB, 0x85 + either); break;
                                case "(hl)": WriteOpcode(ref g, 0xCB, 0x86 + either); break;
                            }
                            break;
                        #endregion
                        #region jump group
                        case "jp":
                            // "jp hl" is tested first because "hl" is not hex and would otherwise
                            // be looked up as a label name.
                            if (tokens[1] == "hl")
                            {
                                WriteOpcode(ref g, 0xE9);
                            }
                            else if (tokens[1] != "nz" && tokens[1] != "z" && tokens[1] != "nc" && tokens[1] != "c")
                            {
                                // An empty operand comes from a double space or trailing separator
                                // after "jp", and is rejected before the label lookup. "jp" alone
                                // has no tokens[1] and throws instead, which also gives
                                // ERR_SYNTAX.
                                if (tokens[1] == "") return ERR_SYNTAX;
                                // An operand that parses as hex is taken as the address, and only
                                // a non-hex operand is looked up as a label. A label whose name is
                                // also valid hex, such as "beef", is used as address 0xBEEF.
                                i = GetByte(tokens[1]);
                                if (i == -1)
                                {
                                    string stoken = tokens[1];
                                    // The first label whose name equals the lowercased token is
                                    // used, and its Offset is written as an absolute 16-bit
                                    // address, low byte first. For example, a label at 0x0150
                                    // gives C3 50 01. Label names stored with uppercase letters
                                    // never match, because the token was lowercased.
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == stoken)
                                        {
                                            offset = l.Offset;
                                            WriteOpcode(ref g, 0xC3, offset & 0xFF, (offset >> 8) & 0xFF);
                                            break;
                                        }
                                    }
                                    // Nothing was written only when no label matched, since a
                                    // match always writes three bytes before breaking out of the
                                    // loop.
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    WriteOpcode(ref g, 0xC3, i & 0xFF, (i >> 8) & 0xFF);
                                }
                            }
                            else
                            {
                                // Here tokens[1] is a condition, so "c" means the carry condition,
                                // not register c. The target in tokens[2] follows the same
                                // hex-then-label rule as the unconditional form.
                                if (tokens[2] == "") return ERR_SYNTAX;
                                i = GetByte(tokens[2]);
                                // The condition picks the opcode: nz 0xC2, z 0xCA, nc 0xD2, c
                                // 0xDA. nz is the starting value because it is the only condition
                                // not tested below.
                                byte opcode = 0xC2;
                                if (tokens[1] == "z") opcode = 0xCA;
                                else if (tokens[1] == "nc") opcode = 0xD2;
                                else if (tokens[1] == "c") opcode = 0xDA;


                                if (i == -1)
                                {
                                    string stoken = tokens[2];
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == stoken)
                                        {
                                            offset = l.Offset;
                                            WriteOpcode(ref g, opcode, offset & 0xFF, (offset >> 8) & 0xFF);
                                            break;
                                        }
                                    }
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    WriteOpcode(ref g, opcode, i & 0xFF, (i >> 8) & 0xFF);
                                }
                            }
                            break;
                        // jr writes a signed one-byte displacement instead of an address. A hex
                        // operand is taken as that displacement itself, while a label is turned
                        // into one relative to thisOffset. thisOffset must therefore be this
                        // instruction's own address in the same numbering as the labels' Offset
                        // values.
                        case "jr":
                            if (tokens[1] != "nz" && tokens[1] != "z" && tokens[1] != "nc" && tokens[1] != "c")
                            {
                                if (tokens[1] == "") return ERR_SYNTAX;
                                // Same hex-first rule as jp: "jr fe" writes 18 FE directly, with
                                // no check against any label, and a hex-looking label name is
                                // never looked up.
                                i = GetByte(tokens[1]);
                                if (i == -1)
                                {
                                    string stoken = tokens[1];
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == stoken)
                                        {
                                            offset = 0;
                                            // A label at or before this line takes the backward
                                            // check, and any later label takes the forward check.
                                            // A label exactly at thisOffset gives 0 - 2 = -2,
                                            // written as 0xFE, a jump back to this same
                                            // instruction.
                                            if (l.Offset <= thisOffset)
                                            {
                                                // The displacement is the label's offset minus the
                                                // address after this two-byte instruction
                                                // (thisOffset + 2). StartOffset cancels out, so the
                                                // sum equals l.Offset. A label at or behind this line
                                                // must be at most 128 bytes back, and the byte
                                                // written is the two's complement. For example, with
                                                // thisOffset 0x100 and the label at 0xF0,
                                                // 0xF0 - 0x102 = -18, which is 0xEE. A distance
                                                // below -128 is rejected.
                                                if (l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2) < -128)
                                                {
                                                    // The lower limit is thisOffset + 2 - 128. For
                                                    // example, with thisOffset 0x200 a label at 0x182
                                                    // gives -128, written as 0x80, while a label at
                                                    // 0x181 gives -129 and returns here.
                                                    return ERR_OUTOFSCOPE;
                                                }
                                                offset = (byte)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2));
                                            }
                                            else
                                            {
                                                // A label ahead of this line must give 0..127, read
                                                // unsigned so that a negative distance is too large.
                                                // For example, with thisOffset 0x100 and the label at
                                                // 0x110, the displacement is 0x0E. With the label at
                                                // 0x200, it is 0xFE, which is out of range.
                                                if ((uint)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2)) > 127)
                                                {
                                                    // Casting to uint makes a negative distance huge, so
                                                    // it fails this test. With thisOffset 0x200 a label
                                                    // at 0x281 gives 127, written as 0x7F, and a label
                                                    // at 0x282 gives 128 and is rejected. A label at
                                                    // 0x201 lies inside this instruction; its distance
                                                    // of -1 becomes 0xFFFFFFFF unsigned and is rejected.
                                                    return ERR_OUTOFSCOPE;
                                                }
                                                offset = (byte)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2));
                                                if (offset > 127) return ERR_OUTOFSCOPE;
                                            }
                                            // The break ends the label search at the first name
                                            // match, so the first same-named label in the list
                                            // decides both the displacement and any out-of-range
                                            // error.
                                            WriteOpcode(ref g, 0x18, offset & 0xFF);
                                            break;
                                        }
                                    }
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    // A numeric operand is masked to one byte, so "jr 1fe" writes
                                    // 18 FE just as "jr fe" does.
                                    WriteOpcode(ref g, 0x18, i & 0xFF);
                                }
                            }
                            else
                            {
                                // For conditional jr the condition is tokens[1] and the target is
                                // tokens[2], and an empty target is rejected before any lookup.
                                if (tokens[2] == "") return ERR_SYNTAX;
                                i = GetByte(tokens[2]);
                                // The condition picks the opcode: nz 0x20, z 0x28, nc 0x30, c
                                // 0x38. The instruction is still two bytes, so the thisOffset + 2
                                // base used below matches the unconditional form.
                                byte opcode = 0x20;
                                if (tokens[1] == "z") opcode = 0x28;
                                else if (tokens[1] == "nc") opcode = 0x30;
                                else if (tokens[1] == "c") opcode = 0x38;


                                if (i == -1)
                                {
                                    string stoken = tokens[2];
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == stoken)
                                        {
                                            offset = 0;
                                            // The backward and forward limits match the
                                            // unconditional jr: -128 at most behind and 127 at
                                            // most ahead, both measured from thisOffset + 2.
                                            if (l.Offset <= thisOffset)
                                            {
                                                // Same backward rule as the unconditional form: the
                                                // distance must be -128 or more.
                                                if (l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2) < -128)
                                                {
                                                    return ERR_OUTOFSCOPE;
                                                };
                                                offset = (byte)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2));
                                            }
                                            else
                                            {
                                                // Same forward rule: the displacement byte must be
                                                // 0..127 for a label after this line.
                                                if ((uint)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2)) > 127)
                                                {
                                                    return ERR_OUTOFSCOPE;
                                                }
                                                offset = (byte)(l.StartOffset + (l.Offset - l.StartOffset) - (thisOffset + 2));
                                            }
                                            WriteOpcode(ref g, opcode, offset & 0xFF);
                                            break;
                                        }
                                    }
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    WriteOpcode(ref g, opcode, i & 0xFF);
                                }
                            }
                            break;
                        // call mirrors jp: a hex operand is the absolute address, anything else is
                        // looked up as a label, and the address is written low byte first. For
                        // example, "call 0200" gives CD 00 02. Unlike jp, an empty operand is not
                        // checked beforehand: GetByte returns -1, no label matches, and the result
                        // is ERR_LABEL.
                        case "call":
                            if (tokens[1] != "nz" && tokens[1] != "z" && tokens[1] != "nc" && tokens[1] != "c")
                            {
                                offset = GetByte(tokens[1]);
                                if (offset == -1)
                                {
                                    // This loop has no break, so it writes for every label whose
                                    // name matches the token, not only the first.
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == tokens[1]) WriteOpcode(ref g, 0xCD, l.Offset & 0xFF, (l.Offset >> 8) & 0xFF);
                                    }
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    WriteOpcode(ref g, 0xCD, offset & 0xFF, (offset >> 8) & 0xFF);
                                }
                            }
                            else
                            {
                                // The conditional opcodes are nz 0xC4, z 0xCC, nc 0xD4, c 0xDC.
                                // The target is looked up in tokens[2] the same way as for the
                                // unconditional form.
                                offset = GetByte(tokens[2]);
                                byte opcode = 0xC4;
                                if (tokens[1] == "z") opcode = 0xCC;
                                else if (tokens[1] == "nc") opcode = 0xD4;
                                else if (tokens[1] == "c") opcode = 0xDC;

                                if (offset == -1)
                                {
                                    foreach (CodeLabel l in labels)
                                    {
                                        if (l.Label == tokens[2]) WriteOpcode(ref g, opcode, l.Offset & 0xFF, (l.Offset >> 8) & 0xFF);
                                    }
                                    if (g.BufferLocation == 0) return ERR_LABEL;
                                }
                                else
                                {
                                    WriteOpcode(ref g, opcode, offset & 0xFF, (offset >> 8) & 0xFF);
                                }
                            }
                            break;

                        case "rst":
                            // The operand is the target address in hex, and only the eight
                            // multiples of 8 from 00 to 38 have an encoding. The opcode is 0xC7 +
                            // vector, so "rst 28" gives 0xEF. Any other value, or a non-hex
                            // operand, writes nothing and ends as ERR_OPCODE.
                            either = GetByte(tokens[1]);
                            switch (either)
                            {
                                case 0x00: WriteOpcode(ref g, 0xC7); break;
                                case 0x08: WriteOpcode(ref g, 0xCF); break;
                                case 0x10: WriteOpcode(ref g, 0xD7); break;
                                case 0x18: WriteOpcode(ref g, 0xDF); break;
                                case 0x20: WriteOpcode(ref g, 0xE7); break;
                                case 0x28: WriteOpcode(ref g, 0xEF); break;
                                case 0x30: WriteOpcode(ref g, 0xF7); break;
                                case 0x38: WriteOpcode(ref g, 0xFF); break;
                            }
                            break;

                        case "ret":
                            // A bare "ret" splits into a single token and gives 0xC9. Any second
                            // token other than the four conditions writes nothing and ends as
                            // ERR_OPCODE, and that includes the empty token left by a trailing
                            // space or separator.
                            if (tokens.Length < 2)
                            {
                                WriteOpcode(ref g, 0xC9);
                            }
                            else
                            {
                                if (tokens[1] == "nz")
                                {
                                    WriteOpcode(ref g, 0xC0);
                                }
                                else if (tokens[1] == "z")
                                {
                                    WriteOpcode(ref g, 0xC8);
                                }
                                else if (tokens[1] == "nc")
                                {
                                    WriteOpcode(ref g, 0xD0);
                                }
                                else if (tokens[1] == "c")
                                {
                                    WriteOpcode(ref g, 0xD8);
                                }
                            }
                            break;

                        // reti takes no operands, and any further tokens on the line are ignored.
                        case "reti":
                            WriteOpcode(ref g, 0xD9);
                            break;
                            #endregion
                        #region ending
                        case "raw":
                            // Every hex token becomes one byte, truncated to its low 8 bits.
                            // Tokens that are not hex are skipped silently, and a line with none
                            // ends as ERR_OPCODE. The buffer gets room for one byte per token.
                            g = new GBFile(new byte[tokens.Length]);
                            // Index 1 skips the mnemonic. Empty tokens from repeated separators
                            // give -1 and are skipped too. Because the buffer has a slot for the
                            // "raw" token as well, the written bytes always fit. For example, "raw
                            // 3e 10" writes 3E 10 into a three-byte buffer and returns two bytes.
                            for (i = 1; i < tokens.Length; i++)
                            {
                                int b = GetByte(tokens[i]);
                                if (b != -1)
                                    WriteOpcode(ref g, (byte)b);
                            }
                            break;
                        // An unknown mnemonic returns ERR_OPCODE. An empty line also ends here,
                        // since splitting it yields one empty token.
                        default:
                            return ERR_OPCODE;
                            #endregion
                    }
                }
                catch (Exception)
                {
                    // Every exception inside the switch ends here: missing operands, bad Substring
                    // ranges, and anything thrown while writing into the buffer.
                    return ERR_SYNTAX;
                }

                // A case that broke out without writing anything ends here, so "no encoding for
                // these operands" and "unknown mnemonic" give the same ERR_OPCODE.
                if (g.BufferLocation == 0)
                {
                    return ERR_OPCODE;
                }
                else
                {
                    // The result is trimmed to the bytes actually written, so its length is the
                    // instruction size: 1 to 3 bytes, or one per byte of a raw line.
                    byte[] buffer = new byte[g.BufferLocation];
                    // Copies exactly BufferLocation bytes, so the unused tail of the three-byte
                    // buffer is not returned.
                    Array.Copy(g.Buffer, buffer, g.BufferLocation);
                    return buffer;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts the eight single-register names, including f, and the four pairs af, bc, de and
        /// hl. sp and the memory forms such as (hl) return false.
        /// </summary>
        bool IsRegister(string s)
        {
            switch (s)
            {
                case "a": return true;
                case "b": return true;
                case "c": return true;
                case "d": return true;
                case "e": return true;
                case "f": return true;
                case "h": return true;
                case "l": return true;
                case "af": return true;
                case "bc": return true;
                case "de": return true;
                case "hl": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Includes "f", which lets it through ld's register-to-register test; the inner switches
        /// then decide, giving ERR_OPCODE in the end. Comparison is exact and case-sensitive, which
        /// suits the lowercased tokens.
        /// </summary>
        bool IsSingleRegister(string s)
        {
            switch (s)
            {
                case "a": return true;
                case "b": return true;
                case "c": return true;
                case "d": return true;
                case "e": return true;
                case "f": return true;
                case "h": return true;
                case "l": return true;
                default: return false;
            }
        }

        /// <summary>
        /// af is included so push and pop can use it, and sp is excluded. The ld handler tests for
        /// "sp" next to this call, while add and inc name each pair directly in their own switches.
        /// </summary>
        bool IsRegisterPair(string s)
        {
            switch (s)
            {
                case "af": return true;
                case "bc": return true;
                case "de": return true;
                case "hl": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Parses the whole token as hex digits with no "0x" or "$" prefix. Leading and trailing
        /// white space are allowed, and other characters or an empty string give -1. There is no
        /// range check, so "1ff" returns 511 and callers mask or cast the value down to the byte
        /// width they need.
        /// </summary>
        public int GetByte(string s)
        {
            int i;
            // A null provider means the current culture's number format is used. Values too large
            // for int also fail to parse and give -1.
            if (!int.TryParse(s, NumberStyles.HexNumber, null, out i))
                return -1;
            return i;
        }

        //Writes a byte to g, incrementing the buffer location
        public void WriteOpcode(ref GBFile g, byte opcode)
        {
            g.WriteByte(opcode);
        }
        /// <summary>
        /// The cast keeps only the low 8 bits of value, so a caller's &amp; 0xFF mask makes no
        /// difference to the byte written. For example, passing 0x1FF writes 0xFF.
        /// </summary>
        public void WriteOpcode(ref GBFile g, byte opcode, int value)
        {
            g.WriteByte(opcode);
            g.WriteByte((byte)value);
        }

        /// <summary>
        /// Both values are cast to bytes, which is why callers can pass i &gt;&gt; 8 unmasked for
        /// the high byte of a 16-bit operand: 0x1234 &gt;&gt; 8 is 0x12. The three writes fill the
        /// whole default three-byte buffer.
        /// </summary>
        public void WriteOpcode(ref GBFile g, byte opcode, int value, int value2)
        {
            g.WriteByte(opcode);
            g.WriteByte((byte)value);
            g.WriteByte((byte)value2);
        }
    }
}
