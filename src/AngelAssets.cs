/*
 * Builds and caches the angel's meshes, materials and scene objects. Init reads a part-based body
 * and a crossbar mesh from binary files found through Plugin.FindFile, and loads the halo mesh
 * too, falling back to a generated torus when it is missing. It also generates the open beam tube.
 * The materials are made lazily: the first read of any Material property runs EnsureMaterials,
 * which reads the config values it needs at that moment. The New* factories then build GameObjects
 * that use these shared meshes and materials, along with lights and audio sources that read
 * settings from Plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace AngelColgante
{
    // ===========================================================
    //  El cuerpo, las texturas y los renders del Angel (modelo propio)
    // ===========================================================
    internal static class AngelAssets
    {
        /// <summary>
        /// Stays null when Cruceta.tsm is not found or fails its magic check, because LoadMesh
        /// returns null in both cases.
        /// </summary>
        internal static Mesh CrossMesh;       // cruceta separada (se mueve sola)
        internal static Mesh TorusMesh;                 // halo
        internal static Mesh BeamMesh;                  // haz (tubo abierto)

        private static Material body, cross, thread, halo, beam;
        private static bool ready;

        internal static void Init()
        {
            // LoadParts adds to Parts without clearing it, so each call of Init appends another
            // full set of parts.
            LoadParts("Alas.tsp");
            CrossMesh = LoadMesh("Cruceta.tsm");
            // The fallback torus has major radius 1 and tube radius 0.08, with 32×8 segments. That
            // gives 256 vertices and 1536 indices.
            TorusMesh = LoadMesh("Halo.tsm") ?? MakeTorus(1f, 0.08f, 32, 8);
            // The beam is always generated: unit radius, unit height and 24 segments, which gives
            // 50 vertices.
            BeamMesh = MakeTube(1f, 1f, 24);
        }

        // Alturas del modelo
        internal const float RingY = 1.067f;
        internal const float WingTopY = 0.535f;
        internal const float ModelHeight = 1.085f;

        private static void EnsureMaterials()
        {
            if (ready) return;
            // The flag is set before anything is built, so the materials are created once per
            // process. Opacity and visibility are read only here, except where ThreadColor or
            // HaloColor are called again later.
            ready = true;

            // Both textures always exist even if the PNG is missing, because LoadTexture returns a
            // 2×2 placeholder in that case.
            Texture2D albedo = LoadTexture("Angel_BaseColor.png", false);
            Texture2D emisMap = LoadTexture("Angel_Emissive.png", false);

            // Cuerpo opaco con la textura
            body = NewLit("AngelBody");
            body.SetTexture("_BaseColorMap", albedo);
            body.SetFloat("_Smoothness", 0.25f);
            body.SetTexture("_EmissiveColorMap", emisMap);
            body.EnableKeyword("_EMISSIVE_COLOR_MAP");
            body.SetFloat("_UseEmissiveIntensity", 0f);
            // The white color scaled by 2.2 multiplies the emissive map, so lit texels glow
            // brighter than their stored value.
            body.SetColor("_EmissiveColor", Color.white * 2.2f);
            body.SetFloat("_EmissiveExposureWeight", 0f);
            // Double-sided with culling off, so back faces of the body render.
            body.SetFloat("_DoubleSidedEnable", 1f);
            body.SetFloat("_CullMode", 0f);
            body.SetFloat("_CullModeForward", 0f);
            Validate(body);

            // Cruceta (pieza separada que se mueve sola): transparente, con textura
            cross = NewLit("AngelCruceta");
            cross.SetTexture("_BaseColorMap", albedo);
            // Opacity is clamped into 0..1, so a config value of 1.5 becomes fully opaque.
            MakeTransparent(cross, "_BaseColor", new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.CrossbarOpacity.Value)));
            Validate(cross);

            // Hilo que sostiene a la cruceta (unlit, gris discreto)
            thread = NewUnlit("AngelHilo");
            MakeTransparent(thread, "_UnlitColor", ThreadColor(1f));
            Validate(thread);

            // Halo dorado del angel muerto (unlit, tintado despues con Plugin.HaloGlow)
            halo = NewUnlit("AngelHalo");
            MakeTransparent(halo, "_UnlitColor", HaloColor(1f));
            Validate(halo);

            // Haz de luz vaporoso bajando del cielo (unlit transparente)
            beam = NewUnlit("AngelHaz");
            MakeTransparent(beam, "_UnlitColor", new Color(1f, 0.93f, 0.75f, 0.22f));
            // The tube is open, so culling is disabled to keep it visible from inside as well as
            // outside.
            beam.SetFloat("_DoubleSidedEnable", 1f);
            beam.SetFloat("_CullMode", 0f);
            beam.SetFloat("_CullModeForward", 0f);
            Validate(beam);
        }

        // Tono del hilo segun la visibilidad de configuracion
        internal static Color ThreadColor(float fade)
        {
            // Alpha runs from 0.25 to 1 before fade. For example, vis 0.5 and fade 0.4 give (0.25
            // + 0.375) × 0.4 = 0.25.
            float vis = Mathf.Clamp01(Plugin.ThreadVisibility.Value);
            return new Color(0.86f, 0.86f, 0.9f, (0.25f + 0.75f * vis) * Mathf.Clamp01(fade));
        }

        // Halo del angel muerto: dorado, tintado por Plugin.HaloGlow
        internal static Color HaloColor(float alpha, bool own = false)
        {
            // The glow is floored at 0.05 so the halo never goes fully black. With g = 1 and own
            // false, the gold is scaled by 0.75 to (0.75, 0.615, 0.285). Glow values above about
            // 1.33 push channels past 1.
            float g = Mathf.Max(0.05f, Plugin.HaloGlow.Value);
            Color c = new Color(1f, 0.82f, 0.38f) * ((own ? 0.30f : 0.75f) * g);
            // Multiplying a Color by a float also scales alpha, so alpha is overwritten after the
            // scaling.
            c.a = Mathf.Clamp01(alpha);
            return c;
        }

        /// <summary>
        /// Each getter returns one shared instance. Changing a color on it affects every renderer
        /// that holds it as sharedMaterial.
        /// </summary>
        internal static Material Body { get { EnsureMaterials(); return body; } }
        internal static Material Cross { get { EnsureMaterials(); return cross; } }
        internal static Material Thread { get { EnsureMaterials(); return thread; } }
        internal static Material Halo { get { EnsureMaterials(); return halo; } }
        internal static Material Beam { get { EnsureMaterials(); return beam; } }

        private static Material NewLit(string name)
        {
            Material m = new Material(Shader.Find("HDRP/Lit"));
            m.name = name;
            // A white base color leaves the albedo texture untinted.
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        private static Material NewUnlit(string name)
        {
            Shader sh = Shader.Find("HDRP/Unlit");
            if (sh == null)
            {
                Plugin.Log.LogWarning("[AngelColgante] HDRP/Unlit no encontrado, uso HDRP/Lit");
                sh = Shader.Find("HDRP/Lit");
            }
            Material m = new Material(sh);
            m.name = name;
            return m;
        }

        private static void MakeTransparent(Material m, string colorProp, Color c)
        {
            m.SetColor(colorProp, c);
            // _SurfaceType 1 selects transparent and _BlendMode 0 selects alpha blending. Depth
            // writes are off so objects behind stay visible, and queue 3000 is the transparent
            // range. The keywords match these floats before Validate runs.
            m.SetFloat("_SurfaceType", 1f);
            m.SetFloat("_BlendMode", 0f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.SetFloat("_EnableFogOnTransparent", 1f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_BLENDMODE_ALPHA");
            m.renderQueue = 3000;
        }

        private static void Validate(Material m)
        {
            // ValidateMaterial derives keywords and passes from the float properties. If it
            // throws, the error is only logged and the material is still used.
            try { HDMaterial.ValidateMaterial(m); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[AngelColgante] ValidateMaterial fallo en " + m.name + ": " + e.Message); }
        }

        // ---- carga del modelo (.tsm): TSM1 | int verts | int indices | ----
        //      [vert float3][normal float3][uv float2]* | indices int32*
        private static Mesh LoadMesh(string file)
        {
            string path = Plugin.FindFile(file, false);
            if (path == null) return null;
            using (var br = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                // The four magic chars must read exactly TSM1; anything else is logged and yields
                // null.
                string magic = new string(br.ReadChars(4));
                if (magic != "TSM1") { Plugin.Log.LogError("[AngelColgante] " + file + " no es un modelo valido"); return null; }
                // The counts are not checked. A truncated file makes BinaryReader throw
                // EndOfStreamException, which leaves LoadMesh and Init.
                int nv = br.ReadInt32();
                int ni = br.ReadInt32();
                var verts = new Vector3[nv]; var norms = new Vector3[nv]; var uvs = new Vector2[nv];
                // Each vertex record is interleaved: position, normal, then uv, so 8 floats or 32
                // bytes per vertex.
                for (int i = 0; i < nv; i++)
                {
                    verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    norms[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                var tris = new int[ni];
                for (int i = 0; i < ni; i++) tris[i] = br.ReadInt32();

                var mesh = new Mesh { name = System.IO.Path.GetFileNameWithoutExtension(file) };
                // Above 65000 vertices the mesh switches to 32-bit indices, because the default
                // 16-bit format cannot address vertex 65536 and beyond. A 70000-vertex model takes
                // this branch.
                if (nv > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Vertices are assigned before triangles because Unity rejects indices beyond the
                // current vertex count.
                mesh.vertices = verts; mesh.normals = norms; mesh.uv = uvs; mesh.triangles = tris;
                mesh.RecalculateBounds();
                // Tangents need the normals and uvs set above.
                mesh.RecalculateTangents();
                // Each triangle uses three indices, so 3000 indices are logged as 1000 triangles.
                Plugin.Log.LogInfo(string.Format("[AngelColgante] Modelo {0}: {1} vertices, {2} triangulos", file, nv, ni / 3));
                return mesh;
            }
        }

        /// <summary>
        /// One body piece: Parent holds an int read from the file, Pivot a position, and Mesh its
        /// geometry.
        /// </summary>
        internal class Part { internal int Parent; internal Vector3 Pivot; internal Mesh Mesh; }

        /// <summary>
        /// Filled in file order by LoadParts, so a part's position in this list equals its index p
        /// in the file.
        /// </summary>
        internal static readonly System.Collections.Generic.List<Part> Parts = new System.Collections.Generic.List<Part>();

        // Armadura del cuerpo: TSP1 | int partes | [ int padre | float3 pivote |
        //   int nv | int ni | datos de malla (como TSM)* ]
        private static void LoadParts(string file)
        {
            string path = Plugin.FindFile(file, false);
            if (path == null) return;
            using (var br = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                // On a bad magic, Parts is left as it was, which is empty on a first call.
                if (new string(br.ReadChars(4)) != "TSP1") { Plugin.Log.LogError("[AngelColgante] " + file + " no es valido"); return; }
                int np = br.ReadInt32();
                int totalTris = 0;
                for (int p = 0; p < np; p++)
                {
                    // Object initializers evaluate left to right, so Parent is read before the
                    // three pivot floats, matching the file layout.
                    var part = new Part { Parent = br.ReadInt32(), Pivot = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) };
                    int nv = br.ReadInt32(), ni = br.ReadInt32();
                    var verts = new Vector3[nv]; var norms = new Vector3[nv]; var uvs = new Vector2[nv];
                    for (int i = 0; i < nv; i++)
                    {
                        verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        norms[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    }
                    var tris = new int[ni];
                    for (int i = 0; i < ni; i++) tris[i] = br.ReadInt32();
                    // Part meshes keep the default 16-bit index format, so each part's indices
                    // must fit that format.
                    var mesh = new Mesh { name = "AngelPieza" + p };
                    mesh.vertices = verts; mesh.normals = norms; mesh.uv = uvs; mesh.triangles = tris;
                    mesh.RecalculateBounds();
                    part.Mesh = mesh;
                    Parts.Add(part);
                    totalTris += ni / 3;
                }
                // The wing count is (np − 1) / 2 with integer division. For example, 5 parts are
                // logged as 2 wings.
                Plugin.Log.LogInfo(string.Format("[AngelColgante] Cuerpo: {0} piezas ({1} alas), {2} triangulos", np, (np - 1) / 2, totalTris));
            }
        }

        private static Texture2D LoadTexture(string file, bool linear)
        {
            // The 2×2 texture is resized by LoadImage to the PNG's size. The linear flag selects
            // the texture's color space.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            tex.name = System.IO.Path.GetFileNameWithoutExtension(file);
            string path = Plugin.FindFile(file, false);
            if (path != null) tex.LoadImage(System.IO.File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp;
            // Point filtering shows each texel as a hard-edged block, with no blending between
            // neighbors.
            tex.filterMode = FilterMode.Point;
            // Apply uploads to the GPU and, with the second argument true, drops the CPU copy, so
            // the texture becomes unreadable from script.
            tex.Apply(false, true);
            return tex;
        }

        // ---- malla: anillo torico (halo) -------------------------
        private static Mesh MakeTorus(float R, float r, int segR, int segr)
        {
            // A segR × segr grid with no duplicated seam vertices; the edges wrap through modulo
            // below. No uvs are generated.
            int nv = segR * segr;
            var verts = new Vector3[nv];
            var norms = new Vector3[nv];
            var tris = new int[segR * segr * 6];
            for (int i = 0; i < segR; i++)
            {
                // Angle a runs around the main ring and b around the tube. Vertex i=0, j=0 sits at
                // R + r along x, which is (1.08, 0, 0) for the default halo.
                float a = 2f * Mathf.PI * i / segR;
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j < segr; j++)
                {
                    float b = 2f * Mathf.PI * j / segr;
                    Vector3 n = outward * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    verts[i * segr + j] = outward * R + n * r;
                    norms[i * segr + j] = n;
                }
            }
            int t = 0;
            for (int i = 0; i < segR; i++)
            {
                for (int j = 0; j < segr; j++)
                {
                    int a = i * segr + j;
                    // The modulo wraps the last ring and the last tube step back to index 0,
                    // closing the surface. Each grid cell becomes two triangles.
                    int c = ((i + 1) % segR) * segr + j;
                    int d = ((i + 1) % segR) * segr + (j + 1) % segr;
                    int b2 = i * segr + (j + 1) % segr;
                    tris[t++] = a; tris[t++] = b2; tris[t++] = c;
                    tris[t++] = c; tris[t++] = b2; tris[t++] = d;
                }
            }
            var mesh = new Mesh { name = "AngelHalo" };
            mesh.vertices = verts; mesh.normals = norms; mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- malla: tubo abierto del haz de luz (altura 1) -------
        private static Mesh MakeTube(float radius, float height, int seg)
        {
            // There are seg + 1 columns because the last column at angle 2π duplicates the first,
            // closing the seam.
            var verts = new Vector3[(seg + 1) * 2];
            var norms = new Vector3[(seg + 1) * 2];
            var tris = new int[seg * 6];
            for (int i = 0; i <= seg; i++)
            {
                float a = 2f * Mathf.PI * i / seg;
                Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Even indices form the bottom ring at y = 0 and odd indices the top ring at y =
                // height.
                verts[i * 2] = n * radius;
                verts[i * 2 + 1] = n * radius + Vector3.up * height;
                norms[i * 2] = norms[i * 2 + 1] = n;
            }
            int t = 0;
            for (int i = 0; i < seg; i++)
            {
                int k = i * 2;
                // Each column pair k, k+1, k+2, k+3 makes one quad from two triangles.
                tris[t++] = k; tris[t++] = k + 1; tris[t++] = k + 2;
                tris[t++] = k + 2; tris[t++] = k + 1; tris[t++] = k + 3;
            }
            var mesh = new Mesh { name = "AngelHaz" };
            mesh.vertices = verts; mesh.normals = norms; mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- helpers de construccion de objetos ------------------
        internal static LineRenderer NewLine(string name, Transform parent, float width)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Reading Thread builds all materials if they do not exist yet.
            lr.sharedMaterial = Thread;
            lr.positionCount = 2;
            // Positions are in world space. Two points are allocated here, and the caller sets
            // both.
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // View alignment keeps the strip facing the camera.
            lr.alignment = LineAlignment.View;
            return lr;
        }

        internal static GameObject NewMeshObject(string name, Transform parent, Mesh mesh, Material mat, bool shadows)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        internal static Light NewLight(string name, Transform parent, HDLightTypeAndShape shape, Color c, float intensity, float range)
        {
            try
            {
                var go = new GameObject(name);
                if (parent != null) go.transform.SetParent(parent, false);
                // AddHDLight is the HDRP extension that adds a Light with its HD data. Any
                // exception in this block is logged and makes the method return null.
                var hd = go.AddHDLight(shape);
                hd.SetColor(c, -1f);
                hd.SetIntensity(intensity);
                hd.SetRange(range);
                // A failure while disabling HD shadows is ignored; shadows are then also switched
                // off on the Unity Light.
                try { hd.EnableShadows(false); } catch { }
                var ul = go.GetComponent<Light>();
                if (ul != null) ul.shadows = LightShadows.None;
                return ul;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[AngelColgante] No se pudo crear la luz " + name + ": " + e.Message);
                return null;
            }
        }

        internal static AudioSource NewSource(GameObject go, float maxDistance)
        {
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Fully 3D sound that fades linearly from 4 units out to maxDistance, with Doppler
            // off. Volume is clamped from the config once, at creation.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.volume = Mathf.Clamp01(Plugin.Volume.Value);
            return src;
        }
    }
}
