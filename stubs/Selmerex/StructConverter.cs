// Stand-in for the record decoder De.Selmerex.Source, which can't be had. The record layout is
// this replacement's own (see README.md): little-endian, 12 or 16 bytes, X, Y, Z as 32-bit floats
// in millimetres, then in a 16-byte record the program line as a 32-bit integer.
using System;

namespace De.Selmerex.Source
{
    /// <summary>
    /// One decoded position record.
    /// </summary>
    public class Position
    {
        #region Fields

        private float? _x;

        private float? _y;

        private float? _z;

        private int? _indexOfLine;

        #endregion

        #region Properties

        public float? X
        {
            get { return _x; }
            set { _x = value; }
        }

        public float? Y
        {
            get { return _y; }
            set { _y = value; }
        }

        public float? Z
        {
            get { return _z; }
            set { _z = value; }
        }

        /// <summary>
        /// Program line of the record; null in a 12-byte record.
        /// </summary>
        public int? IndexOfLine
        {
            get { return _indexOfLine; }
            set { _indexOfLine = value; }
        }

        #endregion
    }

    /// <summary>
    /// Decodes raw position records into world positions.
    /// </summary>
    public class StructConverter
    {
        #region Fields

        private float _startX;

        private float _startY;

        private float _zTop;

        #endregion

        #region Construction

        /// <summary>
        /// X and Y are offsets from the start position, Z the depth below the block's top face at
        /// zMatPos + zMatSize.
        /// </summary>
        public StructConverter(float startX, float startY, float startZ, float zMatSize, float zMatPos)
        {
            _startX = startX;
            _startY = startY;
            _zTop = zMatPos + zMatSize;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Decodes one 12- or 16-byte record.
        /// </summary>
        public Position GetStruct(byte[] record)
        {
            if (record == null || (record.Length != 12 && record.Length != 16))
                throw new ArgumentException("A position record has 12 or 16 bytes");

            Position p = new Position();
            p.X = _startX + readFloat(record, 0);
            p.Y = _startY + readFloat(record, 4);
            p.Z = _zTop + readFloat(record, 8);
            if (record.Length == 16)
                p.IndexOfLine = readInt(record, 12);
            return p;
        }

        private static int readInt(byte[] record, int offset)
        {
            return record[offset] | (record[offset + 1] << 8) | (record[offset + 2] << 16) | (record[offset + 3] << 24);
        }

        private static float readFloat(byte[] record, int offset)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(readInt(record, offset)), 0);
        }

        #endregion
    }
}
