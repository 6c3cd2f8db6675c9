/*
 * Stand-in for the vendor's wxsticker.dll, for Linux: the wx_ functions the C# code calls,
 * done with ImageMagick's MagickWand for what it reads (GIF, PNG, JPEG, WebP).
 * WeChat's own wxgf format is read by no served package: it is answered with an error code.
 * Return codes: 0 done, 1 unreadable, 2 wxgf not supported, 3 could not write.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wand/MagickWand.h>

typedef struct { int width, height, frames; } WxInfo;

/* The C# side passes paths as UTF-16 (CharSet.Unicode). */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return out;
}

/* Reads the data; NULL for wxgf (code 2) or what ImageMagick cannot read (code 1). */
static MagickWand *read_image(const uint8_t *data, int len, int *code)
{
    *code = len >= 4 && memcmp(data, "wxgf", 4) == 0 ? 2 : 1;
    if (*code == 2 || len <= 0) return NULL;
    MagickWandGenesis();
    MagickWand *wand = NewMagickWand();
    if (MagickReadImageBlob(wand, data, len) == MagickFalse) { DestroyMagickWand(wand); return NULL; }
    MagickWand *full = MagickCoalesceImages(wand);
    DestroyMagickWand(wand);
    *code = 0;
    return full;
}

static void fit(MagickWand *wand, int maxSide)
{
    size_t w = MagickGetImageWidth(wand), h = MagickGetImageHeight(wand);
    size_t side = w > h ? w : h;
    if (maxSide > 0 && side > (size_t)maxSide) {
        size_t nw = w * maxSide / side, nh = h * maxSide / side;
        MagickResizeImage(wand, nw ? nw : 1, nh ? nh : 1, LanczosFilter, 1.0);
    }
}

/* Converts to a GIF of every frameStep-th frame (or a PNG of the first frame when forcePng). */
int wx_convert(const uint8_t *data, int len, const uint16_t *outPath, int maxSide, int forcePng,
               int gifQuality, int frameStep, WxInfo *info)
{
    int code;
    memset(info, 0, sizeof *info);
    MagickWand *wand = read_image(data, len, &code);
    if (!wand) return code;
    MagickWand *out = NewMagickWand();
    size_t count = MagickGetNumberImages(wand);
    if (frameStep < 1) frameStep = 1;
    for (size_t i = 0; i < count; i += forcePng ? count : (size_t)frameStep) {
        MagickSetIteratorIndex(wand, i);
        MagickWand *frame = MagickGetImage(wand);
        fit(frame, maxSide);
        MagickAddImage(out, frame);
        DestroyMagickWand(frame);
        info->frames++;
    }
    DestroyMagickWand(wand);
    MagickResetIterator(out);
    while (MagickNextImage(out) != MagickFalse) {
        if (!forcePng) {
            /* quality 1..100 picks 2..256 colours */
            MagickQuantizeImage(out, 2 + (gifQuality * 254) / 100, RGBColorspace, 0, NoDitherMethod, MagickFalse);
            MagickSetImageIterations(out, 0);
        }
        info->width = MagickGetImageWidth(out);
        info->height = MagickGetImageHeight(out);
    }
    MagickResetIterator(out);
    MagickSetFormat(out, forcePng ? "PNG" : "GIF");
    char *path = utf8(outPath);
    MagickBooleanType ok = MagickWriteImages(out, path, MagickTrue);
    free(path);
    DestroyMagickWand(out);
    return ok ? 0 : 3;
}

/* The first frame as a PNG no larger than maxSide; free the buffer with wx_free. */
int wx_thumb_png(const uint8_t *data, int len, int maxSide, uint8_t **buf, int *pngLen, WxInfo *info)
{
    int code;
    *buf = NULL;
    *pngLen = 0;
    memset(info, 0, sizeof *info);
    MagickWand *wand = read_image(data, len, &code);
    if (!wand) return code;
    info->frames = MagickGetNumberImages(wand);
    MagickSetIteratorIndex(wand, 0);
    MagickWand *frame = MagickGetImage(wand);
    DestroyMagickWand(wand);
    fit(frame, maxSide);
    info->width = MagickGetImageWidth(frame);
    info->height = MagickGetImageHeight(frame);
    MagickSetImageFormat(frame, "PNG");
    size_t size;
    unsigned char *blob = MagickGetImageBlob(frame, &size);
    DestroyMagickWand(frame);
    if (!blob) return 3;
    *buf = malloc(size);
    memcpy(*buf, blob, size);
    *pngLen = (int)size;
    MagickRelinquishMemory(blob);
    return 0;
}

void wx_free(void *p)
{
    free(p);
}
