/*
 * Plain data holders for a parsed study: a tagged element with its VR, value count and value; an
 * instance pairing a path with its elements; a study holding both lists; and a pair of raw byte
 * buffers.
 */
using System.Collections;

namespace DrateZo
{
	public enum VR
	{
		NONE = 0,
		AE,
		AS,
		CS,
		DA,
		DS,
		DT,
		IS,
		LO,
		LT,
		PN,
		SH,
		ST,
		SL,
		SS,
		TM,
		UI,
		UT,
		UL,
		US,
		UN,
		CTX
	};

	public class DataElementObject
	{
		public readonly uint tag;
		public readonly VR vr;
		public readonly int vm;
		/// <summary>
		/// Null when vm is 0, the single value when vm is 1, and otherwise an ArrayList holding all
		/// the values.
		/// </summary>
		public readonly object value;

		public DataElementObject(uint tag, VR vr, int vm, object value)
		{
			this.tag = tag;
			this.vr = vr;
			this.vm = vm;
			this.value = value;
		}
	}

	public class SOPInstanceObject
	{
		public readonly string path;
		public readonly ArrayList data;

		public SOPInstanceObject(string path, ArrayList data)
		{
			this.path = path;
			this.data = data;
		}
	}

	public class DicomStudy
	{
		public ArrayList el;
		public ArrayList fl;
		
		public DicomStudy()
		{
			el = new ArrayList();
			fl = new ArrayList();
		}
	}

	public class RawCache
	{
		public byte[] dataElm;
		public byte[] instDir;

		public RawCache()
		{
		}
	}
}
