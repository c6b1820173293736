using System.Collections.Generic;

namespace DravaZo.Mime {
    /// <summary>
    /// Ordered list of header fields; names compare case-insensitively.
    /// </summary>
    internal class HeaderCollection : List<HeaderField> {
        public int IndexOf(ByteBuffer name) {
            return FindIndex(f => ByteBuffer.Compare(f.Name, name, true) == 0);
        }

        public HeaderField GetField(ByteBuffer name) {
            int index = IndexOf(name);
            return index == -1 ? null : this[index];
        }

        public ByteBuffer GetValue(ByteBuffer name) {
            HeaderField field = GetField(name);
            return field == null ? null : field.Value;
        }

        public ByteBuffer[] GetValues(ByteBuffer name) {
            return FindAll(f => ByteBuffer.Compare(f.Name, name, true) == 0).ConvertAll(f => f.Value).ToArray();
        }

        /// <summary>Replaces every field with this name by one "Name: value" field at the place of the first (at the end if none).</summary>
        public void Set(ByteBuffer name, ByteBuffer value) {
            int index = IndexOf(name);
            Remove(name);
            Insert(index == -1 ? Count : index, new HeaderField(name + (ByteBuffer)": " + value + ByteBuffer.CrLf));
        }

        public void Remove(ByteBuffer name) {
            RemoveAll(f => ByteBuffer.Compare(f.Name, name, true) == 0);
        }

        /// <summary>The fields as read, optionally followed by the blank line that ends the header.</summary>
        public ByteBuffer ToBuffer(bool withBlankLine) {
            HeaderParser writer = new HeaderParser();
            foreach (HeaderField field in this)
                writer.Write(field.RawLine);
            if (withBlankLine)
                writer.Write(ByteBuffer.CrLf);
            return writer.ToByteString();
        }
    }
}
