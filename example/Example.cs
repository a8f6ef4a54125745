using System;
using System.Collections;
using System.Reflection;
using DrateZo;
using DrateZoRemote;

namespace DrateZoExample
{
	/// <summary>
	/// Lists the studies that a where clause selects from the study web service, each with the
	/// elements and instances of its study cache. LOCATION is taken relative to the service URL.
	/// </summary>
	class Example
	{
		static void Main(string[] args)
		{
			if (args.Length < 2) {
				Console.WriteLine("usage: <service url> <where clause>");
				return;
			}
			StudyCache cache = new StudyCache();
			cache.Initialize();
			try {
				foreach (StudyObject s in new RemoteStudy(args[0]).SelectStudies(args[1])) {
					Console.Write("study");
					foreach (FieldInfo f in typeof(StudyObject).GetFields())
						Console.Write(" {0}={1}", f.Name, f.GetValue(s));
					Console.WriteLine();
					DicomStudy study = cache.GetRemoteDicomStudy(new Uri(new Uri(args[0] + "/"), s.LOCATION).AbsoluteUri);
					foreach (DataElementObject e in study.el)
						Console.WriteLine("  ({0:X4},{1:X4}) {2} {3}", e.tag >> 16, e.tag & 0xFFFF, e.vr,
							e.value is ArrayList ? string.Join("\\", ((ArrayList)e.value).ToArray()) : e.value);
					foreach (SOPInstanceObject i in study.fl)
						Console.WriteLine("  instance {0}: {1} elements", i.path, i.data.Count);
				}
			} finally {
				cache.Uninitialize();
			}
		}
	}
}
