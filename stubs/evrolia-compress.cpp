// Stand-in for the vendor's native codec evrolia-compress.dll, which can't be had. It exports the
// three functions that EVROLIACompress imports and does the work through DCMTK.
#include "dcmtk/dcmdata/dctk.h"
#include "dcmtk/dcmjpeg/djencode.h"
#include "dcmtk/dcmjpeg/djdecode.h"
#include "dcmtk/dcmjpeg/djrploss.h"
#include "dcmtk/dcmimgle/dcmimage.h"
#include "dcmtk/dcmimage/diregist.h"
#include "dcmtk/dcmimage/dipipng.h"
#include <codecvt>
#include <locale>
#include <string>

typedef std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> utf16;
static const unsigned E_FAIL = 0x80004005u;

// Writes text into the caller's buffer, never more than capacity characters with the terminator.
static unsigned reply(unsigned hr, const std::string &text, int capacity, char16_t *message)
{
    if (message == nullptr || capacity <= 0)
        return hr;
    std::u16string s = utf16().from_bytes(text);
    size_t n = s.size() < (size_t)capacity ? s.size() : (size_t)capacity - 1;
    s.copy(message, n);
    message[n] = 0;
    return hr;
}

extern "C" unsigned InitCompress()
{
    DJEncoderRegistration::registerCodecs();
    DJDecoderRegistration::registerCodecs();
    return 0;
}

extern "C" unsigned UninitCompress()
{
    DJEncoderRegistration::cleanup();
    DJDecoderRegistration::cleanup();
    return 0;
}

// ts: 0-5 a DICOM transfer syntax, 6 a PNG file. opt: bits 0-7 the JPEG quality (0: default),
// bits 8-11 what re-compression of an already compressed source may do.
extern "C" unsigned Compress(const char16_t *src, const char16_t *dst, int ts, int opt,
    int capacity, char16_t *message)
{
    static const E_TransferSyntax xfers[] = { EXS_LittleEndianImplicit, EXS_LittleEndianExplicit,
        EXS_JPEGProcess1, EXS_JPEGProcess2_4, EXS_JPEGProcess14, EXS_JPEGProcess14SV1 };
    if (ts < 0 || ts > 6)
        return reply(E_FAIL, "unknown transfer syntax " + std::to_string(ts), capacity, message);
    std::string src_path = utf16().to_bytes(src), dst_path = utf16().to_bytes(dst);
    DcmFileFormat ff;
    OFCondition cond = ff.loadFile(src_path.c_str());
    if (cond.bad())
        return reply(E_FAIL, std::string("cannot read: ") + cond.text(), capacity, message);
    DcmDataset *ds = ff.getDataset();
    DcmXfer from(ds->getOriginalXfer());
    bool lossy = ts == 2 || ts == 3;
    if (from.isEncapsulated() && ts >= 2) {
        int bit = (ts < 6 && from.getXfer() == xfers[ts]) ? 8
            : from.isLossless() ? (lossy ? -1 : 9) : (lossy ? 11 : 10);
        if (bit < 0 || !(opt & (1 << bit)))
            return reply(E_FAIL, std::string("re-compression not allowed from ") + from.getXferName(),
                capacity, message);
    }
    if (ts == 6) {
        DicomImage image(&ff, from.getXfer());
        if (image.getStatus() != EIS_Normal)
            return reply(E_FAIL, std::string("cannot decode: ") + DicomImage::getString(image.getStatus()),
                capacity, message);
        if (image.isMonochrome())
            image.setMinMaxWindow();
        DiPNGPlugin png;
        if (!image.writePluginFormat(&png, dst_path.c_str()))
            return reply(E_FAIL, "cannot write PNG", capacity, message);
        return reply(0, "PNG", capacity, message);
    }
    DJ_RPLossy quality((opt & 0xff) ? (opt & 0xff) : 90);
    cond = ds->chooseRepresentation(xfers[ts], lossy ? &quality : nullptr);
    if (cond.good() && !ds->canWriteXfer(xfers[ts]))
        cond = EC_CannotChangeRepresentation;
    if (cond.good())
        cond = ff.saveFile(dst_path.c_str(), xfers[ts]);
    if (cond.bad())
        return reply(E_FAIL, std::string("cannot encode: ") + cond.text(), capacity, message);
    return reply(0, DcmXfer(xfers[ts]).getXferName(), capacity, message);
}
