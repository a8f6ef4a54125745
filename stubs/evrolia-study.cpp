// Plain stand-in for the vendor's native evrolia-study.dll, which can't be had. It exports only the
// two functions that StudyCache calls; both answer S_OK. The other imports have no caller.
extern "C" int InitializeStudyCacheBuffer(int logon)
{
    return 0;
}

extern "C" int UninitializeStudyCacheBuffer()
{
    return 0;
}
