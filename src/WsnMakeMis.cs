/*
 * Converts an MIS XML description into three outputs: a raw binary, a bit-mirrored copy prefixed
 * with 0xFF, and an ASCII hex text image. Main checks the fixed argument order and lets
 * MisXmlToBinary write the raw file, then reads that file back to derive the other two.
 * MisXmlToBinary writes a header, one block per cis element through ParseCis (which calls
 * ParseError, ParseRange, ParseAttrCmd and ParseEnumSettings), and then a trailer. Size and count
 * fields are first written as placeholders and patched by seeking back once the later content is
 * known, before the closing checksum. Every field of the raw file is produced by PackLib.Pack, a
 * struct-style packer driven by a format string. The XmlMis classes map the same XML onto objects
 * through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.Threading;

using WsnBuild.XmlMis;
using WsnUtils;

namespace WsnBuild {
    class WsnMakeMis {
        /// <summary>
        /// Passed to every Die call so the usage text accompanies each error.
        /// </summary>
        static string helpString =
@"Create MIS binaries from an MIS XML source file.
All options must be present, and in the correct order.

Usage: Usage: WsnMakeMis -m myMis.mis -b myMis.bin -r myMis.raw myMis.xml
";

        /// <summary>
        /// Accepts decimal text or a lowercase "0x"-prefixed hexadecimal string; "0x1F" is cut to
        /// "1F" by PySubset(s, 2, -1) and parsed as 31. Only the upper bound is checked: for bits =
        /// 8 the limit is uint.MaxValue &gt;&gt; 24 = 255, and for 32 it is 4294967295. Negative
        /// values pass through. long.Parse throws FormatException on text it cannot read.
        /// </summary>
        static long ParseInteger(string s, int bits)
        {
            long value;

            s = s.Trim();

            if (PythonArray.PySubset(s, 0, 1) == "0x")
                value = long.Parse(PythonArray.PySubset(s, 2, -1), NumberStyles.AllowHexSpecifier);
            else
                value = long.Parse(s);

            if (value > (uint.MaxValue >> (32 - bits)))
                WsnUtils.WsnUtils.Die("Error:Integer too large for " + bits + " bits (" + value + ")", helpString);

            return value;
        }


        /// <summary>
        /// Writes a one-byte length and then the low byte of each character, with no terminator.
        /// Pack's 'B' throws OverflowException for strings longer than 255 characters.
        /// </summary>
        static void WriteString(BinaryWriter f, string s)
        {
            f.Write(PackLib.Pack("Bs", s.Length, s));
        }


        /// <summary>
        /// Maps the lowercase type attribute of a cis element to its numeric channel type. ParseCis
        /// compares these values with the entries for "co" and "so" to choose how points are
        /// encoded, so it relies on the numeric order of WsnLib.ChannelTypes. An unknown key makes
        /// the lookup throw KeyNotFoundException.
        /// </summary>
        static Dictionary<string, int> CHAN_TYPES = new Dictionary<string, int>()
        {
            { "di", (int)WsnLib.ChannelTypes.DI },
            { "do", (int)WsnLib.ChannelTypes.DO },
            { "ai", (int)WsnLib.ChannelTypes.AI },
            { "ao", (int)WsnLib.ChannelTypes.AO },
            { "ci", (int)WsnLib.ChannelTypes.CI },
            { "co", (int)WsnLib.ChannelTypes.CO },
            { "wfi", (int)WsnLib.ChannelTypes.WFI },
            { "wfo", (int)WsnLib.ChannelTypes.WFO },
            { "wii", (int)WsnLib.ChannelTypes.WII },
            { "wio", (int)WsnLib.ChannelTypes.WIO },
            { "si", (int)WsnLib.ChannelTypes.SI },
            { "so", (int)WsnLib.ChannelTypes.SO },
        };


        /// <summary>
        /// Joins only the node's direct text children and trims the result, so "&lt;low&gt; 5
        /// &lt;/low&gt;" yields "5". Text inside nested elements, CDATA sections and comments is
        /// left out. A null node, as from a missing element, throws NullReferenceException.
        /// </summary>
        static string GetTextContent(XmlNode node)
        {
            string content = string.Empty;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Text)
                    content += child.Value;
            }

            return content.Trim();
        }


        static void ParseError(BinaryWriter rawFile, XmlElement errorElem)
        {
            // <error id="11"><name>disconnected</name></error>
            byte id = (byte)ParseInteger(errorElem.GetAttribute("id"), 8);
            // Item(0) is the first descendant <name> element in document order. The record is an
            // id byte, a name length byte and the name characters.
            string s = GetTextContent(errorElem.GetElementsByTagName("name").Item(0));
            // write error
            // gw_error_code_t code;
            // string_8_t name;
            rawFile.Write(PackLib.Pack("BBs", id, s.Length, s));
        }


        static double ParseRangeValue(BinaryWriter rawFile, XmlElement elem, string rangeTypeName)
        {
            string rangeValueStr = GetTextContent(elem);
            double value;
            if (rangeTypeName == "f32")
            {
                value = System.Convert.ToDouble(rangeValueStr);

                rawFile.Write(PackLib.Pack("<f", (float)value));
            }
            else
            {
                value = ParseInteger(rangeValueStr, 32);

                if (value >= 0)
                    rawFile.Write(PackLib.Pack("<L", (uint)value));
                else
                    rawFile.Write(PackLib.Pack("<l", (int)value));
            }

            return value;
        }


        /// <summary>
        /// Writes one range record: id, data-type byte and unit, then low, high and a default
        /// value. Digital channels (di, do) take their bit size from the point count. Other
        /// channels read it from the digits after the type letter, so "u16" gives 16.
        /// </summary>
        static void ParseRange(BinaryWriter rawFile, string chanType, XmlElement rangeElem, int points, int version)
        {
            // <range type="f16" id="2" unit="2">
            //    <low> - 2 50</ low >
            //    <high> 2 50</high>
            //    <default>-4567.0</default>
            // </range>
            //
            // <range type="u16" id="0" unit="1">
            //    <low>0</low>
            //    <high>100</high>
            //    <default>12</default>
            // </range>

            string rangeStrType = rangeElem.GetAttribute("type");
            int rangeBitSize = 0;
            int rangeDataType = 0;
            int totalRangesBitSize = 0;
                       
            // get the range value bit size
            if(chanType == "di" || chanType == "do")
            {
                // digital inputs/outputs have a range size of # of points
                totalRangesBitSize = 1;
                rangeBitSize = points;
            }
            else
            {
                totalRangesBitSize = 1;
                // Substring(1) drops the type letter, so "i16" becomes "16". An empty or
                // letter-only type makes this line throw.
                rangeBitSize = (int)ParseInteger(rangeStrType.Substring(1), 8);
            }

            // convert type to type ID
            if (rangeStrType[0] == 'i')
                rangeDataType = -1 * rangeBitSize;
            else if(rangeStrType[0] == 'f' || rangeStrType[0] == 'u')
                rangeDataType = rangeBitSize;
            else
                WsnUtils.WsnUtils.Die("invalid range type", helpString);

            byte rangeID = (byte)ParseInteger(rangeElem.GetAttribute("id"), 8); 
            byte rangeUnit = (byte)ParseInteger(rangeElem.GetAttribute("unit"), 8); 

            // The data type is packed with 'b' because its sign carries signedness: "i16" gives
            // -16, while "u16" and "f16" give 16. ParseInteger limits id and unit to 0–255.
            rawFile.Write(PackLib.Pack("BbB", rangeID, rangeDataType, rangeUnit));

            // low limit - in a single value or array here
            double low = ParseRangeValue(rawFile, (XmlElement)rangeElem.GetElementsByTagName("low").Item(0), rangeStrType);
            
            // high limit - in a single value or array here
            double high = ParseRangeValue(rawFile, (XmlElement)rangeElem.GetElementsByTagName("high").Item(0), rangeStrType);

            // default value - in a single value or array here
            long defVal;

            // A missing <default> element leaves defVal at 0, which is then written with the same
            // width as any other default.
            XmlNodeList defaultVal = rangeElem.GetElementsByTagName("default");
            if (defaultVal.Count > 0)
            {
                XmlElement defaultElement = (XmlElement)defaultVal.Item(0);
                
                string defaultValStr = GetTextContent(defaultElement);
                if (rangeStrType == "f32")
                {
                    // Before format 64, a float default is mapped linearly onto 0..2^bits-1
                    // between low and high. With 8 bits (a di channel of 8 points), low 0, high
                    // 100 and default 25, the stored value is (long)(255 × 25 / 100) = 63.
                    if (version < 64)
                    {
                        double range = System.Convert.ToSingle(uint.MaxValue >> (32 - rangeBitSize));
                        float scalar = (float)(System.Convert.ToSingle(defaultValStr) - low);
                        defVal = (long)(range * scalar / (high - low));
                    }
                    else
                    {
                        // newer formats store the float default as is
                        rawFile.Write(PackLib.Pack("<f", System.Convert.ToSingle(defaultValStr)));
                        // Returning here skips the truncated integer write below, so this default
                        // takes exactly four bytes.
                        return;
                    }
                }
                else
                    defVal = ParseInteger(defaultValStr, 32);
            }
            else
                defVal = 0;


            // write the default value
            byte[] defBytes;
            // Unsigned and float types pack through uint and signed types through int; both give
            // four bytes before truncation.
            if(rangeDataType > 0)
                defBytes = PackLib.Pack("<L", (uint)defVal);
            else
                defBytes = PackLib.Pack("<l", (int)defVal);

            // The 4-byte default is cut to its first (bits + 7) / 8 bytes: 16 bits keep 2, a
            // 4-point digital range keeps 1, and 32 bits keep all 4. Keeping the leading bytes
            // keeps the low-order part when Pack emits little-endian order, as it does on a
            // little-endian host.
            rawFile.Write(PythonArray.PySubset(defBytes, 0, (totalRangesBitSize * rangeBitSize + 7) / 8 - 1));
        }


        /// <summary>
        /// Writes a count byte, then an id byte and a length-prefixed name for each element.
        /// GetElementsByTagName matches descendants at any depth. More than 255 elements make the
        /// count's Pack throw OverflowException.
        /// </summary>
        static void ParseEnumSettings(BinaryWriter rawFile, XmlElement enumElem)
        {
            // <enum>
            //    <enum-element id="0"><name>First</name></enum-element>
            //    <enum-element id="1"><name>Second</name></enum-element>
            // </enum>

            int i;

            XmlNodeList enumElems = enumElem.GetElementsByTagName("enum-element");
            rawFile.Write(PackLib.Pack("B", enumElems.Count));
            for (i = 0; i < enumElems.Count; i++)
            {
                XmlElement thisEnumElem = (XmlElement)enumElems.Item(i);
                // id
                rawFile.Write(PackLib.Pack("B", (byte)ParseInteger(thisEnumElem.GetAttribute("id"), 8)));

                // name
                WriteString(rawFile, GetTextContent(thisEnumElem.GetElementsByTagName("name").Item(0)));
            }
        }


        /// <summary>
        /// Shared by attr and cmd elements. The record is an id byte, the name, a value-size byte
        /// (0 for enum) and an ack value type byte. These are followed by either the enum settings
        /// or low and high in the attribute's own width, and then the default if one is given.
        /// sAckTypeCode carries that width from the type switch to the default write.
        /// </summary>
        static void ParseAttrCmd(BinaryWriter rawFile, XmlElement elem)
        {
            string sAckTypeCode;
            XmlNodeList children;
            // <attr id="2" type="u16">
            //    <name>interval</name>
            //    <low>1</low>
            //    <high>100</high>
            //    <enum/>
            //    <default>86</default>
            // </attr>
            //
            // <attr id="2" type="enum">
            //    <name>interval</name>
            //    <enum/>
            //    <default>86</default>
            // </attr>

            rawFile.Write(PackLib.Pack("B", (byte)ParseInteger(elem.GetAttribute("id"), 8)));

            WriteString(rawFile, GetTextContent(elem.GetElementsByTagName("name").Item(0)));

            string attrType = elem.GetAttribute("type").ToLower();
            // value type size
            if (attrType == "enum")
                rawFile.Write(PackLib.Pack("x")); // don't care!
            else if (attrType == "u8" || attrType == "i8")
                rawFile.Write(PackLib.Pack("B", 1)); // sizeof uint8_t
            else if (attrType == "u16" || attrType == "i16")
                rawFile.Write(PackLib.Pack("B", 2)); // sizeof uint16_t
            else if (attrType == "u32" || attrType == "i32" || attrType == "f32")
                rawFile.Write(PackLib.Pack("B", 4)); // sizeof uint32_t
            else
                WsnUtils.WsnUtils.Die("Error: Unrecognized attribute type", helpString);


            // limits
            sAckTypeCode = "";
            if (attrType == "enum")
            {
                // ACK type: enum
                rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_ENUM));

                children = elem.GetElementsByTagName("enum");
                ParseEnumSettings(rawFile, (XmlElement)children.Item(0));

                // Enum defaults are written as one unsigned byte.
                sAckTypeCode = "B";
            }
            else
            {
                //low limit value (L_IMIT_LOW)
                XmlElement low = (XmlElement)elem.GetElementsByTagName("low").Item(0);
                //high limit value (L_IMIT_HIGH)
                XmlElement high = (XmlElement)elem.GetElementsByTagName("high").Item(0);
                
                // ACK Type
                if (attrType == "u8")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_UINT8));
                    sAckTypeCode = "B";
                }
                else if (attrType == "i8")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_SINT8));
                    sAckTypeCode = "b";
                }
                else if (attrType == "u16")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_UINT16));
                    sAckTypeCode = "H";
                }
                else if (attrType == "i16")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_SINT16));
                    sAckTypeCode = "h";
                }
                else if (attrType == "u32")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_UINT32));
                    sAckTypeCode = "L";
                }
                else if (attrType == "i32")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_SINT32));
                    sAckTypeCode = "l";
                }
                else if (attrType == "f32")
                {
                    rawFile.Write(PackLib.Pack("B", (byte)WsnLib.ack_value_types.ACK_FLOAT));
                    sAckTypeCode = "f";
                }
                else
                    WsnUtils.WsnUtils.Die("invalid attribute type", helpString);

                // Low and high are packed back to back with the doubled code, such as "HH" for
                // u16. A value outside the code's range, such as 300 for "u8", makes Pack throw
                // OverflowException.
                if (attrType == "f32")
                    rawFile.Write(PackLib.Pack(sAckTypeCode+sAckTypeCode, System.Convert.ToSingle(GetTextContent(low)), System.Convert.ToSingle(GetTextContent(high))));
                else
                {
                    rawFile.Write(PackLib.Pack(sAckTypeCode+sAckTypeCode, ParseInteger(GetTextContent(low), 32), ParseInteger(GetTextContent(high), 32)));
                }
             }

            //default limit
            children = elem.GetElementsByTagName("default");
            // Without a <default> child nothing is written here, so the record ends after the
            // limits or the enum list.
            if (children.Count > 0)
            {
                XmlElement default_elem = (XmlElement)children.Item(0);
                if (attrType == "f32")
                    rawFile.Write(PackLib.Pack(sAckTypeCode, System.Convert.ToSingle(GetTextContent(default_elem))));
                else
                {
                    rawFile.Write(PackLib.Pack(sAckTypeCode, ParseInteger(GetTextContent(default_elem), 32)));
                }

                // The type attribute is checked only after the default has been written; any value
                // other than "float" is reported through Die.
                if (default_elem.HasAttribute("type") && default_elem.GetAttribute("type") != "float")
                    WsnUtils.WsnUtils.Die("Error: Attributes only support defaults of type 'int'", helpString);
            }
        }


        /// <summary>
        /// Writes one channel block and returns its repeat count. The block opens with a two-byte
        /// length, first written as zeros and later patched with the block's full byte count
        /// including those two bytes. Points take one byte for types up to co, and four bytes for
        /// the wider types, which need format version 64 or later. A name string is written from
        /// version 48 on. Errors, ranges, attrs and cmds follow, each as a count byte and its
        /// records.
        /// </summary>
        static int ParseCis(BinaryWriter rawFile, XmlElement elem, byte version)
        {
            // <cis id="3" name="CIS-DigitalInput" type="di" points="4" depth="10" reps="2">
            //	<range type="u32" id="0" unit="0">
            //		<low>0</low>
            //		<high>15</high>
            //		<default>0</default>
            //	</range>
            //	<attr id="0" type="u8">
            //		<name>pull-up</name>
            //		<low>0</low>
            //		<high>1</high>
            //		<default>0</default>
            //	</attr>
            //	<cmd id="0" type="enum">
            //		<name>read now</name>
            //		<enum>
            //			<enum id="0">
            //				<name>read on change</name>
            //			</enum>
            //			<enum id="1">
            //				<name>read all</name>
            //			</enum>
            //			<enum id="2">
            //				<name>compare wait start</name>
            //			</enum>
            //			<enum id="3">
            //				<name>compare wait stop</name>
            //			</enum>
            //		</enum>
            //			<default>65536</default>}
            //	</cmd>
            //</cis>

            int cisStartPos = (int)rawFile.BaseStream.Position;
            int i;

            // the CIS header is defined in mis.h in gw_cis_header_t
            rawFile.Write(PackLib.Pack("xx"));

            // Points may be up to 32 bits, but types up to co keep only the low byte through the
            // (byte) cast.
            int nPoints = (int)ParseInteger(elem.GetAttribute("points"), 32);
            int repeats = (int)ParseInteger(elem.GetAttribute("reps"), 8);
            // Lowercased so that mixed-case type attributes still match the CHAN_TYPES keys.
            string cisType = elem.GetAttribute("type").ToLower();

            // id
            // num reps
            // type
            rawFile.Write(PackLib.Pack("<HBB", ParseInteger(elem.GetAttribute("id"), 16),
                                               repeats, 
                                               CHAN_TYPES[cisType]));
            
            // points
            if (CHAN_TYPES[cisType] <= CHAN_TYPES["co"])
                rawFile.Write(PackLib.Pack("B", (byte)nPoints));
            else if (version < 64)
                WsnUtils.WsnUtils.Die("Error: Only di, ai, ci, do, ao, and co channel types are supported in the MIS version you specified.", helpString);
            else if (CHAN_TYPES[cisType] <= CHAN_TYPES["so"])
                rawFile.Write(PackLib.Pack("L", (uint)nPoints));
            else
                WsnUtils.WsnUtils.Die("Error: Only di, do, ai, ao, ci, co, wfi, wfo, wii, wio, si, and so channel types are supported in the MIS version you specified.", helpString);

            // name
            if (version >= 48)
                WriteString(rawFile, GetTextContent(elem.GetElementsByTagName("name").Item(0)));

            // GetElementsByTagName below searches all descendants, so each count includes matching
            // elements at any depth inside this cis.
            XmlNodeList items;

            // +-+ Errors -+-+
            items = elem.GetElementsByTagName("error");
            rawFile.Write(PackLib.Pack("B", items.Count));
            for(i = 0; i < items.Count; i++)
                ParseError(rawFile, (XmlElement)items.Item(i));

            // +-+ Ranges -+-+
            items = elem.GetElementsByTagName("range");
            rawFile.Write(PackLib.Pack("B", items.Count));
            for (i = 0; i < items.Count; i++)
                ParseRange(rawFile, cisType, (XmlElement)items.Item(i), nPoints, version);

            // +-+ Attribute Commands -+-+
            items = elem.GetElementsByTagName("attr");
            rawFile.Write(PackLib.Pack("B", items.Count));
            for (i = 0; i < items.Count; i++)
                ParseAttrCmd(rawFile, (XmlElement)items.Item(i));

            // +-+ Control Commands -+-+
            items = elem.GetElementsByTagName("cmd");
            rawFile.Write(PackLib.Pack("B", items.Count));
            for (i = 0; i < items.Count; i++)
                ParseAttrCmd(rawFile, (XmlElement)items.Item(i));

            int endPos = (int)rawFile.BaseStream.Position;
            int totalBytes = endPos - cisStartPos;

            // Writes the length over the two placeholder bytes; a block spanning offsets 20 to 57
            // stores 37.
            rawFile.BaseStream.Position = cisStartPos;
            rawFile.Write(PackLib.Pack("<H", totalBytes));

            // Restores the end position so that the next block is appended after this one.
            rawFile.BaseStream.Position = endPos;

            // The caller sums these repeat counts into the channel-space byte of the header.
            return repeats;
        }

        /// <summary>
        /// Builds the raw MIS file in this order: "GWF", a two-byte total size, version, module id,
        /// hot-swap id, name, four zero bytes, a semaphore-time byte, the cis count, a
        /// channel-space byte, the cis blocks, "PMM" and a two-byte checksum.
        /// </summary>
        static void MisXmlToBinary(string xmlFilename, string rawFilename)
        {
            XmlDocument xmlDomRep = new XmlDocument();
            try
            {
                // confirm validity
                xmlDomRep.Load(xmlFilename);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                WsnUtils.WsnUtils.Die("Error: Could not load, or could not validate XML source file " + xmlFilename, helpString);
            }

            FileStream rawStream = null;
            BinaryWriter rawFile = null;
            try
            {
                // FileMode.Create truncates an existing file. With no explicit FileAccess the
                // stream opens for reading and writing, which the checksum pass needs to read its
                // own bytes back.
                rawStream = new FileStream(rawFilename, FileMode.Create);
                rawFile = new BinaryWriter(rawStream, Encoding.ASCII);
            }
            catch
            {
                WsnUtils.WsnUtils.Die("Error: Could not create or write to " + rawFilename, helpString);
            }

            // +-------------------------------------------+
            // | Parse XML document --> binary MIS
            // +-------------------------------------------+

            // dimension header - initialize to all 0
            rawFile.Write(PackLib.Pack("s", "GWF"));
            // Offset 3, just after the three marker bytes; it is patched at the end.
            int mis_bytes_field_pos = (int)rawFile.BaseStream.Position;
            rawFile.Write(PackLib.Pack("xx"));

            // get the version, module ID, hot swap ID fields 
            byte misFileFormatVersion = (byte)ParseInteger(xmlDomRep.DocumentElement.GetAttribute("version"), 8);
            // module-id is limited to 16 bits; version and hot-swap id are limited to 8 bits each.
            UInt16 moduleID = (UInt16)ParseInteger(xmlDomRep.DocumentElement.GetAttribute("module-id"), 16);
            byte hotSwapID = (byte)ParseInteger(xmlDomRep.DocumentElement.GetAttribute("hotswap-id"), 8);

            rawFile.Write(PackLib.Pack("<BHB", misFileFormatVersion, moduleID, hotSwapID));

            // write the name as string_8
            XmlNodeList deviceNames = xmlDomRep.DocumentElement.GetElementsByTagName("name");
            WriteString(rawFile, GetTextContent(deviceNames.Item(0)));


            // write the height_t semaphore_delay parameter: seconds (after reset) before
            // the semaphore begins reporting device state conditions
            rawFile.Write(PackLib.Pack("xxxx"));
            // Written as one byte after the four zero bytes; ParseInteger caps it at 255.
            rawFile.Write(PackLib.Pack("B", ParseInteger(xmlDomRep.DocumentElement.GetAttribute("semaphore-time"), 8)));

            // write the num_channels field
            XmlNodeList cisElements = xmlDomRep.DocumentElement.GetElementsByTagName("cis");
            // Counts every cis descendant of the root element.
            rawFile.Write(PackLib.Pack("B", cisElements.Count));


            // +-------------------------------------------+
            // | CIS Section
            // +-------------------------------------------+

            // store the position in the rawFile so that we
            // can update it later with the #bytes to skip here
            //for type safety check
            int channel_space_field_pos = (int)rawFile.BaseStream.Position;
            // A one-byte placeholder that later holds the sum of reps over all channels. That sum
            // must stay at or below 255, or the patch's Pack throws OverflowException.
            rawFile.Write(PackLib.Pack("x"));

            // +-+ Parse the CIS XML data-nodes -+-+
            int nRepsInAllChannels = 0;
            for (int cis_i = 0; cis_i < cisElements.Count; cis_i++)
            {
                XmlElement elem = (XmlElement)cisElements.Item(cis_i);
                // The format version is passed so that each block writes only the fields that
                // version carries.
                nRepsInAllChannels += ParseCis(rawFile, elem, misFileFormatVersion);
            }

            // +
            // +  MIS Section
            // +

            // write the trailer header MIS id string
            rawFile.Write(PackLib.Pack("s", "PMM"));

            // put the channel space in
            int endPosOfMIS = (int)rawFile.BaseStream.Position;
            // Both patches happen before the checksum read, so the summed bytes match what ends up
            // in the file.
            rawFile.Seek(channel_space_field_pos, SeekOrigin.Begin);
            rawFile.Write(PackLib.Pack("B", nRepsInAllChannels));
            

            // update the total mis bytes field
            rawFile.Seek(mis_bytes_field_pos, SeekOrigin.Begin);
            // The total includes the two checksum bytes written after endPosOfMIS; a trailer
            // ending at offset 100 stores 102.
            rawFile.Write(PackLib.Pack("<H", endPosOfMIS + sizeof(ushort)));

            // rewind the file ptr to the beginning of the stream
            rawFile.BaseStream.Position = 0;

            // read in the file's content and add up its bytes (where the bytes start summing after
            // the checksum in the header of the file)
            int nRawFileBytes = endPosOfMIS;
            Byte[] rawFileData = new Byte[nRawFileBytes];
            // Reads from offset 0 up to the end of "PMM", which includes the marker and both
            // patched header fields.
            rawFile.BaseStream.Read(rawFileData, 0, nRawFileBytes);
            uint sum = 0;
            // The mask keeps a running 16-bit sum, so 0xFFFF plus a byte of 0x02 becomes 0x0001.
            foreach (byte b in rawFileData)
            {
                // only keep the lower 16 bits for the checksum
                sum = (sum + b) & 0xffff;
            }

            // write the checksum
            rawFile.Seek(endPosOfMIS, SeekOrigin.Begin);
            // The sum is below 65536, so it always fits 'H'.
            rawFile.Write(PackLib.Pack("<H", sum));

            // Closing the writer flushes the checksum into the file before Main reads it again.
            rawFile.Close();
            // MIS raw binary file is constructed
            rawStream.Dispose();

        }



        static void Main(string[] args)
        {
            // Needed to get deserialization to properly convert floats.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            if (args.Length != 7)
                WsnUtils.WsnUtils.Die("Error: Wrong number of arguments", helpString);

            if (args[0].Trim() != "-m")
                WsnUtils.WsnUtils.Die("Error: Did not find -m flag at correct location", helpString);

            if (args[2].Trim() != "-b")
                WsnUtils.WsnUtils.Die("Error: Did not find -b flag at correct location", helpString);

            if (args[4].Trim() != "-r")
                WsnUtils.WsnUtils.Die("Error: Did not find -r flag at correct location", helpString);

            // The flag values sit at positions 1, 3 and 5, and the XML source comes last.
            string misFilename = args[1].Trim();
            string misBinFilename = args[3].Trim();
            string rawFilename = args[5].Trim();
            string misXmlFilename = args[6].Trim();

            MisXmlToBinary(misXmlFilename, rawFilename);
            
            byte[] rawFileData = null;
            try
            {
                // Reading from disk makes both derived files use exactly the bytes MisXmlToBinary
                // wrote, checksum included.
                rawFileData = File.ReadAllBytes(rawFilename);
            }
            catch (Exception)
            {
                WsnUtils.WsnUtils.Die("Error: Could not reopen " + rawFilename + " for read access", helpString);
            }

            List<byte> misBinData = new List<byte>();
            misBinData.Add(0xff);           // silicon ID perpetually locked at this value

            // Each raw byte is written with its bit order mirrored, bit 7 to bit 0 and so on: 0x47
            // becomes 0xE2 and 0x01 becomes 0x80. The output is one byte longer than the raw file
            // because of the leading 0xFF.
            foreach (byte b in rawFileData)
            {
                byte reversedByte = 0;
                if ((b & 0x80) != 0)
                    reversedByte |= 0x01;

                if ((b & 0x40) != 0)
                    reversedByte |= 0x02;

                if ((b & 0x20) != 0)
                    reversedByte |= 0x04;

                if ((b & 0x10) != 0)
                    reversedByte |= 0x08;

                if ((b & 0x08) != 0)
                    reversedByte |= 0x10;

                if ((b & 0x04) != 0)
                    reversedByte |= 0x20;

                if ((b & 0x02) != 0)
                    reversedByte |= 0x40;

                if ((b & 0x01) != 0)
                    reversedByte |= 0x80;

                misBinData.Add(reversedByte);
            }

            try
            {
                File.WriteAllBytes(misBinFilename, misBinData.ToArray());
            }
            catch (Exception)
            {
                WsnUtils.WsnUtils.Die("Error: Could not write to " + misBinFilename, helpString);
            }

            // convert the image to hex and create MIS image file
            {
                // The text image begins with one digit chosen by the file name, followed by two
                // uppercase hex digits per raw byte, not per mirrored byte.
                String s = String.Empty;

                // insert the image download mark?
                if (misFilename.IndexOf("WSN-TARGET") == -1)
                    s += 1;
                else
                    s += 0;

                // A byte of 0x0A becomes "0A"; PadLeft supplies the leading zero.
                foreach (byte b in rawFileData)
                    s += (Convert.ToString(b, 16).PadLeft(2, '0').ToUpper());

                try
                {
                    // The image is written as ASCII bytes with no line breaks.
                    File.WriteAllBytes(misFilename, System.Text.Encoding.ASCII.GetBytes(s));
                }
                catch (Exception)
                {
                    WsnUtils.WsnUtils.Die("Error: Could not write to " + misFilename, helpString);
                }
            }
        }
    }

    internal abstract class PackLib
    {
        /// <summary>
        /// Walks fmt one character at a time, taking the next argument for each value code and
        /// appending its bytes. 'x' adds a zero byte without an argument, and digits build a width
        /// that only the next 's' uses. Numeric codes take BitConverter's host byte order, so
        /// '&lt;' keeps that order, '&gt;' reverses each later field's bytes, and each call starts
        /// unreversed. On a little-endian host, Pack("&lt;HBB", 0x1234, 5, 2) gives 34 12 05 02.
        /// Too few arguments throw IndexOutOfRangeException, and out-of-range values make the
        /// Convert call throw OverflowException.
        /// </summary>
        public static byte[] Pack(string fmt, params object[] args)
        {
            int argp = 0;
            int i;
            List<byte> packed = new List<byte>();
            List<byte> temp = new List<byte>();

            bool bigEndian = false;

            // width for built-in types
            //  1: byte/bool/char
            //  2: int16/uint16
            //  4: int32/uint32
            //  8: int64/uint64
            //  num: int converted by: Add(atoi(num)) for '0'<=num<='9'
            int w = 0;

            for (i = 0; i < fmt.Length; i++)
            {
                temp.Clear();

                switch (fmt[i])
                {
                    case '>': // big endian
                        bigEndian = true;
                        break;
                    case '<': // little endian
                        bigEndian = false;
                        break;
                    case 'x':
                        temp.Add(0); // 0 byte
                        break;
                    case 'c': // char
                        // Keeps only the first byte of the character's UTF-16 value.
                        temp.Add(BitConverter.GetBytes(Convert.ToChar(args[argp]))[0]);
                        argp++;
                        break;
                    case 'b': // signed char
                        // 'b' and 'B' range-check through Convert, widen to short and keep its
                        // first byte; on a little-endian host, -16 becomes F0.
                        temp.Add(BitConverter.GetBytes((short)Convert.ToSByte(args[argp]))[0]);
                        argp++;
                        break;
                    case 'B': // unsigned char
                        temp.Add(BitConverter.GetBytes((short)Convert.ToByte(args[argp]))[0]);
                        argp++;
                        break;
                    case '?': // bool
                        temp.Add(BitConverter.GetBytes(Convert.ToBoolean(args[argp]))[0]);
                        argp++;
                        break;
                    case 'h': // short
                        temp.AddRange(BitConverter.GetBytes(Convert.ToInt16(args[argp])));
                        argp++;
                        break;
                    case 'H': // uint16
                        temp.AddRange(BitConverter.GetBytes(Convert.ToUInt16(args[argp])));
                        argp++;
                        break;
                    case 'i':
                    case 'l': // int32
                        temp.AddRange(BitConverter.GetBytes(Convert.ToInt32(args[argp])));
                        argp++;
                        break;
                    case 'I':
                    case 'L': // uint32
                        temp.AddRange(BitConverter.GetBytes(Convert.ToUInt32(args[argp])));
                        argp++;
                        break;
                    case 'q': // int64
                        temp.AddRange(BitConverter.GetBytes(Convert.ToInt64(args[argp])));
                        argp++;
                        break;
                    case 'Q': // uint64
                        temp.AddRange(BitConverter.GetBytes(Convert.ToUInt64(args[argp])));
                        argp++;
                        break;
                    case 'f': // float
                        temp.AddRange(BitConverter.GetBytes(Convert.ToSingle(args[argp])));
                        argp++;
                        break;
                    case 'd': // double
                        temp.AddRange(BitConverter.GetBytes(Convert.ToDouble(args[argp])));
                        argp++;
                        break;
                    case 's': // char[]
                        temp.Clear();
                        // 'w'idth has to be set!
                        for (int j = 0; j < ((string)args[argp]).Length; j++)
                            temp.Add(BitConverter.GetBytes(((string)args[argp])[j])[0]);

                        // add padding?
                        if (w > 0)
                        {
                            // With a width from preceding digits, "4s" on "GWF" gives 47 57 46 00
                            // and "2s" gives 47 57.
                            temp = temp.GetRange(0, Math.Min(w, temp.Count)); // strip if necessry
                            while (temp.Count < w)
                                temp.Add(0);

                            w = 0;
                        }

                        argp++;
                        break;
                    case '0': // bit-width accumulator
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        int digit;
                        int.TryParse(fmt[i].ToString(), out digit);
                        // Digits accumulate in decimal, so "12s" sets w to 12 before the 's'.
                        w = w * 10 + digit;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("fmt", fmt, "Unsupported format specifier used");
                }

                // change to big-endian?
                if(bigEndian && fmt[i] != 's' && fmt[i] != 'p')
                    temp.Reverse();

                // Only numeric fields are reversed for '>'; string bytes keep their order.
                packed.AddRange(temp);
            }

            return packed.ToArray();
        }


        public static object[] Unpack(string fmt, byte[] s)
        {
            throw new ArgumentOutOfRangeException("fmt", fmt, "Unpack is not implemented.");
        }
    }
}

namespace WsnBuild.XmlMis
{
    /// <summary>
    /// XmlSerializer model of a &lt;range&gt; element: type, unit and id come from attributes,
    /// while low, high and default are child elements read as floats.
    /// </summary>
    public class range
    {
        [XmlAttribute]
        public string type;
        [XmlAttribute]
        public string unit;
        [XmlAttribute]
        public string id;

        public float low;
        public float high;

        // 'default' is a c# keyword
        [XmlElement(ElementName = "default")]
        public float rangeDefault;
    };

    /// <summary>
    /// Maps a &lt;cis&gt; element; reps and points are attributes read as decimal. Because range
    /// carries [XmlElement], ranges are repeated &lt;range&gt; children directly under cis rather
    /// than inside a wrapper element.
    /// </summary>
    public class cis
    {
        [XmlAttribute]
        public string type;
        [XmlAttribute]
        public string id;

        [XmlAttribute]
        public decimal reps;
        [XmlAttribute]
        public decimal points;

        [XmlAttribute]
        public string lvprop;

        public string name;

        public int depth;
        [XmlElement]
        public range[] range;

        public int relaxedTimeStamp;

    }

    /// <summary>
    /// Root &lt;mis&gt; model: the hotswap-id and module-id attribute names are mapped onto fields,
    /// and cis elements repeat directly under the root.
    /// </summary>
    public class mis
    {
        [XmlAttribute]
        public string version;
        [XmlAttribute(AttributeName="hotswap-id")]
        public string hotswapid;
        [XmlAttribute(AttributeName="module-id")]
        public string moduleid;
        [XmlAttribute]
        public string architecture;

        public string name;

        [XmlElement]
        public cis[] cis;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances while
        /// deserializing.
        /// </summary>
        public mis() {
        }

        /// <summary>
        /// Deserializes the file into a separate instance and copies its fields, because a
        /// constructor cannot replace the object being built. A document that does not fit the
        /// model makes Deserialize throw InvalidOperationException.
        /// </summary>
        public mis(string filename)
        {
            // Deserialize the MIS XML file.
            System.Xml.Serialization.XmlSerializer ser =
                new XmlSerializer(typeof(mis));

            // A reader is needed to read the XML document.
            TextReader textReader = new StreamReader(filename);

            mis obj = (mis)ser.Deserialize(textReader);
            textReader.Close();

            this.version = obj.version;
            this.hotswapid = obj.hotswapid;
            this.moduleid = obj.moduleid;
            this.architecture = obj.architecture;
            this.name = obj.name;
            this.cis = obj.cis;
        }
    }
}
