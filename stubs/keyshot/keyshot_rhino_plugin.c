/* Stand-in for KeyShot's connection library (libkeyshot_rhino_plugin.dylib), a renderer's: writes each call to
 * openFile's file, or from connect on to scene.txt in KEYSHOT_STANDIN_DIR, the running KeyShot's scene. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static FILE *out;
static int depth, had_model;
static char active_cam[512];
static float meter_scale;

static void line(const char *format, ...)
{
	va_list args;
	va_start(args, format);
	if (out)
		fprintf(out, "%*s", depth * 2, ""), vfprintf(out, format, args);
	va_end(args);
}

static void open_stream(const char *path, const char *mode)
{
	if (out)
		fclose(out);
	out = fopen(path, mode);
	depth = 0;
	if (meter_scale)
		line("setMeterScale %g\n", meter_scale);
	if (*active_cam)
		line("setActiveCam %s\n", active_cam);
}

#define VALUES(type, format) static void type##s(const type *values, int count, const char *end) \
	{ for (int i = -1; out && i < count; i++) i < 0 ? fprintf(out, " %d", count) : fprintf(out, " " format, values[i]); if (out) fputs(end, out); }
VALUES(float, "%g") VALUES(int, "%d") VALUES(double, "%g")
#define ARRAY(name, type) void name(const type *values, int count) { line(#name); type##s(values, count, "\n"); }
#define BEGIN(name) void name(const char *text) { line(#name " %s\n", text); depth++; }
#define END(name) void name(void) { depth--; line(#name "\n"); }
#define TEXT(name) void name(const char *text) { line(#name " %s\n", text); }
#define INT(name) void name(int value) { line(#name " %d\n", value); }
#define ONE(name, type) void name(type x) { line(#name " %g\n", x); }
#define TWO(name, type) void name(type x, type y) { line(#name " %g %g\n", x, y); }
#define THREE(name, type) void name(type x, type y, type z) { line(#name " %g %g %g\n", x, y, z); }

void setMeterScale(float scale) { line("setMeterScale %g\n", meter_scale = scale); }
int setActiveCam(const char *name) { line("setActiveCam %s\n", name); snprintf(active_cam, sizeof active_cam, "%s", name); return 1; }
int connect(const char *modelName, int minVersion, int maxVersion, int update)
{
	char path[4096];
	struct stat st;
	if (!getenv("KEYSHOT_STANDIN_DIR"))
		return 0;
	snprintf(path, sizeof path, "%s/scene.txt", getenv("KEYSHOT_STANDIN_DIR"));
	had_model = update && stat(path, &st) == 0 && st.st_size > 0;
	open_stream(path, update ? "a" : "w");
	line("connect %s %d %d %d\n", modelName, minVersion, maxVersion, update);
	return out != NULL;
}
int hadModel(void) { return had_model; }
void closeFile(void) { if (out) fclose(out); out = NULL; }
void disconnect(void) { line("disconnect\n"); closeFile(); }
void getError(char *text, int length) { snprintf(text, length, "KeyShot is not running: no folder KEYSHOT_STANDIN_DIR"); }
void openFile(const char *fileName) { open_stream(fileName, "w"); }
void transform(const float *matrix) { line("transform"); floats(matrix, 16, "\n"); }
void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder)
{
	line("setNURBSParams %g %g %g %g %d %d\n", uMin, uMax, vMin, vMax, uOrder, vOrder);
}
void addSurfaceKnots(const double *uKnots, int uCount, const double *vKnots, int vCount)
{
	line("addSurfaceKnots");
	doubles(uKnots, uCount, ""), doubles(vKnots, vCount, "\n");
}
void addSurfaceControlPoint(double x, double y, double z, double w) { line("addSurfaceControlPoint %g %g %g %g\n", x, y, z, w); }

BEGIN(beginGroup) END(endGroup) INT(setFlags) BEGIN(beginTriangleObject) END(endTriangleObject)
ARRAY(addVertices, float) ARRAY(addIndices, int) ARRAY(addNormals, float) ARRAY(addUvs, float)
BEGIN(beginNURBSObject) END(endNURBSObject) INT(addTrimCount) INT(addTrimInside) INT(addTrimOrder)
ARRAY(addTrimKnots, double) TWO(addTrimDomain, double) THREE(addTrimControlPoint, double)
TEXT(setMaterialName) THREE(setDiffuse, float) THREE(setSpecular, float) ONE(setRoughness, float)
TEXT(setDiffuseTexture) TEXT(setBumpTexture) TEXT(setOpacityTexture)
TWO(setDiffuseTextureScale, float) TWO(setBumpTextureScale, float) TWO(setOpacityTextureScale, float)
BEGIN(beginCamera) THREE(setLocation, double) THREE(setDirection, double) THREE(setUp, double) ONE(setFov, double)
INT(setProjection) END(endCamera)
