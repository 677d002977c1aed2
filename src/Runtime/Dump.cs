/*
 * Writes a diagnostic dump into a new folder named with the local time under the plugin data
 * directory. The folder holds a CSV with one row per non-particle renderer of every piece prefab
 * registered in the scene, and a text report on hardware, quality settings, the main camera,
 * reflection probes, lights, piece density around the local player and loaded plugins. Write is
 * the entry point. It creates the folder, runs WritePieceRender and then WriteBase, and returns
 * the folder path with the piece prefab count so it can be shown to the user. Part, Under, PathOf
 * and the LOD lookup fill the CSV columns, while WriteCells and ProfileModels each fill a section
 * of the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TALRONOR.Perf.Runtime
{
    // Volcado de diagnóstico en una carpeta con fecha:
    //
    //   · piece_render.csv — por cada renderer de cada prefab de PIEZA: de qué parte de WearNTear es
    //     (nuevo/gastado/roto/mojado/nieve/escombros), su ruta dentro del prefab, su LOD y el
    //     screenRelativeTransitionHeight al que se apaga, si está activo, su capa, su sombra, si
    //     recibe sombra, sus materiales y shaders, su cola de render, instancing, si la malla es
    //     legible, sus vértices y submallas.
    //
    //   · perf_base.txt — versión, equipo, calidad, la cámara principal y sus componentes, sondas
    //     de reflejos, luces y sus límites m_lightLimit/m_shadowLimit, las piezas alrededor del
    //     jugador y los plugins cargados.
    internal static class Dump
    {
        public static string Write(HorizonBridge horizon)
        {
            string dir = Path.Combine(PerfPlugin.DataDir,
                "dump_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            // The folder name only has second precision, so two dumps in the same second share a
            // folder. CreateDirectory accepts an existing folder, and the second dump overwrites
            // both files.
            Directory.CreateDirectory(dir);
            // The CSV goes first. Its count is every prefab with a Piece component, even one
            // without renderers, and it is 0 when there is no ZNetScene.
            int pieces = WritePieceRender(Path.Combine(dir, "piece_render.csv"));
            WriteBase(Path.Combine(dir, "perf_base.txt"), horizon);
            return dir + " (" + pieces + " prefabs de piezas)";
        }

        private static int WritePieceRender(string path)
        {
            ZNetScene scene = ZNetScene.instance;
            // Outside a loaded world there is no ZNetScene, so the file gets a single explanatory
            // line and no header.
            if (scene == null)
            {
                // Quien lo ha pulsado ve la razón en vez de un fichero vacío.
                File.WriteAllText(path, "sin ZNetScene (entra a un mundo)\n");
                return 0;
            }
            int pieces = 0;
            // Append is false, so an existing file is truncated. UTF8Encoding(false) writes no
            // byte order mark.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                // These 17 header names must stay in the same order as the values in the array
                // built below.
                w.WriteLine("prefab,lodgroups,renderer,parte,lod,lod_altura,activo,capa,sombra,recibe,"
                          + "materiales,shaders,cola,instancing,legible,vertices,submallas");
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    // Null prefab entries and prefabs without Piece are skipped. A piece without
                    // WearNTear leaves wnt null, and Part then reports it as sin_desgaste.
                    if (prefab == null || prefab.GetComponent<Piece>() == null) { continue; }
                    pieces++;
                    WearNTear wnt = prefab.GetComponent<WearNTear>();
                    // includeInactive is true, so LOD groups on disabled children also count
                    // toward the lodgroups column.
                    LODGroup[] groups = prefab.GetComponentsInChildren<LODGroup>(true);
                    // Renderer → índice y altura de LOD, para saber A QUÉ DISTANCIA se apaga cada uno.
                    var lodOf = new Dictionary<Renderer, KeyValuePair<int, float>>();
                    // The first group and the lowest LOD index that list a renderer win. For
                    // example, a renderer listed in LOD0 and LOD1 of one group is recorded as 0,
                    // with the LOD0 transition height.
                    foreach (LODGroup g in groups)
                    {
                        LOD[] lods = g.GetLODs();
                        for (int i = 0; i < lods.Length; i++)
                        {
                            foreach (Renderer r in lods[i].renderers)
                            {
                                if (r != null && !lodOf.ContainsKey(r))
                                {
                                    lodOf[r] = new KeyValuePair<int, float>(i, lods[i].screenRelativeTransitionHeight);
                                }
                            }
                        }
                    }
                    // Disabled renderers are included too; the activo column tells them apart.
                    foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // Los ParticleSystemRenderer no entran en el CSV.
                        if (ParticleSystemRendererLike(r)) { continue; }
                        // sharedMaterials reads the assigned assets without creating per-renderer
                        // material copies, so a dump leaves the prefabs unchanged.
                        Material[] mats = r.sharedMaterials;
                        Mesh mesh = null;
                        // The mesh comes from a MeshFilter, or otherwise from a
                        // SkinnedMeshRenderer. Any other renderer type leaves the three mesh
                        // columns empty.
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        if (mf != null) { mesh = mf.sharedMesh; }
                        else { SkinnedMeshRenderer sk = r as SkinnedMeshRenderer; if (sk != null) { mesh = sk.sharedMesh; } }
                        KeyValuePair<int, float> lod;
                        // A renderer that is in no LOD group gets -1 and an empty height.
                        bool hasLod = lodOf.TryGetValue(r, out lod);
                        // Free-text columns go through BenchReport.Field, and numbers use the
                        // invariant culture. activo is si only when the renderer's own GameObject
                        // is activeSelf and the renderer is enabled; parents are not checked. cola
                        // uses the first material only. instancing needs at least one material,
                        // and a single null slot makes it no.
                        w.WriteLine(string.Join(",", new string[]
                        {
                            TALRONOR.Perf.Logic.BenchReport.Field(prefab.name),
                            groups.Length.ToString(CultureInfo.InvariantCulture),
                            TALRONOR.Perf.Logic.BenchReport.Field(PathOf(r.transform, prefab.transform)),
                            Part(wnt, r.transform),
                            hasLod ? lod.Key.ToString(CultureInfo.InvariantCulture) : "-1",
                            hasLod ? TALRONOR.Perf.Logic.BenchReport.Number(lod.Value) : "",
                            r.gameObject.activeSelf && r.enabled ? "si" : "no",
                            TALRONOR.Perf.Logic.BenchReport.Field(LayerMask.LayerToName(r.gameObject.layer)),
                            r.shadowCastingMode.ToString(),
                            r.receiveShadows ? "si" : "no",
                            TALRONOR.Perf.Logic.BenchReport.Field(string.Join("|", mats.Select(m => m != null ? m.name : "null").ToArray())),
                            TALRONOR.Perf.Logic.BenchReport.Field(string.Join("|", mats.Select(m => m != null && m.shader != null ? m.shader.name : "null").ToArray())),
                            mats.Length > 0 && mats[0] != null ? mats[0].renderQueue.ToString(CultureInfo.InvariantCulture) : "",
                            mats.Length > 0 && mats.All(m => m != null && m.enableInstancing) ? "si" : "no",
                            mesh != null ? (mesh.isReadable ? "si" : "no") : "",
                            mesh != null ? mesh.vertexCount.ToString(CultureInfo.InvariantCulture) : "",
                            mesh != null ? mesh.subMeshCount.ToString(CultureInfo.InvariantCulture) : ""
                        }));
                    }
                }
            }
            return pieces;
        }

        // Exclusión por nombre de tipo para Particle System Renderer.
        private static bool ParticleSystemRendererLike(Renderer r)
        {
            // Matches the exact runtime type name and nothing else.
            return r.GetType().Name == "ParticleSystemRenderer";
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. Snow matches only when the
        /// renderer sits on the snow object itself. The other parts also match any descendant.
        /// </summary>
        private static string Part(WearNTear wnt, Transform t)
        {
            if (wnt == null) { return "sin_desgaste"; }
            if (Under(t, wnt.m_new)) { return "nuevo"; }
            if (Under(t, wnt.m_worn)) { return "gastado"; }
            if (Under(t, wnt.m_broken)) { return "roto"; }
            if (Under(t, wnt.m_wet)) { return "mojado"; }
            if ((wnt.m_snow != null && t == wnt.m_snow.transform)
                || (wnt.m_snowWorn != null && t == wnt.m_snowWorn.transform)
                || (wnt.m_snowBroken != null && t == wnt.m_snowBroken.transform))
            { return "nieve"; }
            if (wnt.m_fragmentRoots != null)
            {
                foreach (GameObject fragment in wnt.m_fragmentRoots)
                {
                    if (Under(t, fragment)) { return "escombros"; }
                }
            }
            return "otro";
        }

        /// <summary>
        /// True for the root itself or any descendant. A null root is false.
        /// </summary>
        private static bool Under(Transform t, GameObject root)
        {
            return root != null && (t == root.transform || t.IsChildOf(root.transform));
        }

        /// <summary>
        /// Collects names while walking up to root, then reverses them. For example, root &gt;
        /// Model &gt; Beam gives Model/Beam, and a renderer on the root itself gives (raíz). If t
        /// is not under root, the walk continues to the scene top.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            while (t != null && t != root) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return parts.Count == 0 ? "(raíz)" : string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Builds the whole report in memory and writes it in one call at the end. An exception in
        /// any section leaves no file.
        /// </summary>
        private static void WriteBase(string path, HorizonBridge horizon)
        {
            var sb = new StringBuilder();
            sb.AppendLine("MEL Performance 0.1.0 · " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Valheim " + TALRONOR.Perf.Infra.Env.GameVersion + " · Unity " + Application.unityVersion);
            sb.AppendLine();
            sb.AppendLine("== Equipo");
            sb.AppendLine(PerfController.SystemSummary());
            sb.AppendLine("Hilos de render: " + PerfController.ThreadingMode());
            sb.AppendLine();
            sb.AppendLine("== Calidad");
            sb.AppendLine(PerfController.GraphicsSummary());
            // Settings are concatenated with their default ToString, so enum values print by name.
            sb.AppendLine("shadowCascades " + QualitySettings.shadowCascades
                          + " · shadowResolution " + QualitySettings.shadowResolution
                          + " · shadowProjection " + QualitySettings.shadowProjection
                          + " · maximumLODLevel " + QualitySettings.maximumLODLevel
                          + " · softParticles " + QualitySettings.softParticles
                          + " · maxQueuedFrames " + QualitySettings.maxQueuedFrames
                          + " · vSyncCount " + QualitySettings.vSyncCount
                          + " · targetFrameRate " + Application.targetFrameRate);
            sb.AppendLine("Mejoras: " + Toggles.Codes());
            // Horizon y qué toca en este equipo: una comparativa sin esto no se puede interpretar.
            sb.AppendLine("Horizon: " + horizon.Describe());
            sb.AppendLine();
            // La cámara principal: depthTextureMode, ruta de render, destino y sus componentes.
            Camera cam = RenderOverrides.MainCamera;
            sb.AppendLine("== Cámara principal");
            // With no main camera, the section keeps only its header.
            if (cam != null)
            {
                sb.AppendLine("depthTextureMode " + cam.depthTextureMode
                              + " · renderingPath " + cam.renderingPath
                              + " · actualRenderingPath " + cam.actualRenderingPath
                              + " · HDR " + cam.allowHDR
                              + " · MSAA " + cam.allowMSAA
                              + " · far " + cam.farClipPlane.ToString("0", CultureInfo.InvariantCulture)
                              + " · fov " + cam.fieldOfView.ToString("0", CultureInfo.InvariantCulture)
                              + " · destino " + (cam.targetTexture != null ? cam.targetTexture.width + "x" + cam.targetTexture.height : "pantalla"));
                // Only MonoBehaviour components are listed, so built-in components such as the
                // Camera itself are not. Null entries are skipped.
                foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) { continue; }
                    sb.AppendLine("  componente " + mb.GetType().FullName + (mb.enabled ? "" : " (apagado)") + ProfileModels(mb));
                }
            }
            sb.AppendLine();
            sb.AppendLine("== Sondas de reflejos");
            // By default FindObjectsByType leaves out inactive objects, and SortMode.None gives no
            // particular order.
            foreach (ReflectionProbe probe in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None))
            {
                sb.AppendLine("  " + probe.name
                              + " · modo " + probe.mode
                              + " · refresco " + probe.refreshMode
                              + " · reparto " + probe.timeSlicingMode
                              + " · resolución " + probe.resolution
                              + " · máscara " + probe.cullingMask
                              + " · activa " + probe.isActiveAndEnabled);
            }
            sb.AppendLine();
            // Las luces: cuántas hay, cuántas están encendidas y cuántas tienen sombra.
            sb.AppendLine("== Luces (LightLod)");
            // encendidas needs the light enabled and a range above zero. con sombra counts any
            // light whose shadow mode is not None, whether it is lit or not.
            int total = 0, enabled = 0, shadowed = 0;
            foreach (LightLod ll in LightLod.m_lights)
            {
                if (ll == null || ll.m_light == null) { continue; }
                total++;
                if (ll.m_light.enabled && ll.m_light.range > 0f) { enabled++; }
                if (ll.m_light.shadows != LightShadows.None) { shadowed++; }
            }
            sb.AppendLine("total " + total + " · encendidas " + enabled + " · con sombra " + shadowed
                          + " · límite luces " + LightLod.m_lightLimit + " · límite sombras " + LightLod.m_shadowLimit);
            sb.AppendLine();
            // El volumen de piezas y de renderers cerca del jugador (celdas de 16 m).
            Player local = Player.m_localPlayer;
            sb.AppendLine("== Alrededor del jugador (64 m, celdas de 16 m)");
            // A 64 m radius with 16 m cells, matching the section header.
            if (local != null) { WriteCells(sb, local.transform.position, 64f, 16f); }
            else { sb.AppendLine("(sin jugador)"); }
            sb.AppendLine();
            sb.AppendLine("== Plugins cargados");
            // Plugins are sorted by their dictionary key with the default string comparer. A null
            // version prints as nothing.
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair
                     in BepInEx.Bootstrap.Chainloader.PluginInfos.OrderBy(k => k.Key))
            {
                sb.AppendLine("  " + pair.Key + " " + (pair.Value.Metadata.Version != null ? pair.Value.Metadata.Version.ToString() : ""));
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        // Cuánto hay alrededor de un punto: piezas y sus renderers activos.
        // Un renderer es un draw-call potencial; las celdas dejan ver DÓNDE se acumula.
        private static void WriteCells(StringBuilder sb, Vector3 center, float radius, float cell)
        {
            // Cell keys are coordinates divided by the cell size and floored. With 16 m cells, x =
            // -5 gives -1 and x = 20 gives 1, so cells stay aligned to the world origin.
            var perCell = new Dictionary<Vector3Int, int[]>();   // celda → [piezas, renderers]
            var materiales = new HashSet<Material>();
            int pieces = 0, renderers = 0, withBlock = 0, instanceMats = 0, lodGroups = 0;
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                // The distance is a 3D sphere test on the piece's own position. A piece inside the
                // radius counts with all its renderers, even those that reach outside it.
                if (wnt == null || Vector3.Distance(wnt.transform.position, center) > radius) { continue; }
                pieces++;
                Vector3 p = wnt.transform.position;
                var key = new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
                int[] cuenta;
                if (!perCell.TryGetValue(key, out cuenta)) { cuenta = new int[2]; perCell[key] = cuenta; }
                cuenta[0]++;
                // includeInactive is false here, unlike the CSV, so only groups on active objects
                // count.
                lodGroups += wnt.GetComponentsInChildren<LODGroup>(false).Length;
                foreach (Renderer r in wnt.GetComponentsInChildren<Renderer>(false))
                {
                    // Inactive objects are already excluded by the call above; this also drops
                    // renderer components that are disabled.
                    if (!r.enabled) { continue; }
                    renderers++;
                    cuenta[1]++;
                    if (r.HasPropertyBlock()) { withBlock++; }
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) { continue; }
                        // The HashSet counts each distinct material once. instanceMats counts
                        // every slot whose name holds (Instance), so one shared copy on three
                        // renderers adds three.
                        materiales.Add(m);
                        // Materiales cuyo nombre lleva "(Instance)".
                        if (m.name.IndexOf("(Instance)", StringComparison.Ordinal) >= 0) { instanceMats++; }
                    }
                }
            }
            sb.AppendLine("piezas " + pieces + " · renderers activos " + renderers + " · LODGroups " + lodGroups
                          + " · materiales distintos " + materiales.Count
                          + " · renderers con property block " + withBlock
                          + " · materiales propios \"(Instance)\" " + instanceMats);
            // The top 15 cells are ranked by renderer count, not piece count. Ties keep the
            // dictionary's enumeration order.
            sb.AppendLine("celdas con piezas: " + perCell.Count + " (las 15 más cargadas: celda → piezas / renderers)");
            foreach (KeyValuePair<Vector3Int, int[]> c in perCell.OrderByDescending(k => k.Value[1]).Take(15))
            {
                // Vector3Int prints as (x, y, z), in cell units rather than metres.
                sb.AppendLine("  " + c.Key + " → " + c.Value[0] + " / " + c.Value[1]);
            }
        }

        // Qué módulos del perfil están encendidos, leído por reflejo.
        private static string ProfileModels(MonoBehaviour mb)
        {
            // Reads an instance field named profile on the component. For each public field of
            // that object, it lists the field's name when its value has a public bool enabled
            // property set to true. Any reflection failure returns an empty string, so the
            // component line is still written.
            try
            {
                System.Reflection.FieldInfo profile = mb.GetType().GetField("profile",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                object v = profile != null ? profile.GetValue(mb) : null;
                if (v == null) { return string.Empty; }
                var on = new List<string>();
                foreach (System.Reflection.FieldInfo f in v.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                {
                    object fv = f.GetValue(v);
                    if (fv == null) { continue; }
                    // The property must be a bool; a property of another type named enabled is
                    // ignored.
                    System.Reflection.PropertyInfo en = fv.GetType().GetProperty("enabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (en != null && en.PropertyType == typeof(bool) && (bool)en.GetValue(fv, null)) { on.Add(f.Name); }
                }
                return " · perfil: " + (on.Count == 0 ? "nada encendido" : string.Join(", ", on.ToArray()));
            }
            catch (Exception) { return string.Empty; }
        }
    }
}
