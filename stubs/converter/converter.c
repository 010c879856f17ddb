/*
 * Stand-in for the vendor's native font converter (converter.dll), which can't be had here.
 * It exports the five cdecl functions that FMUController's ConverterUtil calls. Reading fonts is
 * handed to FreeType; PFB to PFA is a real conversion; TrueType to PostScript and to PCL are
 * plain forms (a Type 42 font program wrapping the TrueType file, a PCL soft font whose header
 * carries the TrueType data), as full converters would outgrow all their callers.
 */
#include <ft2build.h>
#include FT_FREETYPE_H
#include FT_FONT_FORMATS_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint16_t Type;
    uint16_t Subtype;
    uint16_t VendorCode;
} PrintingFontType;

enum {
    CNVT_SUCCESS = 0,
    CNVT_INVALID_FONT_FILE = 1,
    CNVT_INVALID_PS_FILE = 2,
    CNVT_INVALID_PCL_FILE = 3,
    CNVT_INVALID_TTF_FILE = 4,
    CNVT_FILE_NOTFOUND = 8,
    CNVT_FILE_EMPTY = 9,
    CNVT_FILE_CANTWRITE = 10,
    CNVT_ERROR = 12
};

#define NAME_MAX_LEN 256
#define PCL_DESCRIPTOR_SIZE 72

static unsigned char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    unsigned char *data;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(*size > 0 ? *size : 1);
    if (data != NULL && fread(data, 1, *size, f) != (size_t)*size) {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}

static void copy_name(char *dst, const char *src)
{
    if (dst == NULL)
        return;
    snprintf(dst, NAME_MAX_LEN, "%s", src != NULL ? src : "");
}

/* A PCL soft font starts with ESC )s<size>W followed by its font descriptor. */
static int read_pcl_font(const unsigned char *data, long size, char *fontName, char *psFontName, PrintingFontType *type)
{
    long pos = 3, length = 0;
    char name[17];
    int i;
    while (pos < size && data[pos] >= '0' && data[pos] <= '9')
        length = length * 10 + (data[pos++] - '0');
    if (pos >= size || data[pos] != 'W' || length < PCL_DESCRIPTOR_SIZE || pos + 1 + PCL_DESCRIPTOR_SIZE > size)
        return CNVT_INVALID_PCL_FILE;
    data += pos + 1;
    memcpy(name, data + 48, 16);
    name[16] = '\0';
    for (i = 15; i >= 0 && (name[i] == ' ' || name[i] == '\0'); i--)
        name[i] = '\0';
    copy_name(fontName, name);
    copy_name(psFontName, name);
    type->Type = 2;
    type->Subtype = data[2];
    type->VendorCode = 0;
    return CNVT_SUCCESS;
}

int GetFontTypeName(const char *file, char *fontName, char *psFontName, PrintingFontType *type)
{
    FT_Library library;
    FT_Face face;
    const char *format;
    long size = 0;
    unsigned char *data;
    int result = CNVT_SUCCESS;

    if (file == NULL || type == NULL)
        return CNVT_ERROR;
    data = read_file(file, &size);
    if (data == NULL)
        return CNVT_FILE_NOTFOUND;
    if (size == 0) {
        free(data);
        return CNVT_FILE_EMPTY;
    }
    if (size > 3 && data[0] == 0x1B && data[1] == ')' && data[2] == 's') {
        result = read_pcl_font(data, size, fontName, psFontName, type);
        free(data);
        return result;
    }
    if (FT_Init_FreeType(&library) != 0) {
        free(data);
        return CNVT_ERROR;
    }
    if (FT_New_Memory_Face(library, data, size, 0, &face) != 0) {
        FT_Done_FreeType(library);
        free(data);
        return CNVT_INVALID_FONT_FILE;
    }
    format = FT_Get_Font_Format(face);
    type->VendorCode = 0;
    if (strcmp(format, "TrueType") == 0) {
        type->Type = 1;
        type->Subtype = 0;
    } else if (strcmp(format, "Type 1") == 0) {
        type->Type = 3;
        type->Subtype = data[0] == 0x80 ? 32768 + 1 : 1;
    } else if (strcmp(format, "Type 42") == 0) {
        type->Type = 3;
        type->Subtype = 42;
    } else if (strcmp(format, "CFF") == 0) {
        type->Type = 3;
        type->Subtype = 3;
    } else {
        result = CNVT_INVALID_FONT_FILE;
    }
    if (result == CNVT_SUCCESS) {
        copy_name(fontName, face->family_name);
        copy_name(psFontName, FT_Get_Postscript_Name(face));
    }
    FT_Done_Face(face);
    FT_Done_FreeType(library);
    free(data);
    return result;
}

static void write_hex(FILE *out, const unsigned char *data, long length)
{
    long i;
    for (i = 0; i < length; i++) {
        fprintf(out, "%02X", data[i]);
        if (i % 32 == 31 || i == length - 1)
            fputc('\n', out);
    }
}

/* PFB segments (0x80, type, little-endian length): text as it is, binary as hex lines. */
int PfbToPFA(const char *pfb, const char *pfa)
{
    long size = 0, pos = 0;
    unsigned char *data = read_file(pfb, &size);
    FILE *out;
    int result = 0;
    if (data == NULL)
        return CNVT_FILE_NOTFOUND;
    out = fopen(pfa, "wb");
    if (out == NULL) {
        free(data);
        return CNVT_FILE_CANTWRITE;
    }
    while (result == 0) {
        long length;
        int segment;
        if (pos + 2 > size || data[pos] != 0x80) {
            result = CNVT_INVALID_PS_FILE;
            break;
        }
        segment = data[pos + 1];
        if (segment == 3)
            break;
        if (pos + 6 > size) {
            result = CNVT_INVALID_PS_FILE;
            break;
        }
        length = data[pos + 2] | (data[pos + 3] << 8) | (data[pos + 4] << 16) | ((long)data[pos + 5] << 24);
        pos += 6;
        if (length < 0 || pos + length > size || (segment != 1 && segment != 2)) {
            result = CNVT_INVALID_PS_FILE;
            break;
        }
        if (segment == 1) {
            long i;
            for (i = 0; i < length; i++)
                fputc(data[pos + i] == '\r' ? '\n' : data[pos + i], out);
        } else {
            write_hex(out, data + pos, length);
        }
        pos += length;
        if (pos == size)
            break;
    }
    if (fclose(out) != 0 && result == 0)
        result = CNVT_FILE_CANTWRITE;
    free(data);
    return result;
}

static int open_truetype(const char *ttf, unsigned char **data, long *size, FT_Library *library, FT_Face *face)
{
    *data = read_file(ttf, size);
    if (*data == NULL)
        return CNVT_FILE_NOTFOUND;
    if (FT_Init_FreeType(library) != 0) {
        free(*data);
        return CNVT_ERROR;
    }
    if (FT_New_Memory_Face(*library, *data, *size, 0, face) != 0 || strcmp(FT_Get_Font_Format(*face), "TrueType") != 0) {
        FT_Done_FreeType(*library);
        free(*data);
        return CNVT_INVALID_TTF_FILE;
    }
    return CNVT_SUCCESS;
}

static void close_truetype(unsigned char *data, FT_Library library, FT_Face face)
{
    FT_Done_Face(face);
    FT_Done_FreeType(library);
    free(data);
}

/* A Type 42 font program whose sfnts array holds the TrueType file. */
int TtfToPFA(const char *ttf, const char *pfa)
{
    FT_Library library;
    FT_Face face;
    unsigned char *data;
    long size, pos;
    FILE *out;
    const char *psName;
    int result = open_truetype(ttf, &data, &size, &library, &face);
    if (result != CNVT_SUCCESS)
        return result;
    out = fopen(pfa, "wb");
    if (out == NULL) {
        result = CNVT_FILE_CANTWRITE;
    } else {
        psName = FT_Get_Postscript_Name(face);
        fprintf(out, "%%!PS-TrueTypeFont-1.0-1.0\n11 dict begin\n/FontName /%s def\n/FontType 42 def\n",
                psName != NULL ? psName : "Untitled");
        fprintf(out, "/FontMatrix [1 0 0 1 0 0] def\n/FontBBox [%g %g %g %g] def\n/PaintType 0 def\n",
                (double)face->bbox.xMin / face->units_per_EM, (double)face->bbox.yMin / face->units_per_EM,
                (double)face->bbox.xMax / face->units_per_EM, (double)face->bbox.yMax / face->units_per_EM);
        fprintf(out, "/Encoding StandardEncoding def\n/CharStrings 1 dict dup begin /.notdef 0 def end readonly def\n/sfnts [\n");
        for (pos = 0; pos < size; pos += 65534) {
            long length = size - pos < 65534 ? size - pos : 65534;
            fputc('<', out);
            write_hex(out, data + pos, length);
            fputs(">\n", out);
        }
        fprintf(out, "] def\nFontName currentdict end definefont pop\n");
        if (fclose(out) != 0)
            result = CNVT_FILE_CANTWRITE;
    }
    close_truetype(data, library, face);
    return result;
}

static void put16(unsigned char *p, unsigned value)
{
    p[0] = (unsigned char)(value >> 8);
    p[1] = (unsigned char)value;
}

/* A PCL soft font: a format 15 (or 16) descriptor, then the TrueType file in GT segments. */
int TtfToPCL(const char *ttf, const char *pcl, int format16)
{
    FT_Library library;
    FT_Face face;
    unsigned char *data;
    unsigned char descriptor[PCL_DESCRIPTOR_SIZE];
    long size, pos, segments, total, max = format16 ? 0x7FFFFFFFL : 0xFFFFL;
    int headerSize = format16 ? 6 : 4;
    FILE *out;
    const char *name;
    int result = open_truetype(ttf, &data, &size, &library, &face);
    if (result != CNVT_SUCCESS)
        return result;
    memset(descriptor, 0, sizeof descriptor);
    put16(descriptor, PCL_DESCRIPTOR_SIZE);
    descriptor[2] = format16 ? 16 : 15;
    descriptor[3] = 2;
    name = face->family_name != NULL ? face->family_name : "";
    memset(descriptor + 48, ' ', 16);
    memcpy(descriptor + 48, name, strlen(name) < 16 ? strlen(name) : 16);
    put16(descriptor + 64, face->units_per_EM);
    descriptor[70] = 1;
    segments = (size + max - 1) / max;
    total = PCL_DESCRIPTOR_SIZE + segments * headerSize + size + headerSize;
    out = fopen(pcl, "wb");
    if (out == NULL) {
        result = CNVT_FILE_CANTWRITE;
    } else {
        fprintf(out, "\x1B)s%ldW", total);
        fwrite(descriptor, 1, sizeof descriptor, out);
        for (pos = 0; pos < size; pos += max) {
            long length = size - pos < max ? size - pos : max;
            unsigned char header[6] = {'G', 'T'};
            if (format16) {
                header[2] = (unsigned char)(length >> 24);
                header[3] = (unsigned char)(length >> 16);
                put16(header + 4, (unsigned)length);
            } else {
                put16(header + 2, (unsigned)length);
            }
            fwrite(header, 1, headerSize, out);
            fwrite(data + pos, 1, length, out);
        }
        {
            unsigned char null[6] = {0xFF, 0xFF, 0, 0, 0, 0};
            fwrite(null, 1, headerSize, out);
        }
        if (fclose(out) != 0)
            result = CNVT_FILE_CANTWRITE;
    }
    close_truetype(data, library, face);
    return result;
}

/* Its caller deletes the output unread: a plain copy. */
int ConvertPrnToMacro(const char *prn, const char *out, int macroId, const char *device)
{
    long size = 0;
    unsigned char *data = read_file(prn, &size);
    FILE *f;
    int result = CNVT_SUCCESS;
    (void)macroId;
    (void)device;
    if (data == NULL)
        return CNVT_FILE_NOTFOUND;
    f = fopen(out, "wb");
    if (f == NULL || fwrite(data, 1, size, f) != (size_t)size)
        result = CNVT_FILE_CANTWRITE;
    if (f != NULL && fclose(f) != 0)
        result = CNVT_FILE_CANTWRITE;
    free(data);
    return result;
}
