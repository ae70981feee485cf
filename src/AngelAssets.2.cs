using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace AngelColgante;

// Materiales HDRP (incluida la luz emisiva para el bloom), mallas procedurales
// (halo y prisma del rayo) y carga de archivos del mod.
internal static class AngelAssets {
  internal const float RingY     = 1.067f;
  internal const float WingTopY  = 0.535f;
  internal const float ModelHeight = 1.085f;

  // Las texturas BaseColor/Emissive se asignan por slots de HDRP
  // (_BaseColorMap / _EmissiveColorMap).
  internal static Mesh CrossMesh;
  internal static Mesh TorusMesh;
  internal static Mesh BeamMesh;
  private static Material body, cross, thread, halo, beam;
  private static bool ready;

  internal static void Init() {
    LoadParts("Alas.tsp");
    CrossMesh = LoadMesh("Cruceta.tsm");
    TorusMesh = LoadMesh("Halo.tsm") ?? MakeTorus(1f, 0.08f, 32, 8); // procedural si falta el archivo
    BeamMesh  = MakeTube(1f, 1f, 24);                   // prisma de rayo (se escala por código)
  }

  private static void EnsureMaterials() {
    // The flag is set before anything is built, so an exception partway through is not retried,
    // and later getters may return null for the materials not yet created.
    if (ready) return;
    ready = true;

    // Both textures are loaded as sRGB (linear=false). Base colour and emissive colour maps are
    // sampled as colour, so this matches HDRP.
    Texture2D baseColor = LoadTexture("Angel_BaseColor.png", false);
    Texture2D emissive  = LoadTexture("Angel_Emissive.png", false);

    body = NewLit("AngelBody");
    body.SetTexture("_BaseColorMap", baseColor);
    body.SetFloat("_Smoothness", 0.25f);
    body.SetTexture("_EmissiveColorMap", emissive);
    body.EnableKeyword("_EMISSIVE_COLOR_MAP");
    // With _UseEmissiveIntensity at 0 the colour itself carries the strength: white*2.2 goes above
    // 1 so bloom picks it up. An exposure weight of 0 keeps the glow from fading with camera
    // exposure.
    body.SetFloat("_UseEmissiveIntensity", 0f);
    body.SetColor("_EmissiveColor", Color.white * 2.2f);
    body.SetFloat("_EmissiveExposureWeight", 0f);
    body.SetFloat("_DoubleSidedEnable", 1f);
    body.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
    body.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Off);
    Validate(body);

    // cruceta con la misma textura del cuerpo y opacidad configurable
    cross = NewLit("AngelCruceta");
    cross.SetTexture("_BaseColorMap", baseColor);
    MakeTransparent(cross, "_BaseColor", new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.CrossbarOpacity.Value)));
    Validate(cross);

    // The alpha goes from 0.25 to 1, so even at visibility 0 the thread keeps 25% opacity.
    float vis = Mathf.Clamp01(Plugin.ThreadVisibility.Value); // 0 invisible .. 1 tope de opacidad
    thread = NewUnlit("AngelHilo");
    MakeTransparent(thread, "_UnlitColor", new Color(0.86f, 0.86f, 0.9f, 0.25f + 0.75f * vis));
    Validate(thread);

    halo = NewUnlit("AngelHalo");
    halo.SetColor("_UnlitColor", new Color(1f, 0.82f, 0.38f, 1f)
                                  * (1.6f * Mathf.Max(0.05f, Plugin.HaloGlow.Value)));
    Validate(halo);

    // rayo: prisma transparente visible por ambas caras
    beam = NewUnlit("AngelHaz");
    MakeTransparent(beam, "_UnlitColor", new Color(1f, 0.93f, 0.75f, 0.22f));
    beam.SetFloat("_DoubleSidedEnable", 1f);
    beam.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
    beam.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Off);
    Validate(beam);
  }

  internal static Material Body   { get { EnsureMaterials(); return body; } }
  internal static Material Cross  { get { EnsureMaterials(); return cross; } }
  internal static Material Thread { get { EnsureMaterials(); return thread; } }
  internal static Material Halo   { get { EnsureMaterials(); return halo; } }
  internal static Material Beam   { get { EnsureMaterials(); return beam; } }

  private static Material NewLit(string name) {
    Material m = new(Shader.Find("HDRP/Lit")) { name = name };
    m.SetColor("_BaseColor", Color.white);
    return m;
  }

  private static Material NewUnlit(string name) {
    Shader sh = Shader.Find("HDRP/Unlit");
    if (sh == null) Plugin.Log.LogWarning("[AngelColgante] HDRP/Unlit no encontrado, uso HDRP/Lit");
    // If HDRP/Unlit is missing, the materials fall back to Lit and _UnlitColor does nothing on
    // them.
    Material m = new(sh ?? Shader.Find("HDRP/Lit")) { name = name };
    return m;
  }

  private static void MakeTransparent(Material m, string colorProp, Color c) {
    m.SetColor(colorProp, c);
    // In HDRP the float, the keywords and the queue must agree; ValidateMaterial then rebuilds the
    // rest of the state from these values.
    m.SetFloat("_SurfaceType", 1f);            // transparent
    m.SetFloat("_BlendMode", 0f);              // alpha
    m.SetFloat("_ZWrite", 0f);
    m.SetFloat("_TransparentZWrite", 0f);
    m.SetFloat("_EnableFogOnTransparent", 1f);
    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
    m.EnableKeyword("_BLENDMODE_ALPHA");
    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
  }

  private static void Validate(Material m) {
    // Without validation the keywords and passes HDRP derives from the properties are not set up.
    // A failure is only logged, and the material is still used.
    try { HDMaterial.ValidateMaterial(m); }
    catch (Exception e) { Plugin.Log.LogWarning($"[AngelColgante] ValidateMaterial fallo en {m.name}: {e.Message}"); }
  }

  // formato propio: "TSM1" | vertCount | indexCount | verts (12B) +
  // normales (12B) + uv (8B) cada uno | índices int32.
  private static Mesh LoadMesh(string file) {
    string path = Plugin.FindFile(file, false);
    if (path == null) return null;
    using BinaryReader br = new(File.OpenRead(path));
    if (new string(br.ReadChars(4)) != "TSM1") {
      Plugin.Log.LogError($"[AngelColgante] {file} no es un modelo valido");
      return null;
    }
    // The second count is the number of int32 indices, not triangles; the log divides it by 3. It
    // must be a multiple of 3 for the triangles assignment to be accepted.
    int vertCount = br.ReadInt32(), triCount = br.ReadInt32();
    Vector3[] verts = new Vector3[vertCount], norms = new Vector3[vertCount];
    Vector2[] uvs = new Vector2[vertCount];
    for (int i = 0; i < vertCount; i++) {
      verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
      norms[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
      uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
    }
    int[] tris = new int[triCount];
    for (int i = 0; i < triCount; i++) tris[i] = br.ReadInt32();

    Mesh mesh = new() { name = Path.GetFileNameWithoutExtension(file) };
    // Meshes default to 16-bit indices, which cannot address more than 65535 vertices. Above 65000
    // this switches to 32-bit, and it must happen before triangles are assigned. LoadParts has no
    // such check, so a part over that limit cannot be indexed correctly.
    if (vertCount > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.vertices = verts;
    mesh.normals = norms;
    mesh.uv = uvs;
    mesh.triangles = tris;
    mesh.RecalculateBounds();
    mesh.RecalculateTangents();
    Plugin.Log.LogInfo($"[AngelColgante] Modelo {file}: {vertCount} vertices, {triCount / 3} triangulos");
    return mesh;
  }

  // cuerpo por piezas en un único archivo:
  // "TSP1" | parts | [parentIdx, pivot(12B), vertCount, indexCount, verts,
  // normales, uv cada uno, índices int32].
  internal class Part { internal int Parent; internal Vector3 Pivot; internal Mesh Mesh; }
  internal static readonly List<Part> Parts = new();

  private static void LoadParts(string file) {
    string path = Plugin.FindFile(file, false);
    if (path == null) return;
    using BinaryReader br = new(File.OpenRead(path));
    if (new string(br.ReadChars(4)) != "TSP1") {
      Plugin.Log.LogError($"[AngelColgante] {file} no es valido");
      return;
    }
    int n = br.ReadInt32(), tris = 0;
    for (int mi = 0; mi < n; mi++) {
      Part p = new() {
        Parent = br.ReadInt32(),
        Pivot = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
      };
      int v = br.ReadInt32(), t = br.ReadInt32();
      Vector3[] V = new Vector3[v], N = new Vector3[v];
      Vector2[] U = new Vector2[v];
      for (int i = 0; i < v; i++) {
        V[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        N[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        U[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
      }
      int[] T = new int[t];
      for (int i = 0; i < t; i++) T[i] = br.ReadInt32();
      // Parent is stored as read and is not checked here against n or against the part's own
      // index.
      p.Mesh = new Mesh { name = "AngelPieza" + mi, vertices = V,
                          normals = N, uv = U, triangles = T };
      p.Mesh.RecalculateBounds();
      Parts.Add(p);
      tris += t / 3;
    }
    // (n - 1) / 2 assumes one central piece plus two pieces per wing; a file with another layout
    // only changes this message.
    Plugin.Log.LogInfo($"[AngelColgante] Cuerpo: {n} piezas ({(n - 1) / 2} alas), {tris} triangulos");
  }

  private static Texture2D LoadTexture(string file, bool linear) {
    // A missing file still gives a valid 2x2 texture instead of null, so materials always get a
    // map. LoadImage resizes the texture to the image it reads.
    Texture2D tex = new(2, 2, TextureFormat.RGBA32, false, linear) { name = Path.GetFileNameWithoutExtension(file) };
    string path = Plugin.FindFile(file, false);
    if (path != null) ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
    tex.wrapMode = TextureWrapMode.Clamp;
    // Point filtering and clamping keep the texels sharp and stop UV edges from bleeding in the
    // neighbouring colour.
    tex.filterMode = FilterMode.Point;
    // makeNoLongerReadable=true releases the CPU copy, so the pixels cannot be read or edited from
    // script afterwards.
    tex.Apply(false, true);
    return tex;
  }

  // toro en el plano XZ (anillo alrededor del eje Y)
  private static Mesh MakeTorus(float R, float r, int segR, int segr) {
    Vector3[] verts = new Vector3[segR * segr], norms = new Vector3[verts.Length];
    int[] tris = new int[segR * segr * 6];
    for (int i = 0; i < segR; i++) {
      float a = 2f * Mathf.PI * i / segR;
      Vector3 ring = new(Mathf.Cos(a), 0, Mathf.Sin(a));
      for (int j = 0; j < segr; j++) {
        float b = 2f * Mathf.PI * j / segr;
        Vector3 n = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
        verts[i * segr + j] = ring * R + n * r;
        norms[i * segr + j] = n;
      }
    }
    int q = 0;
    for (int i = 0; i < segR; i++)
      for (int j = 0; j < segr; j++) {
        // Each quad joins ring i to ring i+1 and tube step j to j+1; the modulo wraps the last
        // ring and step back to 0, so the torus closes with no seam vertices. With segR=32 and
        // segr=8 that is 256 vertices and 1536 indices.
        int i0 = i * segr + j, i1 = ((i + 1) % segR) * segr + j;
        int i2 = ((i + 1) % segR) * segr + (j + 1) % segr, i3 = i * segr + (j + 1) % segr;
        tris[q++] = i0; tris[q++] = i3; tris[q++] = i1;
        tris[q++] = i1; tris[q++] = i3; tris[q++] = i2;
      }
    Mesh mesh = new() { name = "AngelHalo", vertices = verts, normals = norms, triangles = tris };
    mesh.RecalculateBounds();
    return mesh;
  }

  // prisma de seg lados, radio en XZ y altura dadas (se escala por código).
  private static Mesh MakeTube(float radius, float height, int seg) {
    Vector3[] verts = new Vector3[(seg + 1) * 2], norms = new Vector3[verts.Length];
    int[] tris = new int[seg * 6];
    // The loop runs seg+1 times, so the last column repeats the angle of the first (2π equals 0).
    // The side then closes without modulo, leaving (seg+1)*2 vertices, e.g. 50 for seg=24.
    for (int i = 0; i <= seg; i++) {
      float a = 2f * Mathf.PI * i / seg;
      Vector3 n = new(Mathf.Cos(a), 0, Mathf.Sin(a));
      verts[i * 2]     = n * radius;
      verts[i * 2 + 1] = n * radius + Vector3.up * height;
      norms[i * 2] = norms[i * 2 + 1] = n;
    }
    int q = 0;
    for (int i = 0; i < seg; i++) {
      int b = i * 2;
      // Vertices alternate bottom (even) and top (odd), so each side face is the two triangles (b,
      // b+1, b+2) and (b+2, b+1, b+3). There are no caps; the beam is only visible from inside
      // because culling is off in the material.
      tris[q++] = b;     tris[q++] = b + 1; tris[q++] = b + 2;
      tris[q++] = b + 2; tris[q++] = b + 1; tris[q++] = b + 3;
    }
    Mesh mesh = new() { name = "AngelHaz", vertices = verts, normals = norms, triangles = tris };
    mesh.RecalculateBounds();
    return mesh;
  }

  internal static LineRenderer NewLine(string name, Transform parent, float width) {
    GameObject go = new(name);
    if (parent != null) go.transform.SetParent(parent, false);
    LineRenderer lr = go.AddComponent<LineRenderer>();
    lr.sharedMaterial = Thread;
    lr.positionCount = 2;
    // World space means the caller sets both points in world coordinates; the parent's transform
    // does not move them.
    lr.useWorldSpace = true;
    lr.widthMultiplier = width;
    lr.numCapVertices = 0;
    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    lr.receiveShadows = false;
    lr.alignment = LineAlignment.View;
    return lr;
  }

  internal static GameObject NewMeshObject(string name, Transform parent, Mesh mesh, Material mat, bool shadows) {
    GameObject go = new(name);
    if (parent != null) go.transform.SetParent(parent, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterial = mat;
    mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On
                                   : UnityEngine.Rendering.ShadowCastingMode.Off;
    return go;
  }

  // HDAdditionalLightData + Light juntos: si el añadido falla
  // devolvemos null y el mod sigue sin luz.
  internal static Light NewLight(string name, Transform parent, HDLightTypeAndShape shape,
                                 Color c, float intensity, float range) {
    try {
      GameObject go = new(name);
      if (parent != null) go.transform.SetParent(parent, false);
      HDAdditionalLightData hd = go.AddHDLight(shape);
      // The -1 temperature leaves the colour as given, without colour-temperature correction.
      hd.SetColor(c, -1f);
      hd.SetIntensity(intensity);
      hd.SetRange(range);
      // sin sombras
      try { hd.EnableShadows(false); } catch { }
      Light l = go.GetComponent<Light>();
      if (l != null) l.shadows = LightShadows.None;
      return l;
    } catch (Exception e) {
      Plugin.Log.LogWarning($"[AngelColgante] No se pudo crear la luz {name}: {e.Message}");
      return null;
    }
  }

  internal static AudioSource NewSource(GameObject go, float maxDistance) {
    AudioSource s = go.AddComponent<AudioSource>();
    s.playOnAwake = false;
    // A spatialBlend of 1 makes the sound fully 3D. The linear rolloff keeps full volume up to 4 m
    // and reaches silence at maxDistance, which should be greater than 4.
    s.spatialBlend = 1f;
    s.rolloffMode = AudioRolloffMode.Linear;
    s.minDistance = 4f;
    s.maxDistance = maxDistance;
    s.dopplerLevel = 0f;
    s.volume = Mathf.Clamp01(Plugin.Volume.Value);
    return s;
  }
}
