namespace DravaZo.Mime {
    /// <summary>
    /// One raw header field ("Name: value" plus any folded lines, line ends included).
    /// </summary>
    internal class HeaderField {
        private static readonly byte[] LineBreakChars = new byte[] { 13, 10 };

        public HeaderField(ByteBuffer rawLine) {
            RawLine = rawLine;
            int colon = rawLine.IndexOfByte((byte)':');
            Name = (colon == -1 ? rawLine : rawLine.Substring(0, colon)).Trim();
            ByteBuffer value = new ByteBuffer();
            if (colon != -1)
                foreach (ByteBuffer part in rawLine.Skip(colon + 1).Split(LineBreakChars, false))
                    value += part;
            Value = value.Trim();
        }

        /// <summary>The field as read, folded lines and line ends kept.</summary>
        public ByteBuffer RawLine { get; private set; }

        public ByteBuffer Name { get; private set; }

        /// <summary>Unfolded, trimmed value.</summary>
        public ByteBuffer Value { get; private set; }

        public override string ToString() {
            return RawLine.TrimEnd(ByteBuffer.CrLf).ToString();
        }
    }
}
