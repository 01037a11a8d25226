// Stand-in for fo-dicom (namespace Dicom), which is not served here: only DicomTag.Manufacturer and
// DicomDataset.Get<T>(tag, index), plus Add for the caller that builds a dataset in memory.
using System;
using System.Collections.Generic;

namespace Dicom
{
    public sealed class DicomTag
    {
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070);

        public ushort Group { get; }
        public ushort Element { get; }

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public override bool Equals(object obj) => obj is DicomTag t && t.Group == Group && t.Element == Element;
        public override int GetHashCode() => (Group << 16) | Element;
    }

    public class DicomDataset
    {
        private readonly Dictionary<DicomTag, object[]> m_items = new Dictionary<DicomTag, object[]>();

        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            m_items[tag] = Array.ConvertAll(values, v => (object)v);
            return this;
        }

        // the value at index of the tag's multi-valued element
        public T Get<T>(DicomTag tag, int index)
        {
            if (!m_items.TryGetValue(tag, out var values) || index < 0 || index >= values.Length)
            {
                throw new KeyNotFoundException(string.Format("Tag ({0:X4},{1:X4}) has no value at {2}", tag.Group, tag.Element, index));
            }
            return (T)Convert.ChangeType(values[index], typeof(T));
        }
    }
}
