/*
 * Stores a flat byte buffer of tagged fields, each one a 2-byte id and a 2-byte length followed by
 * that many data bytes; BinaryWriter writes the prefixes little-endian. AddField grows the buffer
 * and writes at its old end. GetField and GetFieldInfo walk the prefixes from offset 0 to the
 * first matching id, and NextField lets callers step through fields themselves. A MemoryStream
 * with its reader and writer is built lazily over the current array and dropped whenever the array
 * is replaced, because a MemoryStream built on a fixed array cannot grow.
 */
using System;
using System.IO;
using System.Text;

namespace Proxy.Mono.Utility.PrxCom
{
    public class Record
    {
        private byte[] m_pData;
        private MemoryStream stream;
        private BinaryReader reader;
        private BinaryWriter writer;

        public Record()
        {
            m_pData = new byte[0];
        }
        /// <summary>
        /// Copies the bytes, so later changes to the caller's array don't affect the record; a null
        /// argument throws.
        /// </summary>
        public Record(byte[] pData)
        {
            m_pData = new byte[pData.Length];
            Array.Copy(pData, m_pData, pData.Length);
        }
        /// <summary>
        /// A null source gives an empty record instead of throwing.
        /// </summary>
        public Record(Record oOtherRecord)
        {
            if (object.ReferenceEquals(null, oOtherRecord))
            {
                m_pData = new byte[0];
                return;
            }
            m_pData = (byte[])oOtherRecord.m_pData.Clone();
        }

        public void SetRecordData(byte[] pData)
        {
            SetRecordData(pData, 0, pData == null ? 0 : pData.Length);
        }
        /// <summary>
        /// The reader, writer and stream are dropped because they wrap the old array. A length of 0
        /// gives an empty record even when pData is null; a negative length throws at the array
        /// allocation.
        /// </summary>
        public void SetRecordData(byte[] pData, int nOffset, int nLength)
        {
            this.m_pData = new byte[nLength];
            this.reader = null;
            this.writer = null;
            this.stream = null;
            if (nLength <= 0)
                return;
            Array.Copy(pData, nOffset, this.m_pData, 0, nLength);
        }
        /// <summary>
        /// Returns the internal array itself, not a copy.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return this.m_pData;
            }
        }
        /// <summary>
        /// Counts fields through NextField; a trailing fragment shorter than 4 bytes is not
        /// counted.
        /// </summary>
        public uint GetNumFields()
        {
            int nOffset = 0;
            uint count = 0;
            uint pID;
            int pnDataOffset;
            uint pcbData;
            while (this.NextField(ref nOffset, out pID, out pnDataOffset, out pcbData))
                ++count;
            return count;
        }
        public bool GetField(uint nID, out byte[] ppData)
        {
            ppData = null;
            uint pcbData;
            int dataOffset = this.GetFieldInfo(nID, out pcbData);
            if (dataOffset < 0)
                return false;
            ppData = new byte[pcbData];
            Array.Copy(this.m_pData, dataOffset, ppData, 0, (int)pcbData);
            return true;
        }
        public bool GetField(uint nID, out uint pValue)
        {
            pValue = 0U;
            uint pcbData;
            int dataOffset = this.GetFieldInfo(nID, out pcbData);
            // Only fields of exactly 4 bytes are read as numbers; other sizes report not found.
            if (dataOffset < 0 || pcbData != 4)
                return false;
            this.Stream.Seek(dataOffset, SeekOrigin.Begin);
            // BinaryReader reads little-endian, while the numeric AddField overloads write with
            // BitConverter in host byte order.
            pValue = this.Reader.ReadUInt32();
            return true;
        }
        public bool GetField(uint nID, out int pValue)
        {
            pValue = 0;
            uint uValue = 0U;
            bool found = this.GetField(nID, out uValue);
            // The bits are reinterpreted, so a stored 0xFFFFFFFF comes back as -1.
            if (found)
                pValue = (int)uValue;
            return found;
        }
        public bool GetField(uint nID, out string pbstr)
        {
            pbstr = null;
            uint pcbData;
            int dataOffset = this.GetFieldInfo(nID, out pcbData);
            if (dataOffset < 0)
                return false;
            pbstr = Encoding.UTF8.GetString(this.m_pData, dataOffset, (int)pcbData);
            return true;
        }
        /// <summary>
        /// Returns the data offset, 4 past the prefix, or -1 if the id is absent. Example: a first
        /// field with 3 data bytes puts the second prefix at 7 and its data at 11.
        /// </summary>
        public int GetFieldInfo(uint nID, out uint pcbData)
        {
            pcbData = 0U;
            Record.FieldPrefix fieldPrefix = this.GetFieldPrefix(nID);
            if (fieldPrefix == null)
                return -1;
            pcbData = fieldPrefix.nSize;
            return fieldPrefix.nOffset + 4;
        }
        /// <summary>
        /// nOffset must point at a prefix, and on success it moves past the data to the next
        /// prefix. Example: from 0, a 5-byte field gives data offset 4 and moves nOffset to 9.
        /// Returns false once fewer than 4 bytes remain.
        /// </summary>
        public bool NextField(ref int nOffset, out uint pID, out int pnDataOffset, out uint pcbData)
        {
            pID = 0U;
            pnDataOffset = -1;
            pcbData = 0U;
            if (nOffset + 4 > this.m_pData.Length)
                return false;
            this.Stream.Seek(nOffset, SeekOrigin.Begin);
            pID = this.Reader.ReadUInt16();
            pcbData = this.Reader.ReadUInt16();
            pnDataOffset = nOffset + 4;
            nOffset += 4 + (int)pcbData;
            return true;
        }
        private void Realloc(int nLength)
        {
            Array.Resize<byte>(ref this.m_pData, nLength);
            this.writer = null;
            this.reader = null;
            this.stream = null;
        }
        /// <summary>
        /// Ids and data lengths are stored as 16-bit values, so callers must keep both at 65535 or
        /// less.
        /// </summary>
        public void AddField(uint nID, byte[] pData)
        {
            int oldLength = this.m_pData.Length;
            // The extra 4 bytes hold the prefix. Realloc drops the old stream, so Stream below
            // wraps the enlarged array.
            this.Realloc(oldLength + pData.Length + 4);
            this.Stream.Seek(oldLength, SeekOrigin.Begin);
            this.Writer.Write((UInt16)nID);
            this.Writer.Write((UInt16)pData.Length);
            this.Writer.Write(pData);
        }
        public void AddField(uint nID, string bstr)
        {
            // A null string is stored as a zero-length field, which reads back as an empty string,
            // not null.
            if (bstr != null)
                this.AddField(nID, Encoding.UTF8.GetBytes(bstr));
            else
                this.AddField(nID, new byte[0]);
        }
        public void AddField(uint nID, int nValue)
        {
            this.AddField(nID, BitConverter.GetBytes(nValue));
        }

        public void AddField(uint nID, uint nValue)
        {
            this.AddField(nID, BitConverter.GetBytes(nValue));
        }

        /// <summary>
        /// Linear scan that returns the first field with this id, so later duplicates are never
        /// found. Returns null when nothing matches.
        /// </summary>
        private Record.FieldPrefix GetFieldPrefix(uint nID)
        {
            int nOffset = 0;
            Record.FieldPrefix fieldPrefix = new Record.FieldPrefix();
            this.Stream.Seek(0L, SeekOrigin.Begin);
            // Relies on whole prefixes: if fewer than 4 bytes remain at nOffset, the reads hit end
            // of stream and throw.
            while (nOffset < this.m_pData.Length)
            {
                fieldPrefix.nOffset = nOffset;
                fieldPrefix.nID = this.Reader.ReadUInt16();
                fieldPrefix.nSize = this.Reader.ReadUInt16();
                if (fieldPrefix.nID == nID)
                    return fieldPrefix;
                nOffset += (int)fieldPrefix.nSize + 4;
                this.Stream.Seek(nOffset, SeekOrigin.Begin);
            }
            return null;
        }
        /// <summary>
        /// Wraps m_pData directly, so writes through Writer change the array in place.
        /// </summary>
        private MemoryStream Stream
        {
            get
            {
                if (object.ReferenceEquals(this.stream, null))
                    this.stream = new MemoryStream(this.m_pData);
                return this.stream;
            }
        }
        private BinaryReader Reader
        {
            get
            {
                if (object.ReferenceEquals(this.reader, null))
                    this.reader = new BinaryReader(this.Stream);
                return this.reader;
            }
        }
        private BinaryWriter Writer
        {
            get
            {
                if (object.ReferenceEquals(this.writer, null))
                    this.writer = new BinaryWriter(this.Stream);
                return this.writer;
            }
        }

        private class FieldPrefix
        {
            public int nOffset;
            public uint nID;
            public uint nSize;
        }

    }
}
