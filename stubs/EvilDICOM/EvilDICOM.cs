// Stand-in for EvilDICOM, which no registry here serves: the members FileUploadHandler calls.
// It reads DICOM Part 10 files for real: the 128-byte preamble and "DICM", the file meta
// group, then an explicit or implicit VR little endian data set; sequences are stepped over.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EvilDICOM.Core.Enums;
using EvilDICOM.Core.Interfaces;

namespace EvilDICOM.Core.Enums
{
    public enum VR
    {
        AgeString, ApplicationEntity, AttributeTag, CodeString, Date, DateTime, DecimalString,
        FloatingPointDouble, FloatingPointSingle, IntegerString, LongString, LongText, OtherByteString,
        OtherDoubleString, OtherFloatString, OtherLongString, OtherWordString, PersonName, ShortString,
        SignedLong, Sequence, SignedShort, ShortText, Time, UnlimitedCharacter, UniqueIdentifier,
        UnsignedLong, Unknown, UniversalResourceId, UnsignedShort, UnlimitedText
    }
}

namespace EvilDICOM.Core.Interfaces
{
    public interface IDICOMElement
    {
        Tag Tag { get; }
        VR VR { get; }
        object DData { get; }
        List<object> DData_ { get; }
    }
}

namespace EvilDICOM.Core
{
    public class Tag
    {
        public string Group { get; private set; }
        public string Element { get; private set; }

        public Tag(ushort group, ushort element)
        {
            Group = group.ToString("X4");
            Element = element.ToString("X4");
        }
    }

    public class DICOMElement : IDICOMElement
    {
        public Tag Tag { get; set; }
        public VR VR { get; set; }
        public List<object> DData_ { get; set; }
        public object DData { get { return DData_.Count > 0 ? DData_[0] : null; } }
    }

    public class DICOMObject
    {
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";

        private static readonly string[] Codes =
        {
            "AS", "AE", "AT", "CS", "DA", "DT", "DS", "FD", "FL", "IS", "LO", "LT", "OB", "OD", "OF", "OL", "OW",
            "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UC", "UI", "UL", "UN", "UR", "US", "UT"
        };

        private static readonly string[] LongLengthCodes = { "OB", "OD", "OF", "OL", "OW", "SQ", "UC", "UN", "UR", "UT" };

        // Implicit VR data sets carry no VR: the few tags whose value isn't text.
        private static readonly Dictionary<uint, string> ImplicitCodes = new Dictionary<uint, string>
        {
            { 0x00080020, "DA" }, { 0x00080021, "DA" }, { 0x00080022, "DA" }, { 0x00080023, "DA" },
            { 0x00080030, "TM" }, { 0x00080031, "TM" }, { 0x00080032, "TM" }, { 0x00080033, "TM" },
            { 0x00280002, "US" }, { 0x00280010, "US" }, { 0x00280011, "US" }, { 0x00280100, "US" },
            { 0x00280101, "US" }, { 0x00280102, "US" }, { 0x00280103, "US" }, { 0x7FE00010, "OW" }
        };

        public List<IDICOMElement> Elements { get; private set; }

        private readonly byte[] data;
        private int pos;

        private DICOMObject(byte[] data)
        {
            this.data = data;
            Elements = new List<IDICOMElement>();
        }

        public static DICOMObject Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
            {
                throw new InvalidDataException("Not a DICOM Part 10 file: " + path);
            }
            var dcm = new DICOMObject(bytes) { pos = 132 };
            bool explicitVR = true;
            while (dcm.pos < bytes.Length)
            {
                if (explicitVR && BitConverter.ToUInt16(bytes, dcm.pos) != 0x0002)
                {
                    var syntax = dcm.FindFirst("00020010");
                    explicitVR = syntax == null || (string)syntax.DData != ImplicitVRLittleEndian;
                }
                dcm.ReadElement(explicitVR, true);
            }
            return dcm;
        }

        public IDICOMElement FindFirst(string tag)
        {
            return Elements.FirstOrDefault(e => e.Tag.Group + e.Tag.Element == tag.ToUpper());
        }

        private void ReadElement(bool explicitVR, bool keep)
        {
            ushort group = BitConverter.ToUInt16(data, pos);
            ushort element = BitConverter.ToUInt16(data, pos + 2);
            pos += 4;
            string code;
            uint length;
            if (explicitVR && group != 0xFFFE)
            {
                code = Encoding.ASCII.GetString(data, pos, 2);
                if (LongLengthCodes.Contains(code))
                {
                    length = BitConverter.ToUInt32(data, pos + 4);
                    pos += 8;
                }
                else
                {
                    length = BitConverter.ToUInt16(data, pos + 2);
                    pos += 4;
                }
            }
            else
            {
                // Implicit VR tags missing from ImplicitCodes get a null code here and are read as
                // text, whereas EvilDICOM looks up each tag's VR in its own data dictionary.
                ImplicitCodes.TryGetValue((uint)group << 16 | element, out code);
                length = BitConverter.ToUInt32(data, pos);
                pos += 4;
            }

            if (length == 0xFFFFFFFF)
            {
                // Undefined length: a sequence, or encapsulated pixel data, made of items
                SkipItems(explicitVR);
                return;
            }
            if (pos + length > data.Length)
            {
                throw new InvalidDataException("DICOM element runs past the end of the file");
            }
            int start = pos;
            pos += (int)length;
            // Sequence elements, and every element inside their items, are dropped in this stub,
            // so Elements and FindFirst see only top-level elements; EvilDICOM instead reads a
            // sequence into an element whose items hold nested objects.
            if (!keep || code == "SQ" || group == 0xFFFE)
            {
                return;
            }
            var dicomElement = new DICOMElement
            {
                Tag = new Tag(group, element),
                VR = Array.IndexOf(Codes, code) >= 0 ? (VR)Array.IndexOf(Codes, code) : VR.Unknown,
                DData_ = ReadValues(code, start, (int)length)
            };
            Elements.Add(dicomElement);
        }

        private void SkipItems(bool explicitVR)
        {
            while (pos < data.Length)
            {
                ushort group = BitConverter.ToUInt16(data, pos);
                ushort element = BitConverter.ToUInt16(data, pos + 2);
                uint length = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                if (group == 0xFFFE && element == 0xE0DD)
                {
                    return;
                }
                if (length != 0xFFFFFFFF)
                {
                    pos += (int)length;
                    continue;
                }
                // An item of undefined length: its elements up to the item delimiter
                while (pos < data.Length && !(BitConverter.ToUInt16(data, pos) == 0xFFFE && BitConverter.ToUInt16(data, pos + 2) == 0xE00D))
                {
                    ReadElement(explicitVR, false);
                }
                pos += 8;
            }
        }

        private List<object> ReadValues(string code, int start, int length)
        {
            var values = new List<object>();
            switch (code)
            {
                case "US":
                    for (int i = 0; i + 2 <= length; i += 2) values.Add(BitConverter.ToUInt16(data, start + i));
                    return values;
                case "SS":
                    for (int i = 0; i + 2 <= length; i += 2) values.Add(BitConverter.ToInt16(data, start + i));
                    return values;
                case "UL":
                    for (int i = 0; i + 4 <= length; i += 4) values.Add(BitConverter.ToUInt32(data, start + i));
                    return values;
                case "SL":
                    for (int i = 0; i + 4 <= length; i += 4) values.Add(BitConverter.ToInt32(data, start + i));
                    return values;
                case "FL":
                    for (int i = 0; i + 4 <= length; i += 4) values.Add(BitConverter.ToSingle(data, start + i));
                    return values;
                case "FD":
                    for (int i = 0; i + 8 <= length; i += 8) values.Add(BitConverter.ToDouble(data, start + i));
                    return values;
                case "OB": case "OD": case "OF": case "OL": case "OW": case "UN": case "AT":
                    for (int i = 0; i < length; i++) values.Add(data[start + i]);
                    return values;
            }
            string text = Encoding.UTF8.GetString(data, start, length).TrimEnd(' ', '\0');
            if (text.Length == 0)
            {
                return values;
            }
            if (code == "LT" || code == "ST" || code == "UT")
            {
                values.Add(text);
                return values;
            }
            foreach (string value in text.Split('\\'))
            {
                string trimmed = value.Trim();
                if (code == "DA")
                    values.Add(DateTime.ParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture));
                else if (code == "TM")
                    values.Add(ParseTime(trimmed));
                else
                    values.Add(trimmed);
            }
            return values;
        }

        private static DateTime ParseTime(string time)
        {
            string[] parts = time.Split('.');
            string hhmmss = parts[0].PadRight(6, '0');
            var value = new DateTime(1, 1, 1, int.Parse(hhmmss.Substring(0, 2)), int.Parse(hhmmss.Substring(2, 2)), int.Parse(hhmmss.Substring(4, 2)));
            if (parts.Length > 1 && parts[1].Length > 0)
            {
                value = value.AddMilliseconds(Math.Floor(double.Parse("0." + parts[1], CultureInfo.InvariantCulture) * 1000));
            }
            return value;
        }
    }
}
