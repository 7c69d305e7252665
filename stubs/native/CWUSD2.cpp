// Stand-in for the maker's native CWUSD2 reader, which can't be had here (no package here reads USD from C):
// every export that CWUSDNative declares. It reads USD's text form (.usda), this much of it: the layer's
// upAxis and metersPerUnit; prims `def Xform` and `def Mesh`, nested by their braces, each a node in file
// order; a Mesh's points, faceVertexCounts, faceVertexIndices, and normals and primvars:st given per point
// or per face corner; a prim's matrix4d xformOp:transform. Faces are fan-triangulated, one vertex a corner.
#include <iconv.h>
#include <algorithm>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <map>
#include <sstream>
#include <string>
#include <vector>

struct Mesh
{
  std::string name;
  std::map<std::string, std::vector<double>> attributes;
  std::vector<float> positions, normals, uvs;
  std::vector<uint32_t> indices;
};

struct Node
{
  std::string name;
  int mesh, parent;
  double local[16], world[16];
};

struct Scene
{
  int upAxis = 0;
  double metersPerUnit = 0.01;
  std::vector<Mesh> meshes;
  std::vector<Node> nodes;
};

static std::vector<Scene *> scenes; // a handle is its index + 1
static std::string lastError;

static int Fail(const std::string &message)
{
  lastError = message;
  return 0;
}

// Splits .usda text into words (numbers, names such as primvars:st), "strings" and single marks.
struct Tokens
{
  const std::string &text;
  size_t at;

  std::string Next()
  {
    while (at < text.size() && (isspace((unsigned char)text[at]) || text[at] == '#'))
      at = text[at] == '#' ? std::min(text.find('\n', at), text.size()) : at + 1;
    size_t start = at;
    if (at >= text.size())
      return "";
    if (text.compare(at, 3, "\"\"\"") == 0)
      at = std::min(text.find("\"\"\"", at + 3), text.size() - 3) + 3;
    else if (text[at] == '"')
      at = std::min(text.find('"', at + 1), text.size() - 1) + 1;
    else if (isalnum((unsigned char)text[at]) || strchr("_:.-+", text[at]))
      while (at < text.size() && (isalnum((unsigned char)text[at]) || strchr("_:.-+", text[at])))
        at++;
    else
      at++;
    return text.substr(start, at - start);
  }

  // The numbers of the next bracketed value, ( ... ) or [ ... ], however nested.
  std::vector<double> Numbers()
  {
    std::vector<double> values;
    int depth = 0;
    do
    {
      std::string token = Next();
      if (token.empty())
        break;
      if (token == "(" || token == "[")
        depth++;
      else if (token == ")" || token == "]")
        depth--;
      else if (token != ",")
        values.push_back(strtod(token.c_str(), nullptr));
    } while (depth > 0);
    return values;
  }
};

// Fills positions, normals, uvs and indices from the mesh's attributes: one vertex per face corner.
static bool BuildMesh(Mesh &mesh)
{
  std::vector<double> &points = mesh.attributes["points"], &corners = mesh.attributes["faceVertexIndices"];
  std::vector<double> &normals = mesh.attributes["normals"], &st = mesh.attributes["primvars:st"];
  size_t pointCount = points.size() / 3, corner = 0;
  bool normalsPerPoint = normals.size() == pointCount * 3, uvsPerPoint = st.size() == pointCount * 2;
  bool hasNormals = normalsPerPoint || normals.size() == corners.size() * 3;
  bool hasUvs = uvsPerPoint || st.size() == corners.size() * 2;
  for (double count : mesh.attributes["faceVertexCounts"])
  {
    uint32_t first = (uint32_t)corner;
    for (int k = 0; k < (int)count; k++, corner++)
    {
      if (corner >= corners.size() || corners[corner] < 0 || corners[corner] >= pointCount)
        return Fail("face vertex index out of range in mesh " + mesh.name);
      size_t point = (size_t)corners[corner];
      size_t normal = normalsPerPoint ? point : corner, uv = uvsPerPoint ? point : corner;
      mesh.positions.insert(mesh.positions.end(), &points[point * 3], &points[point * 3] + 3);
      if (hasNormals)
        mesh.normals.insert(mesh.normals.end(), &normals[normal * 3], &normals[normal * 3] + 3);
      if (hasUvs)
        mesh.uvs.insert(mesh.uvs.end(), &st[uv * 2], &st[uv * 2] + 2);
    }
    for (uint32_t k = 1; k + 1 < (uint32_t)count; k++)
      mesh.indices.insert(mesh.indices.end(), { first, first + k, first + k + 1 });
  }
  return true;
}

static bool Parse(const std::string &text, Scene &scene)
{
  Tokens tokens{ text, 0 };
  std::vector<int> open; // for each open brace: the node it opens, or -1
  int declared = -1;
  std::string previous;
  for (std::string token = tokens.Next(); !token.empty(); previous = token, token = tokens.Next())
  {
    int current = open.empty() ? -1 : open.back();
    if (token == "def")
    {
      std::string type = tokens.Next(), name = type[0] == '"' ? type : tokens.Next();
      declared = -1;
      if (type != "Xform" && type != "Mesh")
        continue;
      int parent = -1;
      for (int i = (int)open.size() - 1; i >= 0 && parent < 0; i--)
        parent = open[i];
      Node node{ name.substr(1, name.size() - 2), type == "Mesh" ? (int)scene.meshes.size() : -1, parent, {}, {} };
      for (int i = 0; i < 16; i += 5)
        node.local[i] = 1;
      if (node.mesh >= 0)
        scene.meshes.push_back(Mesh{ node.name });
      declared = (int)scene.nodes.size();
      scene.nodes.push_back(node);
    }
    else if (token == "{")
    {
      open.push_back(declared);
      declared = -1;
    }
    else if (token == "}" && !open.empty())
      open.pop_back();
    else if (token == "=" && previous == "upAxis")
      scene.upAxis = tokens.Next() == "\"Z\"" ? 1 : 0;
    else if (token == "=" && previous == "metersPerUnit")
      scene.metersPerUnit = strtod(tokens.Next().c_str(), nullptr);
    else if (token == "=" && current >= 0 && previous == "xformOp:transform")
    {
      std::vector<double> matrix = tokens.Numbers();
      if (matrix.size() == 16)
        memcpy(scene.nodes[current].local, matrix.data(), sizeof scene.nodes[current].local);
    }
    else if (token == "=" && current >= 0 && scene.nodes[current].mesh >= 0 &&
      (previous == "points" || previous == "faceVertexCounts" || previous == "faceVertexIndices" ||
        previous == "normals" || previous == "primvars:st"))
      scene.meshes[scene.nodes[current].mesh].attributes[previous] = tokens.Numbers();
  }
  for (Mesh &mesh : scene.meshes)
    if (!BuildMesh(mesh))
      return false;
  // World matrices, row vectors as USD has them: the node's own transform times its parent's world.
  for (Node &node : scene.nodes)
    for (int row = 0; row < 4; row++)
      for (int column = 0; column < 4; column++)
      {
        double sum = node.parent < 0 ? node.local[row * 4 + column] : 0;
        for (int k = 0; k < 4 && node.parent >= 0; k++)
          sum += node.local[row * 4 + k] * scene.nodes[node.parent].world[k * 4 + column];
        node.world[row * 4 + column] = sum;
      }
  return true;
}

static Scene *Find(intptr_t handle)
{
  if (handle < 1 || handle > (intptr_t)scenes.size() || scenes[handle - 1] == nullptr)
    return Fail("invalid CWUSD handle"), nullptr;
  return scenes[handle - 1];
}

static Mesh *FindMesh(intptr_t handle, uint64_t meshIndex)
{
  Scene *scene = Find(handle);
  if (scene != nullptr && meshIndex >= scene->meshes.size())
    return Fail("mesh index out of range"), nullptr;
  return scene != nullptr ? &scene->meshes[meshIndex] : nullptr;
}

static Node *FindNode(intptr_t handle, uint64_t nodeIndex)
{
  Scene *scene = Find(handle);
  if (scene != nullptr && nodeIndex >= scene->nodes.size())
    return Fail("node index out of range"), nullptr;
  return scene != nullptr ? &scene->nodes[nodeIndex] : nullptr;
}

// Copies one of a mesh's arrays into the caller's, whose count must be the array's.
template <typename T>
static int CopyTo(intptr_t handle, uint64_t meshIndex, std::vector<T> Mesh::*array, T *destination, uint64_t count)
{
  Mesh *mesh = FindMesh(handle, meshIndex);
  if (mesh == nullptr)
    return 0;
  if (count != (mesh->*array).size())
    return Fail("destination size does not match the mesh");
  std::copy((mesh->*array).begin(), (mesh->*array).end(), destination);
  return 1;
}

extern "C"
{
  int CWUSD_Load(const char16_t *path, intptr_t *handle)
  {
    *handle = 0;
    size_t inLeft = std::char_traits<char16_t>::length(path) * 2, outLeft = inLeft * 2;
    std::string file(outLeft, '\0');
    char *in = (char *)path, *out = &file[0];
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &inLeft, &out, &outLeft);
    iconv_close(utf8);
    file.resize(file.size() - outLeft);

    std::ifstream stream(file, std::ios::binary);
    if (!stream)
      return Fail("Cannot open USD file: " + file);
    std::stringstream text;
    text << stream.rdbuf();
    if (text.str().compare(0, 5, "#usda") != 0)
      return Fail("Not a usda file: " + file);
    Scene *scene = new Scene();
    if (!Parse(text.str(), *scene))
    {
      delete scene;
      return Fail(lastError + " in " + file);
    }
    scenes.push_back(scene);
    *handle = (intptr_t)scenes.size();
    return 1;
  }

  uint32_t CWUSD_ApiVersion() { return 2; }
  const char *CWUSD_Version() { return "CWUSD2 stand-in (usda text reader)"; }
  const char *CWUSD_GetLastError() { return lastError.c_str(); }

  void CWUSD_Free(intptr_t handle)
  {
    if (Find(handle) != nullptr)
    {
      delete scenes[handle - 1];
      scenes[handle - 1] = nullptr;
    }
  }

  int CWUSD_GetSceneInfo(intptr_t handle, uint64_t *meshCount, uint64_t *nodeCount, int *upAxis, double *metersPerUnit)
  {
    Scene *scene = Find(handle);
    if (scene == nullptr)
      return 0;
    *meshCount = scene->meshes.size();
    *nodeCount = scene->nodes.size();
    *upAxis = scene->upAxis;
    *metersPerUnit = scene->metersPerUnit;
    return 1;
  }

  int CWUSD_GetMeshInfo(intptr_t handle, uint64_t meshIndex, uint64_t *vertexCount, uint64_t *indexCount,
    int *hasNormals, int *hasUvs)
  {
    Mesh *mesh = FindMesh(handle, meshIndex);
    if (mesh == nullptr)
      return 0;
    *vertexCount = mesh->positions.size() / 3;
    *indexCount = mesh->indices.size();
    *hasNormals = !mesh->normals.empty();
    *hasUvs = !mesh->uvs.empty();
    return 1;
  }

  const char *CWUSD_GetMeshName(intptr_t handle, uint64_t meshIndex)
  {
    Mesh *mesh = FindMesh(handle, meshIndex);
    return mesh != nullptr ? mesh->name.c_str() : nullptr;
  }

  int CWUSD_CopyPositions(intptr_t handle, uint64_t meshIndex, float *destination, uint64_t floatCount)
  {
    return CopyTo(handle, meshIndex, &Mesh::positions, destination, floatCount);
  }

  int CWUSD_CopyNormals(intptr_t handle, uint64_t meshIndex, float *destination, uint64_t floatCount)
  {
    return CopyTo(handle, meshIndex, &Mesh::normals, destination, floatCount);
  }

  int CWUSD_CopyUVs(intptr_t handle, uint64_t meshIndex, float *destination, uint64_t floatCount)
  {
    return CopyTo(handle, meshIndex, &Mesh::uvs, destination, floatCount);
  }

  int CWUSD_CopyIndices(intptr_t handle, uint64_t meshIndex, uint32_t *destination, uint64_t indexCount)
  {
    return CopyTo(handle, meshIndex, &Mesh::indices, destination, indexCount);
  }

  // Each mesh is one submesh holding all its indices.
  int CWUSD_GetSubmeshCount(intptr_t handle, uint64_t meshIndex, uint64_t *submeshCount)
  {
    *submeshCount = FindMesh(handle, meshIndex) != nullptr ? 1 : 0;
    return (int)*submeshCount;
  }

  int CWUSD_GetSubmeshIndexCount(intptr_t handle, uint64_t meshIndex, uint64_t submeshIndex, uint64_t *indexCount)
  {
    Mesh *mesh = FindMesh(handle, meshIndex);
    *indexCount = 0;
    if (mesh == nullptr)
      return 0;
    if (submeshIndex != 0)
      return Fail("submesh index out of range");
    *indexCount = mesh->indices.size();
    return 1;
  }

  int CWUSD_CopySubmeshIndices(intptr_t handle, uint64_t meshIndex, uint64_t submeshIndex, uint32_t *destination,
    uint64_t indexCount)
  {
    if (submeshIndex != 0)
      return Fail("submesh index out of range");
    return CWUSD_CopyIndices(handle, meshIndex, destination, indexCount);
  }

  int CWUSD_GetNode(intptr_t handle, uint64_t nodeIndex, int *meshIndex, double *matrix16, uint64_t matrixCount)
  {
    Node *node = FindNode(handle, nodeIndex);
    *meshIndex = -1;
    if (node == nullptr)
      return 0;
    if (matrixCount != 16)
      return Fail("a node's matrix is 16 doubles");
    *meshIndex = node->mesh;
    memcpy(matrix16, node->world, sizeof node->world);
    return 1;
  }

  const char *CWUSD_GetNodeName(intptr_t handle, uint64_t nodeIndex)
  {
    Node *node = FindNode(handle, nodeIndex);
    return node != nullptr ? node->name.c_str() : nullptr;
  }
}
