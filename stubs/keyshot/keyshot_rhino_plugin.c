/* Stand-in for KeyShot's connection library (libkeyshot_rhino_plugin.dylib); KeyShot is a renderer.
 * It writes each call it gets as one line of text: the function's name and its arguments, indented
 * by the depth of the groups, objects and cameras open. openFile writes to a file; connect stands
 * for reaching a running KeyShot: the folder named by KEYSHOT_STANDIN_DIR, whose scene.txt holds the scene. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static FILE *out;
static int depth;
static int had_model;
static char error[4200];
static float meter_scale;
static int has_meter_scale;
static char active_cam[512];
static int has_active_cam;

static void line(const char *format, ...)
{
	va_list args;
	if (!out)
		return;
	fprintf(out, "%*s", depth * 2, "");
	va_start(args, format);
	vfprintf(out, format, args);
	va_end(args);
	fputc('\n', out);
}

static void floats(const char *name, const float *values, int count)
{
	int i;
	if (!out)
		return;
	fprintf(out, "%*s%s %d", depth * 2, "", name, count);
	for (i = 0; i < count; i++)
		fprintf(out, " %g", values[i]);
	fputc('\n', out);
}

static void doubles(const double *values, int count)
{
	int i;
	fprintf(out, " %d", count);
	for (i = 0; i < count; i++)
		fprintf(out, " %g", values[i]);
}

static void open_stream(const char *path, const char *mode)
{
	if (out)
		fclose(out);
	out = fopen(path, mode);
	depth = 0;
	if (has_meter_scale)
		line("setMeterScale %g", meter_scale);
	if (has_active_cam)
		line("setActiveCam %s", active_cam);
}

static void close_stream(void)
{
	if (out)
		fclose(out);
	out = NULL;
}

void setMeterScale(float scale) { meter_scale = scale; has_meter_scale = 1; line("setMeterScale %g", scale); }
int setActiveCam(const char *name)
{
	snprintf(active_cam, sizeof active_cam, "%s", name);
	has_active_cam = 1;
	line("setActiveCam %s", name);
	return 1;
}

int connect(const char *modelName, int minVersion, int maxVersion, int update)
{
	const char *dir = getenv("KEYSHOT_STANDIN_DIR");
	char path[4096];
	struct stat st;
	if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
	{
		snprintf(error, sizeof error, "KeyShot is not running: KEYSHOT_STANDIN_DIR names no folder");
		return 0;
	}
	snprintf(path, sizeof path, "%s/scene.txt", dir);
	had_model = update && stat(path, &st) == 0 && st.st_size > 0;
	open_stream(path, update ? "a" : "w");
	if (!out)
	{
		snprintf(error, sizeof error, "cannot write %s", path);
		return 0;
	}
	line("connect %s %d %d %d", modelName, minVersion, maxVersion, update);
	return 1;
}
int hadModel(void) { return had_model; }
void disconnect(void) { line("disconnect"); close_stream(); }
void getError(char *buffer, int length) { snprintf(buffer, length, "%s", error); }
void openFile(const char *fileName) { open_stream(fileName, "w"); }
void closeFile(void) { close_stream(); }

void beginGroup(const char *name) { line("beginGroup %s", name); depth++; }
void endGroup(void) { depth--; line("endGroup"); }
void transform(const float *matrix) { floats("transform", matrix, 16); }
void setFlags(int flags) { line("setFlags %d", flags); }

void beginTriangleObject(const char *name) { line("beginTriangleObject %s", name); depth++; }
void endTriangleObject(void) { depth--; line("endTriangleObject"); }
void addVertices(const float *values, int count) { floats("addVertices", values, count); }
void addIndices(const int *values, int count)
{
	int i;
	if (!out)
		return;
	fprintf(out, "%*saddIndices %d", depth * 2, "", count);
	for (i = 0; i < count; i++)
		fprintf(out, " %d", values[i]);
	fputc('\n', out);
}
void addNormals(const float *values, int count) { floats("addNormals", values, count); }
void addUvs(const float *values, int count) { floats("addUvs", values, count); }

void beginNURBSObject(const char *name) { line("beginNURBSObject %s", name); depth++; }
void endNURBSObject(void) { depth--; line("endNURBSObject"); }
void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder)
{
	line("setNURBSParams %g %g %g %g %d %d", uMin, uMax, vMin, vMax, uOrder, vOrder);
}
void addSurfaceKnots(const double *uKnots, int uCount, const double *vKnots, int vCount)
{
	if (!out)
		return;
	fprintf(out, "%*saddSurfaceKnots", depth * 2, "");
	doubles(uKnots, uCount);
	doubles(vKnots, vCount);
	fputc('\n', out);
}
void addSurfaceControlPoint(double x, double y, double z, double w) { line("addSurfaceControlPoint %g %g %g %g", x, y, z, w); }
void addTrimCount(int count) { line("addTrimCount %d", count); }
void addTrimInside(int inside) { line("addTrimInside %d", inside); }
void addTrimOrder(int order) { line("addTrimOrder %d", order); }
void addTrimKnots(const double *knots, int count)
{
	if (!out)
		return;
	fprintf(out, "%*saddTrimKnots", depth * 2, "");
	doubles(knots, count);
	fputc('\n', out);
}
void addTrimDomain(double min, double max) { line("addTrimDomain %g %g", min, max); }
void addTrimControlPoint(double x, double y, double w) { line("addTrimControlPoint %g %g %g", x, y, w); }

void setMaterialName(const char *name) { line("setMaterialName %s", name); }
void setDiffuse(float r, float g, float b) { line("setDiffuse %g %g %g", r, g, b); }
void setSpecular(float r, float g, float b) { line("setSpecular %g %g %g", r, g, b); }
void setRoughness(float roughness) { line("setRoughness %g", roughness); }
void setDiffuseTexture(const char *file) { line("setDiffuseTexture %s", file); }
void setBumpTexture(const char *file) { line("setBumpTexture %s", file); }
void setOpacityTexture(const char *file) { line("setOpacityTexture %s", file); }
void setDiffuseTextureScale(float u, float v) { line("setDiffuseTextureScale %g %g", u, v); }
void setBumpTextureScale(float u, float v) { line("setBumpTextureScale %g %g", u, v); }
void setOpacityTextureScale(float u, float v) { line("setOpacityTextureScale %g %g", u, v); }

void beginCamera(const char *name) { line("beginCamera %s", name); depth++; }
void setLocation(double x, double y, double z) { line("setLocation %g %g %g", x, y, z); }
void setDirection(double x, double y, double z) { line("setDirection %g %g %g", x, y, z); }
void setUp(double x, double y, double z) { line("setUp %g %g %g", x, y, z); }
void setFov(double fov) { line("setFov %g", fov); }
void setProjection(int ortho) { line("setProjection %d", ortho); }
void endCamera(void) { depth--; line("endCamera"); }
