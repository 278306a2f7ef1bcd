namespace GameBoy_Assembler_Plus
{
    /// <summary>
    /// Contains a code label sting and offset value.
    /// </summary>
    public class CodeLabel
    {
        /// <summary>
        /// Gets or sets the label value.
        /// </summary>
        private string label;
        /// <summary>
        /// Gets or sets the label value.
        /// </summary>
        public string Label
        {
            get { return label; }
            // Stored as given with no check, so null or empty text is accepted; a new instance
            // holds a null label until this is set.
            set { label = value; }
        }
        /// <summary>
        /// Gets or sets the label offset.
        /// </summary>
        private int offset;
        /// <summary>
        /// Gets or sets the label offset.
        /// </summary>
        public int Offset
        {
            get { return offset; }
            // Any int is stored unchanged, including negatives; a new instance starts at zero.
            set { offset = value; }
        }
        /// <summary>
        /// Gets or sets the label start offset.
        /// </summary>
        private int startOffset;
        /// <summary>
        /// Gets or sets the label start offset.
        /// </summary>
        public int StartOffset
        {
            get { return startOffset; }
            // Independent of Offset; setting one never changes the other.
            set { startOffset = value; }
        }

        /// <summary>
        /// Initializes a new instance of the CodeLabel class.
        /// </summary>
        public CodeLabel()
        {
        }
    }
}
