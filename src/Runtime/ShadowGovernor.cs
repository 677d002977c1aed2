using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// Dos palancas sobre las sombras de las luces puntuales de <c>LightLod.m_lights</c>, ninguna con
    /// <c>QualitySettings</c>: un presupuesto de luces que conservan la sombra (el resto se queda sin ella)
    /// y un tope de resolución de sombra según la distancia a la cámara.
    ///
    /// <para>Todo lo que se cambia se guarda y se devuelve al fotograma siguiente antes de volver a aplicar,
    /// así que el juego nunca ve sus luces modificadas de forma permanente. La resolución nunca se sube.</para>
    /// </summary>
    internal sealed class ShadowGovernor
    {
        // Cada cuánto se vuelve a elegir qué luces conservan la sombra.
        private const float ReselectSeconds = 0.25f;

        private readonly ShadowSelector _selector = new ShadowSelector();
        private readonly List<ShadowCandidate> _candidates = new List<ShadowCandidate>();
        private readonly List<Saved> _saved = new List<Saved>();
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// -1 means the mask has not been built yet.
        /// </summary>
        private int _occluderMask = -1;
        private float _nextSelect;

        /// <summary>Luces puntuales encendidas que el juego dejó con sombra.</summary>
        public int GameShadowed { get; private set; }
        /// <summary>Luces puntuales a las que se quitó la sombra este fotograma.</summary>
        public int Suppressed { get; private set; }
        public int LightsTotal { get; private set; }
        public int LightsOn { get; private set; }

        public bool Active =>
            PerfPlugin.On
            && (PerfPlugin.PointShadowBudget.Value >= 0 || PerfPlugin.PointShadowResolution.Value != PointShadowQuality.Vanilla);

        public void Invalidate()
        {
            // Forces a new selection on the next Apply.
            _nextSelect = 0f;
            _selector.Clear();
        }

        /// <summary>Cada fotograma: devuelve lo del anterior, cuenta las luces y aplica presupuesto y tope.</summary>
        public void Apply(Camera cam)
        {
            // Restores first, so counting and selection see the game's own values.
            Restore();

            if (!PerfPlugin.On)
            {
                Suppressed = 0;
                return;
            }

            CountLights();

            if (!Active)
            {
                Suppressed = 0;
                return;
            }

            int budget = PerfPlugin.PointShadowBudget.Value;
            var quality = PerfPlugin.PointShadowResolution.Value;
            var camPos = cam.transform.position;
            float now = Time.unscaledTime;

            // Selection runs at most every 0.25 s. Between runs, lights outside the last chosen
            // set lose their shadow, including lights that appeared since.
            if (now >= _nextSelect && budget >= 0)
            {
                _nextSelect = now + ReselectSeconds;
                Select(cam, camPos, budget, now);
            }

            int suppressed = 0;

            foreach (var lod in LightLod.m_lights)
            {
                if (lod == null) continue;
                var light = lod.m_light;
                if (light == null || !light.enabled) continue;
                // Only enabled point lights that the game left shadowed are touched.
                if (light.type != LightType.Point || light.shadows == LightShadows.None) continue;

                int id = light.GetInstanceID();

                if (budget >= 0 && !_selector.On.Contains(id))
                {
                    // Shadow mode and resolution are saved together, so Restore puts both back.
                    _saved.Add(new Saved { Light = light, Shadows = light.shadows, Resolution = light.shadowCustomResolution });
                    light.shadows = LightShadows.None;
                    suppressed++;
                    continue;
                }

                int cap = ShadowSelector.ResolutionFor(quality, Vector3.Distance(camPos, light.transform.position));
                // A cap of zero or less means no limit at this distance.
                if (cap <= 0) continue;

                // Nunca se sube: si una luz ya la tiene más baja, se deja como está.
                if (light.shadowCustomResolution <= 0 || light.shadowCustomResolution > cap)
                {
                    _saved.Add(new Saved { Light = light, Shadows = light.shadows, Resolution = light.shadowCustomResolution });
                    light.shadowCustomResolution = cap;
                }
            }

            Suppressed = suppressed;
        }

        public void Restore()
        {
            for (int i = 0; i < _saved.Count; i++)
            {
                var s = _saved[i];
                // Lights destroyed since the last frame are skipped.
                if (s.Light == null) continue;
                s.Light.shadows = s.Shadows;
                s.Light.shadowCustomResolution = s.Resolution;
            }
            _saved.Clear();
        }

        /// <summary>Cuenta las luces de <c>LightLod</c>: todas, las encendidas y las puntuales con sombra.</summary>
        private void CountLights()
        {
            int total = 0, on = 0, shadowed = 0;

            foreach (var lod in LightLod.m_lights)
            {
                if (lod == null || lod.m_light == null) continue;
                total++;
                var light = lod.m_light;
                // A light with no range counts as off.
                if (!light.enabled || light.range <= 0f) continue;
                on++;
                if (light.type == LightType.Point && light.shadows != LightShadows.None) shadowed++;
            }

            LightsTotal = total;
            LightsOn = on;
            GameShadowed = shadowed;
        }

        private void Select(Camera cam, Vector3 camPos, int budget, float now)
        {
            if (_occluderMask == -1)
                _occluderMask = LayerMask.GetMask("piece", "static_solid", "terrain");

            GeometryUtility.CalculateFrustumPlanes(cam, _planes);

            var player = Player.m_localPlayer;
            var target = player != null ? player.transform.position : camPos;

            _candidates.Clear();

            foreach (var lod in LightLod.m_lights)
            {
                if (lod == null) continue;
                var light = lod.m_light;
                if (light == null || !light.enabled)                    continue;
                if (light.type != LightType.Point)                      continue;
                if (light.shadows == LightShadows.None)                 continue;
                if (light.range <= 0f)                                  continue;

                var pos = light.transform.position;
                float range = light.range;
                float dist = Vector3.Distance(camPos, pos);

                var c = new ShadowCandidate
                {
                    Id = light.GetInstanceID(),
                    Distance = dist,
                    Range = range,
                    ContainsViewer = dist < range || (player != null && Vector3.Distance(target, pos) < range),
                };

                // Tests the cube that encloses the light's range sphere, with side 2 × range.
                c.InView = c.ContainsViewer || GeometryUtility.TestPlanesAABB(_planes, new Bounds(pos, Vector3.one * (range * 2f)));

                // Lights closer than 0.6 are treated as visible, with no raycast.
                if (c.InView && !c.ContainsViewer && dist > 0.6f)
                {
                    var dir = (pos - camPos) / dist;
                    // The cast stops 0.5 short of the light, so its own fixture does not count as
                    // blocking.
                    c.LineOfSight = !Physics.Linecast(camPos, pos - dir * 0.5f, _occluderMask, QueryTriggerInteraction.Ignore);
                }
                else
                {
                    c.LineOfSight = true;
                }

                _candidates.Add(c);
            }

            _selector.Select(_candidates, budget, now);
        }

        private struct Saved
        {
            public Light Light;
            public LightShadows Shadows;
            public int Resolution;
        }
    }
}
