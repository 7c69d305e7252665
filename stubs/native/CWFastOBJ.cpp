// Stand-in for the maker's native CWFastOBJ plug-in, which can't be had here: the four calls that
// CWFastOBJNativeWindows makes, handing the OBJ parsing on to tinyobjloader. Faces are fan-triangulated
// with one vertex per face corner.
#include <tiny_obj_loader.h>
#include <chrono>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <sstream>

struct NativeMeshData
{
  int vertexCount, indexCount, hasUvs, hasNormals, sourceFaces, generatedTriangles;
  long long byteCount;
  double readMilliseconds, parseMilliseconds;
  float *positions, *uvs, *normals;
  int *indices;
};

static std::string lastError;

static double MillisecondsSince(std::chrono::steady_clock::time_point start)
{
  return std::chrono::duration<double, std::milli>(std::chrono::steady_clock::now() - start).count();
}

// Copies width floats of source[index] to destination, or zeros where the corner has none.
static void CopyItem(float *destination, const std::vector<tinyobj::real_t> &source, int index, int width)
{
  for (int i = 0; i < width; i++)
    destination[i] = index >= 0 ? source[index * width + i] : 0.0f;
}

extern "C" int CWFastOBJ_Load(const char *path, NativeMeshData *data)
{
  std::memset(data, 0, sizeof *data);
  auto start = std::chrono::steady_clock::now();
  std::ifstream file(path, std::ios::binary);
  if (!file)
  {
    lastError = std::string("Cannot open OBJ file: ") + path;
    return 0;
  }
  std::stringstream text;
  text << file.rdbuf();
  std::string obj = text.str();
  data->byteCount = obj.size();
  data->readMilliseconds = MillisecondsSince(start);

  start = std::chrono::steady_clock::now();
  tinyobj::ObjReaderConfig config;
  config.triangulate = false;
  tinyobj::ObjReader reader;
  if (!reader.ParseFromString(obj, "", config))
  {
    lastError = "Cannot parse OBJ file " + std::string(path) + ": " + reader.Error();
    return 0;
  }
  const tinyobj::attrib_t &attrib = reader.GetAttrib();
  std::vector<tinyobj::index_t> corners;
  std::vector<int> indices;
  for (const tinyobj::shape_t &shape : reader.GetShapes())
  {
    size_t next = 0;
    for (auto count : shape.mesh.num_face_vertices)
    {
      int first = (int)corners.size();
      corners.insert(corners.end(), shape.mesh.indices.begin() + next, shape.mesh.indices.begin() + next + count);
      next += count;
      data->sourceFaces++;
      for (int k = 1; k + 1 < (int)count; k++)
      {
        indices.insert(indices.end(), { first, first + k, first + k + 1 });
        data->generatedTriangles++;
      }
    }
  }
  if (data->sourceFaces == 0)
  {
    lastError = std::string("OBJ file has no faces: ") + path;
    return 0;
  }

  data->vertexCount = (int)corners.size();
  data->indexCount = (int)indices.size();
  data->hasUvs = !attrib.texcoords.empty();
  data->hasNormals = !attrib.normals.empty();
  data->positions = (float *)std::malloc(corners.size() * 3 * sizeof(float));
  data->uvs = data->hasUvs ? (float *)std::malloc(corners.size() * 2 * sizeof(float)) : nullptr;
  data->normals = data->hasNormals ? (float *)std::malloc(corners.size() * 3 * sizeof(float)) : nullptr;
  data->indices = (int *)std::malloc(indices.size() * sizeof(int));
  std::memcpy(data->indices, indices.data(), indices.size() * sizeof(int));
  for (size_t i = 0; i < corners.size(); i++)
  {
    CopyItem(data->positions + i * 3, attrib.vertices, corners[i].vertex_index, 3);
    if (data->hasUvs)
      CopyItem(data->uvs + i * 2, attrib.texcoords, corners[i].texcoord_index, 2);
    if (data->hasNormals)
      CopyItem(data->normals + i * 3, attrib.normals, corners[i].normal_index, 3);
  }
  data->parseMilliseconds = MillisecondsSince(start);
  return 1;
}

extern "C" void CWFastOBJ_Free(NativeMeshData *data)
{
  std::free(data->positions);
  std::free(data->uvs);
  std::free(data->normals);
  std::free(data->indices);
  std::memset(data, 0, sizeof *data);
}

extern "C" const char *CWFastOBJ_GetLastError() { return lastError.c_str(); }

extern "C" const char *CWFastOBJ_Version() { return "CWFastOBJ stand-in (tinyobjloader)"; }
