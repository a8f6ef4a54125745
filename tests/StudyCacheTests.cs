/*
 * Builds study cache images byte by byte and loads each from a temporary file through a file URI.
 * The tests then check the parsed elements and instances, or that a broken image raises
 * FormatException. Cache puts a 32-bit size before each section, and each instance reference is a
 * byte offset into the element section.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using DrateZo;
using Xunit;

public class StudyCacheTests
{
    // A study cache: the data element section and the instance directory, each behind its size.
    static byte[] Cache(byte[] elements, byte[] instances)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(elements.Length);
        w.Write(elements);
        w.Write(instances.Length);
        w.Write(instances);
        return ms.ToArray();
    }

    // One instance entry: length, offset of the reference table, UTF-16 path, then the table.
    static byte[] Instance(string path, params uint[] refs)
    {
        byte[] p = Encoding.Unicode.GetBytes(path + "\0");
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // A 6-byte header comes first, then the path and 8 bytes per reference. For "b.dcm" the
        // path with its terminator is 12 bytes, so the table starts at 18, and two references make
        // the entry 34 bytes.
        w.Write((uint)(6 + p.Length + 8 * refs.Length));
        w.Write((ushort)(6 + p.Length));
        w.Write(p);
        foreach (uint r in refs) {
            // Each reference is a zero word followed by an element's offset within the element
            // section.
            w.Write(0u);
            w.Write(r);
        }
        return ms.ToArray();
    }

    static DicomStudy Load(byte[] cache)
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, cache);
        try {
            // The finally block removes the file even when loading throws.
            return new StudyCache().GetRemoteDicomStudy(new Uri(file).AbsoluteUri);
        } finally {
            File.Delete(file);
        }
    }

    [Fact]
    public void LoadsRemoteStudy()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        Elements.Write(w, 0x0008, 0x0008, "CS", Elements.Text("ORIGINAL\\PRIMARY "));
        // Offsets are taken before each write. The 17-character CS value pads to 18, so name is 8
        // + 18 = 26, and the 10-byte name value puts size at 26 + 18 = 44.
        uint name = (uint)ms.Position;
        Elements.Write(w, 0x0010, 0x0010, "PN", Elements.Text(" Doe^John "));
        uint size = (uint)ms.Position;
        Elements.Write(w, 0x0028, 0x0010, "US", Elements.Us(512, 256));
        Elements.Write(w, 0x0010, 0x0020, "LO", new byte[0]);
        byte[] instances = Combine(Instance("a/\u00fc1.dcm", name, size), Instance("b.dcm", 0, name + 2));

        StudyCache cache = new StudyCache();
        cache.Initialize();
        DicomStudy study = Load(Cache(ms.ToArray(), instances));
        cache.Uninitialize();

        Assert.Equal(4, study.el.Count);
        DataElementObject type = (DataElementObject)study.el[0];
        Assert.Equal(VR.CS, type.vr);
        // The value splits on the backslash with the trailing pad space gone; the name below also
        // loses its leading and trailing spaces.
        Assert.Equal(new ArrayList { "ORIGINAL", "PRIMARY" }, (ArrayList)type.value);
        DataElementObject patient = (DataElementObject)study.el[1];
        Assert.Equal(0x00100010u, patient.tag);
        Assert.Equal(1, patient.vm);
        Assert.Equal("Doe^John", patient.value);
        DataElementObject rows = (DataElementObject)study.el[2];
        Assert.Equal(VR.US, rows.vr);
        Assert.Equal(new ArrayList { (ushort)512, (ushort)256 }, (ArrayList)rows.value);
        DataElementObject empty = (DataElementObject)study.el[3];
        Assert.Equal(0, empty.vm);
        Assert.Null(empty.value);

        Assert.Equal(2, study.fl.Count);
        SOPInstanceObject first = (SOPInstanceObject)study.fl[0], second = (SOPInstanceObject)study.fl[1];
        Assert.Equal("a/\u00fc1.dcm", first.path);
        Assert.Equal(new ArrayList { patient, rows }, first.data);
        Assert.Equal("b.dcm", second.path);
        // Offset 0 resolves to the first element, while name + 2 = 28 falls inside the name
        // element and yields a null in its place.
        Assert.Equal(new ArrayList { type, null }, second.data);
    }

    static byte[] Combine(params byte[][] parts)
    {
        MemoryStream ms = new MemoryStream();
        foreach (byte[] part in parts)
            ms.Write(part, 0, part.Length);
        return ms.ToArray();
    }

    [Fact]
    public void MalformedBufferGivesFormatException()
    {
        byte[] element = new byte[] { 0x10, 0, 0x10, 0, (byte)'P', (byte)'N', 2, 0, (byte)'A', (byte)'B' };
        byte[] entry = Instance("c.dcm", 0);
        byte[] longEntry = (byte[])entry.Clone();
        // The low byte of the length field grows by one, so the entry claims 27 bytes with only 26
        // present.
        longEntry[0]++;
        byte[] farTable = (byte[])entry.Clone();
        // The reference table offset is set one byte past the end of the 26-byte entry.
        farTable[4] = (byte)(entry.Length + 1);
        // Each buffer breaks a size rule at a different level: the two section sizes, an element's
        // header, long length or value, an instance entry's header or length, or its table offset.
        byte[][] malformed = {
            new byte[7],
            Combine(BitConverter.GetBytes(1), new byte[4]),
            Combine(BitConverter.GetBytes(0), BitConverter.GetBytes(1)),
            Cache(new byte[7], new byte[0]),
            Cache(new byte[] { 0x10, 0, 0x10, 0, (byte)'O', (byte)'B', 0, 0 }, new byte[0]),
            Cache(new byte[] { 0x10, 0, 0x10, 0, (byte)'P', (byte)'N', 4, 0, (byte)'A', (byte)'B' }, new byte[0]),
            Cache(element, new byte[5]),
            Cache(element, longEntry),
            Cache(element, farTable),
        };
        foreach (byte[] buf in malformed)
            Assert.Throws<FormatException>(() => Load(buf));
    }
}
