/*
 * Downloads a binary study cache over HTTP and parses it into a DicomStudy of data elements and
 * instances. The buffer holds a 4-byte element section size, that section, a 4-byte instance
 * directory size, then the directory. ProcDataElementCache walks the element section first. It
 * fills the study's element list and a hashtable keyed by each element's byte offset within the
 * section. ProcInstanceDirectory must run afterwards, since each directory entry refers to
 * elements by those offsets. Native entry points are declared alongside, and Initialize and
 * Uninitialize simply forward to the native pair.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Collections;

namespace DrateZo
{
	public class StudyCache
	{
		[DllImport("evrolia-study.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static extern void InitializeStudyCacheBuffer(bool logon);

		[DllImport("evrolia-study.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static extern void UninitializeStudyCacheBuffer();

		[DllImport("evrolia-study.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static unsafe extern
		void* MapStudyCacheBuffer(string studyLoc,
			byte** dataElmPtr, uint* dataElmSize,
			byte** instDirPtr, uint* instDirSize);

		[DllImport("evrolia-study.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static unsafe extern
		void UnmapStudyCacheBuffer(void *ctx);

		[DllImport("evrolia-study.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static unsafe extern
		void* MapStudyCacheBuffer_(string studyDir,
			int study_cache_flag,
			byte** dataElmPtr, uint* dataElmSize,
			byte** instDirPtr, uint* instDirSize);

/*
 *	<StudyCache>
 */
		public void Initialize()
		{
			InitializeStudyCacheBuffer(false);
		}

		public void Uninitialize()
		{
			UninitializeStudyCacheBuffer();
		}

		public unsafe DicomStudy GetRemoteDicomStudy(string location)
		{
			byte[] buf;
			using (WebClient wc = new WebClient())
				buf = wc.DownloadData(location);
			// Eight bytes is the minimum: the two 4-byte size fields with both sections empty.
			if (buf == null || buf.Length < 8)
				throw new FormatException("Study cache buffer is too short.");
			DicomStudy study = new DicomStudy();

			fixed (byte *bp = &buf[0]) {
				byte *dataElmPtr, instDirPtr;
				uint dataElmSize, instDirSize;

				byte *ptr = bp;
				dataElmSize = *(uint *)ptr; ptr += 4;
				// Subtracting the 8 bytes of both size fields leaves the room for the element
				// section; a 100-byte buffer allows at most 92.
				if (dataElmSize > (uint)buf.Length - 8)
					throw new FormatException("Data element cache size exceeds buffer.");
				dataElmPtr = ptr;
				ptr += dataElmSize;
				instDirSize = *(uint *)ptr; ptr += 4;
				// With a 100-byte buffer and a 40-byte element section, the directory may be at
				// most 52 bytes; any bytes beyond it are ignored.
				if (instDirSize > (uint)buf.Length - 8 - dataElmSize)
					throw new FormatException("Instance directory size exceeds buffer.");
				instDirPtr = ptr;

				// Maps an element's byte offset within the element section to its
				// DataElementObject, so directory entries can refer to elements by position.
				Hashtable hash = new Hashtable();

				ProcDataElementCache(dataElmPtr, dataElmSize,
							study.el, hash);
				ProcInstanceDirectory(instDirPtr, instDirSize,
							study.fl, hash);
			}
			return study;
		}
		/// <summary>
		/// Header layout: 2-byte group, 2-byte element, 2-char VR, then either a 2-byte length
		/// (8-byte header) or, for SQ, OB, OW, OT and UN, two skipped bytes and a 4-byte length
		/// (12-byte header).
		/// </summary>
		private struct CDicomDataElement {
			public ushort	m_gtag;
			public ushort	m_etag;
			public unsafe byte*	m_vr;
			public uint	m_length;
			public uint	m_hsize;
			public unsafe void Parse(byte* ptr)
			{
				m_gtag = *(ushort *)ptr;
				m_etag = *(ushort *)(ptr + 2);
				// m_vr points into the buffer, so the struct is only usable while that buffer
				// stays pinned.
				m_vr = ptr + 4;
				if (isSQ() || isBLE()) {
					m_length = *(uint *)(ptr + 8);
					m_hsize = 12;
				} else {
					m_length = *(ushort *)(ptr + 6);
					m_hsize = 8;
				}
			}
			private unsafe bool isBLE()
			{
				return ((m_vr[0] == 'O' && (m_vr[1] == 'B' || m_vr[1] == 'W' || m_vr[1] == 'T'))
					|| (m_vr[0] == 'U' && m_vr[1] == 'N'));
			}
			private unsafe bool isSQ()
			{
				return (m_vr[0] == 'S' && m_vr[1] == 'Q');
			}
			public unsafe byte* next_ptr(byte *ptr)
			{
				return ptr + m_hsize + m_length;
			}
			private enum VARTYPE {
				VT_I2,
				VT_I4,
				VT_UI2,
				VT_UI4,
				VT_R4,
				VT_R8
			};
			public unsafe DataElementObject ToDataElementObject(byte *ptr)
			{
				// Group 0x0010 and element 0x0020 give tag 0x00100020.
				uint tag = m_gtag * 0x10000u + m_etag;
				// Zero-length elements get VR.NONE whatever their VR code is.
				if (m_length == 0)
					return new DataElementObject(tag,
						VR.NONE, 0, null);

				// VR codes not matched below, including SQ and OB, keep VR.NONE and produce no
				// values, so they end up with vm 0.
				VR vr = VR.NONE;
				ArrayList values = new ArrayList();
				byte *value_ptr = ptr + m_hsize;
				if (m_vr[0] == 'A') {
					if (m_vr[1] == 'E') {
						string_value(value_ptr, true,
							true, false, values); 
						vr = VR.AE;
					} else if (m_vr[1] == 'S') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.AS;
					}
				} else if (m_vr[0] == 'C') {
					if (m_vr[1] == 'S') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.CS;
					} else if (m_vr[1] == 'T') {
						binary_numeric_value(value_ptr,
							VARTYPE.VT_I2, values);
						vr = VR.CTX;
					}
				} else if (m_vr[0] == 'D') {
					if (m_vr[1] == 'A') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.DA;
					} else if (m_vr[1] == 'S') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.DS;
					} else if (m_vr[1] == 'T') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.DT;
					}
				} else if (m_vr[0] == 'I') {
					if (m_vr[1] == 'S') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.IS;
					}
				} else if (m_vr[0] == 'L') {
					if (m_vr[1] == 'O') {
						string_value(value_ptr, true,
							false, true, values);
						vr = VR.LO;
					} else if (m_vr[1] == 'T') {
						string_value(value_ptr, false,
							false, true, values);
						vr = VR.LT;
					}
				} else if (m_vr[0] == 'P') {
					if (m_vr[1] == 'N') {
						string_value(value_ptr, true,
							true, true, values);
						vr = VR.PN;
					}
				} else if (m_vr[0] == 'S') {
					if (m_vr[1] == 'H') {
						string_value(value_ptr, true,
							true, true, values);
						vr = VR.SH;
					} else if (m_vr[1] == 'T') {
						string_value(value_ptr, false,
							false, true, values);
						vr = VR.ST;
					} else if (m_vr[1] == 'L') {
						binary_numeric_value(value_ptr,
							VARTYPE.VT_I4, values);
						vr = VR.SL;
					} else if (m_vr[1] == 'S') {
						binary_numeric_value(value_ptr,
							VARTYPE.VT_I2, values);
						vr = VR.SS;
					}
				} else if (m_vr[0] == 'T') {
					if (m_vr[1] == 'M') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.TM;
					}
				} else if (m_vr[0] == 'U') {
					if (m_vr[1] == 'I') {
						string_value(value_ptr, true,
							true, false, values);
						vr = VR.UI;
					} else if (m_vr[1] == 'T') {
						string_value(value_ptr, false,
							false, true, values);
						vr = VR.UT;
					} else if (m_vr[1] == 'L') {
						binary_numeric_value(value_ptr,
							VARTYPE.VT_UI4, values);
						vr = VR.UL;
					} else if (m_vr[1] == 'S') {
						binary_numeric_value(value_ptr,
							VARTYPE.VT_UI2, values);
						vr = VR.US;
					}
				}

				// The value count follows what was actually parsed, not the declared length.
				if (values.Count == 0)
					return new DataElementObject(tag, vr, 0, null);
				else if (values.Count == 1)
					return new DataElementObject(tag, vr, 1, values[0]);
				else
					return new DataElementObject(tag, vr, values.Count, values);
			}
			/// <summary>
			/// Splits on backslashes when multiValue is set, optionally trimming bytes up to and
			/// including space from both ends of each part. Empty leading or middle parts are kept
			/// as empty strings, but nothing is added after a final backslash. The bytes ' A\B '
			/// yield 'A' and 'B'.
			/// </summary>
			private unsafe void string_value(byte *value_ptr,
				bool multiValue, bool trimSpace, bool multiByte,
				ArrayList values)
			{
				byte *begin = value_ptr;
				byte *end = begin + m_length;
				while (begin < end) {
					if (trimSpace)
						while (begin < end && 
							(!multiValue || *begin != '\\') && *begin <= ' ')
							begin++;
					if (begin == end)
						break;

					byte *ptr = begin;
					while (begin < end && (!multiValue || *begin != '\\'))
						begin++;

					byte *p = begin;
					if (trimSpace)
						while (ptr < p && p[-1] <= ' ')
							p--;
					if (ptr == p)
						values.Add(string.Empty);
					else if (multiByte)
						values.Add(new string((sbyte *)ptr, 0, (int)(p - ptr)));
					else
						values.Add(new string((sbyte *)ptr, 0, (int)(p - ptr)));
					if (begin < end && *begin == '\\')
						begin++;
				}
			}
			/// <summary>
			/// Reads as many whole values of the given width as fit in m_length and ignores
			/// leftover bytes; a length of 7 with VT_I4 gives one int and skips 3 bytes.
			/// </summary>
			private unsafe void binary_numeric_value(byte *value_ptr, VARTYPE vt,
				ArrayList values)
			{
				byte *begin = value_ptr;
				byte *end = begin + m_length;
				int size = (vt == VARTYPE.VT_I2 || vt == VARTYPE.VT_UI2) ? 2
					: (vt == VARTYPE.VT_R8 ? 8 : 4);
				while (end - begin >= size)
				{
					switch (vt) {
					case VARTYPE.VT_I2:
						values.Add(*(short *)(begin));
						begin += 2;
						break;
					case VARTYPE.VT_I4:
						values.Add(*(int *)(begin));
						begin += 4;
						break;
					case VARTYPE.VT_UI2:
						values.Add(*(ushort *)(begin));
						begin += 2;
						break;
					case VARTYPE.VT_UI4:
						values.Add(*(uint *)(begin));
						begin += 4;
						break;
					case VARTYPE.VT_R4:
						values.Add(*(float *)(begin));
						begin += 4;
						break;
					case VARTYPE.VT_R8:
						values.Add(*(double *)(begin));
						begin += 8;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Walks elements laid back to back, checking that each header and value fit before
		/// parsing. The pointer always advances by at least 8, so offsets used as hashtable keys
		/// never repeat.
		/// </summary>
		private static unsafe void ProcDataElementCache(byte* dataElmPtr, uint dataElmSize,
				ArrayList el, Hashtable hash)
		{
			byte *ptr = dataElmPtr;
			byte *dataElmEnd = ptr + dataElmSize;
			CDicomDataElement de = new CDicomDataElement();
			while (ptr < dataElmEnd) {
				uint remaining = (uint)(dataElmEnd - ptr);
				// The 8-byte check comes first because HeaderSize reads the VR at bytes 4 and 5.
				if (remaining < 8 || remaining < HeaderSize(ptr))
					throw new FormatException("Data element header exceeds cache buffer.");
				de.Parse(ptr);
				// Comparing against remaining minus the header, rather than adding the length to
				// the pointer, keeps a huge 32-bit length from wrapping.
				if (de.m_length > remaining - de.m_hsize)
					throw new FormatException("Data element length exceeds cache buffer.");
				uint pos = (uint)(ptr - dataElmPtr);
				DataElementObject deo = de.ToDataElementObject(ptr);
				el.Add(deo);
				hash.Add(pos, deo);
				ptr = de.next_ptr(ptr);
			}
		}

		/// <summary>
		/// Mirrors the long-header rule in CDicomDataElement.Parse so the header size can be
		/// checked before Parse reads the length.
		/// </summary>
		private static unsafe uint HeaderSize(byte* ptr)
		{
			byte v0 = ptr[4], v1 = ptr[5];
			bool longHeader = (v0 == 'S' && v1 == 'Q')
				|| (v0 == 'O' && (v1 == 'B' || v1 == 'W' || v1 == 'T'))
				|| (v0 == 'U' && v1 == 'N');
			return longHeader ? 12u : 8u;
		}

		/// <summary>
		/// Each entry has a 4-byte total length, then a 2-byte offset to its reference list. A
		/// null-terminated UTF-16 path starts at byte 6, followed by 8-byte records whose second 4
		/// bytes hold an element offset.
		/// </summary>
		private static unsafe void ProcInstanceDirectory(byte* instDirPtr, uint instDirSize,
				ArrayList fl, Hashtable hash)
		{
			byte *ptr = instDirPtr;
			byte *instDirEnd = ptr + instDirSize;
			while (ptr < instDirEnd) {
				uint remaining = (uint)(instDirEnd - ptr);
				if (remaining < 6)
					throw new FormatException("Instance entry header exceeds directory buffer.");
				uint length = *(uint *)(ptr);
				ushort offset = *(ushort *)(ptr + 4);
				// A length of at least 6 guarantees the loop advances, and the offset check keeps
				// the records from starting past the entry.
				if (length < 6 || length > remaining || offset > length)
					throw new FormatException("Instance entry length exceeds directory buffer.");
				byte *entryEnd = ptr + length;
				char *path = (char *)(ptr + 6);
				int path_length = 0;
				// Stops at a null char or at the entry end, so an unterminated path is cut at the
				// entry boundary.
				for (char *p = path; (byte *)(p + 1) <= entryEnd && *p != 0; p++)
					path_length++;

				ArrayList data = new ArrayList();
				for (byte *_ptr = ptr + offset;
					entryEnd - _ptr >= 8; _ptr += 8) {
					uint pos = *(uint *)(_ptr + 4);
					// The key must be a uint like those added in ProcDataElementCache. An offset
					// with no element at that exact position adds null, since the Hashtable
					// indexer returns null for a missing key.
					data.Add(hash[pos]);
				}
				fl.Add(new SOPInstanceObject(new string(path, 0, path_length), data));
				ptr += length;
			}
		}

		/// <summary>
		/// Copies count bytes four at a time, then the last 0 to 3 singly; 11 bytes take two word
		/// copies and three byte copies. dst must be non-empty because &amp;dst[0] is taken.
		/// </summary>
		private static unsafe void Copy(byte *src, byte[] dst, uint count)
		{
			fixed (byte *_dst = &dst[0]) {
				byte *_src = src, _dst_ = _dst;
				for (uint i = count >> 2; i != 0; i--) {
					*(uint *)_dst_ = *(uint *)_src;
					_dst_ += 4;
					_src += 4;
				}
				count &= 3;
				for (; count != 0; count--) {
					*_dst_ = *_src;
					_dst_++;
					_src++;
				}
			}
		}
	}
}
