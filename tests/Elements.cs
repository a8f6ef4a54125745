/*
 * Builds DICOM byte layouts for the tests. Write emits one element, Text and Us produce its value
 * bytes (padded text or little-endian 16-bit words), and WriteImage chains them into a whole file.
 */
using System.IO;
using System.Text;

// Writes elements in explicit VR little endian, the layout of both a DICOM data set and a study
// cache's data element section.
static class Elements
{
    public static void Write(BinaryWriter w, ushort group, ushort element, string vr, byte[] value)
    {
        w.Write(group);
        w.Write(element);
        w.Write(Encoding.ASCII.GetBytes(vr));
        // These four VRs take the long form, two zero bytes then a 32-bit length; every other VR
        // gets a 16-bit length, which holds at most 65535.
        if (vr == "OB" || vr == "OW" || vr == "SQ" || vr == "UN") {
            w.Write((ushort)0);
            w.Write(value.Length);
        } else {
            w.Write((ushort)value.Length);
        }
        w.Write(value);
    }

    public static byte[] Text(string s, char pad = ' ')
    {
        // An odd length gains one pad byte: MONOCHROME2, at 11 characters, becomes 12 with a
        // trailing space, and UIDs pass '\0' instead.
        return Encoding.ASCII.GetBytes(s.Length % 2 == 0 ? s : s + pad);
    }

    public static byte[] Us(params ushort[] values)
    {
        byte[] b = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++) {
            b[2 * i] = (byte)values[i];
            b[2 * i + 1] = (byte)(values[i] >> 8);
        }
        return b;
    }

    // An 8 x 8 monochrome 8-bit image as a DICOM file in explicit VR little endian.
    public static void WriteImage(string path)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
            // A 128-byte zero preamble and the DICM marker come before the first element.
            w.Write(new byte[128]);
            w.Write(Encoding.ASCII.GetBytes("DICM"));
            Write(w, 0x0002, 0x0010, "UI", Text("1.2.840.10008.1.2.1", '\0'));
            Write(w, 0x0008, 0x0016, "UI", Text("1.2.840.10008.5.1.4.1.1.7", '\0'));
            Write(w, 0x0008, 0x0018, "UI", Text("1.2.3.4.5", '\0'));
            Write(w, 0x0028, 0x0002, "US", Us(1));
            Write(w, 0x0028, 0x0004, "CS", Text("MONOCHROME2"));
            Write(w, 0x0028, 0x0010, "US", Us(8));
            Write(w, 0x0028, 0x0011, "US", Us(8));
            Write(w, 0x0028, 0x0100, "US", Us(8));
            Write(w, 0x0028, 0x0101, "US", Us(8));
            Write(w, 0x0028, 0x0102, "US", Us(7));
            Write(w, 0x0028, 0x0103, "US", Us(0));
            byte[] pixels = new byte[64];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i * 4);
            Write(w, 0x7FE0, 0x0010, "OB", pixels);
        }
    }
}
