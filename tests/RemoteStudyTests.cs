/*
 * Starts a Python HTTP server for each test and queries it through RemoteStudy. The tests check
 * which rows a where clause returns, and that a returned LOCATION joined to the server URL loads
 * as a study cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DrateZo;
using DrateZoRemote;
using Xunit;

// Asks the study web-service stand-in of stubs/, started on a free port for each test.
public class RemoteStudyTests : IDisposable
{
    readonly Process server;
    readonly string url;

    public RemoteStudyTests()
    {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "study_server.py");
        // The argument 0 and the port read back from the first output line let each test use a
        // free port; ReadLine blocks until the script prints it.
        ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + script + "\" 0");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        server = Process.Start(psi);
        url = "http://127.0.0.1:" + server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }

    [Fact]
    public void SelectStudiesReturnsMatchingRows()
    {
        StudyObject[] studies = new RemoteStudy(url).SelectStudies("Modality = 'CT'");

        // Rows 1 and 3 match, in that order, so studies[1] is the row with SEQ_NO 3.
        Assert.Equal(new[] { 1, 3 }, studies.Select(s => s.SEQ_NO));
        Assert.Equal("Yamada^Taro", studies[1].PatientName);
        Assert.Equal("20261105", studies[1].StudyDate);
        DicomStudy study = new StudyCache().GetRemoteDicomStudy(url + "/" + studies[1].LOCATION);
        Assert.Single(study.fl);
    }

    [Fact]
    public void BeginEndSelectStudiesReturnsMatchingRows()
    {
        RemoteStudy remote = new RemoteStudy(url);
        IAsyncResult ar = remote.BeginSelectStudies("PatientID = 'P0002'", null, null);
        // With no callback given, EndSelectStudies waits for the request to finish and returns its
        // rows.
        StudyObject[] studies = remote.EndSelectStudies(ar);

        StudyObject study = Assert.Single(studies);
        Assert.Equal(2, study.SEQ_NO);
        Assert.Equal("MR", study.Modality);
        Assert.Equal("study2.cache", study.LOCATION);
    }
}
