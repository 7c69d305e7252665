// Stand-in for the maker's native CWUVAtlas unwrapper, which can't be had here and whose work no package
// here does: every export that CWUVAtlasNativeWindows declares. Each triangle is its own chart, its
// corners laid flat in its own plane with its shape kept, all scaled alike to fit square cells of a
// resolution x resolution atlas with `padding` texels around each. The tuning values are taken, not used.
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static float *resultUvs;
static int *resultXrefs, *resultCharts, *resultMaterials;
static int resultVertexCount, resultChartCount;
static volatile int progress, stage, cancelRequested;
static char lastError[128], lastWarning[128];

static int Fail(const char *message)
{
  snprintf(lastError, sizeof lastError, "%s", message);
  return 0;
}

static float Dot(const float *a, const float *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

void CWUVAtlas_FreeResult(void)
{
  free(resultUvs);
  free(resultXrefs);
  free(resultCharts);
  free(resultMaterials);
  resultUvs = NULL;
  resultXrefs = resultCharts = resultMaterials = NULL;
  resultVertexCount = resultChartCount = 0;
}

int CWUVAtlas_Unwrap2(const float *positions, int vertexCount, const int *indices, int indexCount,
  const float *normals, const float *uvs, const int *faceGroups, const int *faceIgnore,
  const float *faceDensity, int faceCount, int resolution, int padding, int bruteForce, int maxIterations,
  float normalSeamWeight, float maxChartArea, float maxBoundaryLength, float maxCost, int repackForDensity,
  int *outVertexCount, int *outIndexCount, int *outAtlasWidth, int *outAtlasHeight, int *outChartCount,
  float *outUtilization)
{
  *outVertexCount = *outIndexCount = *outAtlasWidth = *outAtlasHeight = *outChartCount = 0;
  *outUtilization = 0;
  lastError[0] = lastWarning[0] = 0;
  progress = cancelRequested = 0;
  if (positions == NULL || vertexCount <= 0)
    return Fail("no positions");
  if (indices == NULL || indexCount % 3 != 0)
    return Fail("index count is not a multiple of 3");
  for (int i = 0; i < indexCount; i++)
    if (indices[i] < 0 || indices[i] >= vertexCount)
      return Fail("index out of range");

  // Lay each face flat: corner a at the origin, b along x, c above; flat holds them from the box's corner.
  int faces = indexCount / 3, charts = 0;
  float (*flat)[6] = malloc((faces + 1) * sizeof *flat);
  int *chartFace = malloc((faces + 1) * sizeof(int));
  float extent = 0;
  double area = 0;
  stage = 1;
  for (int f = 0; f < faces && !cancelRequested; f++, progress = 50 * f / faces)
  {
    if (faceIgnore != NULL && f < faceCount && faceIgnore[f] != 0)
      continue;
    const float *a = positions + 3 * indices[3 * f];
    const float *b = positions + 3 * indices[3 * f + 1], *c = positions + 3 * indices[3 * f + 2];
    float ab[3] = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, ac[3] = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
    float length = sqrtf(Dot(ab, ab));
    float x = length > 0 ? Dot(ab, ac) / length : 0;
    float y = sqrtf(fmaxf(0, Dot(ac, ac) - x * x));
    float left = fminf(0, x);
    float corners[6] = { -left, 0, length - left, 0, x - left, y };
    memcpy(flat[charts], corners, sizeof corners);
    extent = fmaxf(extent, fmaxf(fmaxf(length, x) - left, y));
    area += length * y / 2;
    chartFace[charts++] = f;
  }

  int grid = (int)ceil(sqrt(charts > 0 ? charts : 1));
  float cell = (float)resolution / grid, inner = cell - 2 * padding;
  float scale = extent > 0 && inner > 0 ? inner / extent : 0;
  if (charts > 0 && inner <= 0)
    snprintf(lastWarning, sizeof lastWarning, "no room for %d charts with padding %d", charts, padding);
  CWUVAtlas_FreeResult();
  resultVertexCount = charts * 3;
  resultChartCount = charts;
  resultUvs = malloc((resultVertexCount + 1) * 2 * sizeof(float));
  resultXrefs = malloc((resultVertexCount + 1) * sizeof(int));
  resultCharts = malloc((resultVertexCount + 1) * sizeof(int));
  resultMaterials = malloc((charts + 1) * sizeof(int));
  stage = 2;
  for (int chart = 0; chart < charts && !cancelRequested; chart++, progress = 50 + 50 * chart / charts)
  {
    int face = chartFace[chart];
    for (int k = 0; k < 3; k++)
    {
      int v = chart * 3 + k;
      resultUvs[v * 2] = ((chart % grid) * cell + padding + flat[chart][k * 2] * scale) / resolution;
      resultUvs[v * 2 + 1] = ((chart / grid) * cell + padding + flat[chart][k * 2 + 1] * scale) / resolution;
      resultXrefs[v] = indices[face * 3 + k];
      resultCharts[v] = chart;
    }
    resultMaterials[chart] = faceGroups != NULL && face < faceCount ? faceGroups[face] : 0;
  }
  free(flat);
  free(chartFace);
  stage = 0;
  if (cancelRequested)
  {
    CWUVAtlas_FreeResult();
    return Fail("cancelled");
  }
  progress = 100;
  *outVertexCount = *outIndexCount = resultVertexCount;
  *outAtlasWidth = *outAtlasHeight = resolution;
  *outChartCount = charts;
  *outUtilization = (float)(area * scale * scale / ((double)resolution * resolution));
  return 1;
}

int CWUVAtlas_Unwrap(const float *positions, int vertexCount, const int *indices, int indexCount,
  const float *normals, const float *uvs, int resolution, int padding, int bruteForce, int maxIterations,
  float normalSeamWeight, int *outVertexCount, int *outIndexCount, int *outAtlasWidth, int *outAtlasHeight,
  int *outChartCount, float *outUtilization)
{
  return CWUVAtlas_Unwrap2(positions, vertexCount, indices, indexCount, normals, uvs, NULL, NULL, NULL, 0,
    resolution, padding, bruteForce, maxIterations, normalSeamWeight, 0, 0, 0, 0,
    outVertexCount, outIndexCount, outAtlasWidth, outAtlasHeight, outChartCount, outUtilization);
}

int CWUVAtlas_GetResult(float *outUvs, int *outIndices, int *outXrefs)
{
  if (resultUvs == NULL)
    return Fail("no result to get");
  for (int v = 0; v < resultVertexCount; v++)
  {
    if (outUvs != NULL)
      memcpy(outUvs + v * 2, resultUvs + v * 2, 2 * sizeof(float));
    if (outIndices != NULL)
      outIndices[v] = v;
    if (outXrefs != NULL)
      outXrefs[v] = resultXrefs[v];
  }
  return 1;
}

int CWUVAtlas_GetChartInfo(int *outChartIndexPerVertex, int *outChartMaterial, int chartCapacity)
{
  if (outChartIndexPerVertex != NULL && resultCharts != NULL)
    memcpy(outChartIndexPerVertex, resultCharts, resultVertexCount * sizeof(int));
  for (int chart = 0; outChartMaterial != NULL && chart < resultChartCount && chart < chartCapacity; chart++)
    outChartMaterial[chart] = resultMaterials[chart];
  return resultChartCount;
}

int CWUVAtlas_GetProgress(int *outStage)
{
  *outStage = stage;
  return progress;
}

void CWUVAtlas_RequestCancel(void) { cancelRequested = 1; }
const char *CWUVAtlas_GetLastError(void) { return lastError; }
const char *CWUVAtlas_GetLastWarning(void) { return lastWarning; }
int CWUVAtlas_Version(void) { return 1; }
