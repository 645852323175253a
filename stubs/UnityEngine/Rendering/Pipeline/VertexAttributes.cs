// Stand-in for Unity's vertex layout types: which attribute, in what number format, how many components, in which stream.
using System;
using System.Buffers.Binary;

namespace UnityEngine.Rendering
{
    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        internal int ComponentSize
        {
            get
            {
                switch (format)
                {
                    case VertexAttributeFormat.Float32:
                    case VertexAttributeFormat.UInt32:
                    case VertexAttributeFormat.SInt32:
                        return 4;
                    case VertexAttributeFormat.Float16:
                    case VertexAttributeFormat.UNorm16:
                    case VertexAttributeFormat.SNorm16:
                    case VertexAttributeFormat.UInt16:
                    case VertexAttributeFormat.SInt16:
                        return 2;
                    default:
                        return 1;
                }
            }
        }

        internal int ByteSize
        {
            get { return ComponentSize * dimension; }
        }

        /// <summary>Component <paramref name="index"/> of the attribute whose first byte is at <paramref name="at"/>, as a float.</summary>
        internal float Read(byte[] data, int at, int index)
        {
            ReadOnlySpan<byte> s = data.AsSpan(at + index * ComponentSize);
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                    return BinaryPrimitives.ReadSingleLittleEndian(s);
                case VertexAttributeFormat.Float16:
                    return (float)BinaryPrimitives.ReadHalfLittleEndian(s);
                case VertexAttributeFormat.UNorm8:
                    return s[0] / 255f;
                case VertexAttributeFormat.SNorm8:
                    return Math.Max(-1f, (sbyte)s[0] / 127f);
                case VertexAttributeFormat.UNorm16:
                    return BinaryPrimitives.ReadUInt16LittleEndian(s) / 65535f;
                case VertexAttributeFormat.SNorm16:
                    return Math.Max(-1f, BinaryPrimitives.ReadInt16LittleEndian(s) / 32767f);
                case VertexAttributeFormat.UInt8:
                    return s[0];
                case VertexAttributeFormat.SInt8:
                    return (sbyte)s[0];
                case VertexAttributeFormat.UInt16:
                    return BinaryPrimitives.ReadUInt16LittleEndian(s);
                case VertexAttributeFormat.SInt16:
                    return BinaryPrimitives.ReadInt16LittleEndian(s);
                case VertexAttributeFormat.UInt32:
                    return BinaryPrimitives.ReadUInt32LittleEndian(s);
                default:
                    return BinaryPrimitives.ReadInt32LittleEndian(s);
            }
        }

        public bool Equals(VertexAttributeDescriptor other)
        {
            return attribute == other.attribute && format == other.format && dimension == other.dimension && stream == other.stream;
        }

        public override bool Equals(object other)
        {
            return other is VertexAttributeDescriptor d && Equals(d);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(attribute, format, dimension, stream);
        }

        public override string ToString()
        {
            return "(attr=" + attribute + " fmt=" + format + " dim=" + dimension + " stream=" + stream + ")";
        }
    }

    /// <summary>
    /// This stub stops at TexCoord3, while Unity's enum goes on to TexCoord4 to TexCoord7 and the
    /// blend weight and blend index attributes.
    /// </summary>
    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord1 = 5,
        TexCoord2 = 6,
        TexCoord3 = 7
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11
    }

    /// <summary>
    /// Unity's flags also include DontResetBoneBounds (2) and DontNotifyMeshUsers (4), which this
    /// stub does not define, so those bits have no named member here.
    /// </summary>
    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontRecalculateBounds = 8
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
