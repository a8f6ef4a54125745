/*
 * Client proxy for an HTTP GET web service operation, SelectStudies, which sends a where string as
 * a URL parameter and reads back an XML array of study records. The synchronous call and the
 * Begin/End pair use the same operation name and URL suffix. EndSelectStudies must be given the
 * IAsyncResult returned by BeginSelectStudies. StudyObject's public fields map by name to XML
 * elements in the service namespace.
 */
using System;
using System.Xml.Serialization;

namespace DrateZoRemote
{
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class RemoteStudy : System.Web.Services.Protocols.HttpGetClientProtocol {
		/// <summary>
		/// Url is the service base, and each call appends "/SelectStudies" to it.
		/// </summary>
		public RemoteStudy(string url) {
			this.Url = url;
		}
	
		[System.Web.Services.Protocols.HttpMethodAttribute(typeof(System.Web.Services.Protocols.XmlReturnReader), typeof(System.Web.Services.Protocols.UrlParameterWriter))]
		[return: System.Xml.Serialization.XmlRootAttribute("ArrayOfStudyObject", Namespace="http://dicom.example/", IsNullable=true)]
		public StudyObject[] SelectStudies(string where) {
			return ((StudyObject[])(this.Invoke("SelectStudies", (this.Url + "/SelectStudies"), new object[] {
						where})));
		}
	
		public System.IAsyncResult BeginSelectStudies(string where, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("SelectStudies", (this.Url + "/SelectStudies"), new object[] {
						where}, callback, asyncState);
		}
	
		public StudyObject[] EndSelectStudies(System.IAsyncResult asyncResult) {
			return ((StudyObject[])(this.EndInvoke(asyncResult)));
		}
	}

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dicom.example/")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://dicom.example/", IsNullable=true)]
	public class ArrayOfStudyObject {
		[System.Xml.Serialization.XmlElementAttribute("StudyObject", IsNullable=true)]
		public StudyObject[] StudyObject;
	}

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://dicom.example/")]
	public class StudyObject {
		public int SEQ_NO;
	
		public string VOLUME;
	
		public string LOCATION;
	
		public string PATH;
	
		public string REF_FILE;
	
		public string STUDY_DT;
	
		public string PatientID;
	
		public string PatientName;
	
		public string StudyDate;
	
		public string StudyTime;
	
		public string StudyID;
	
		public string Modality;
	}
}
