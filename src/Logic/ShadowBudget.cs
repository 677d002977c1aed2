using System;
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic
{
    public enum PointShadowQuality
    {
        /// <summary>Resolución vanilla a cualquier distancia.</summary>
        Vanilla,
        /// <summary>Hasta 8 m resolución vanilla, hasta 15 m 512, el resto
        /// 256.</summary>
        Balanced,
        /// <summary>256 a partir de 8 m; más cerca, 512.</summary>
        Low
    }

    /// <summary>Luz puntual candidata a proyectar sombra en este frame.</summary>
    /// <remarks>ContainsViewer, LineOfSight and InView are filled in per light for the shadow
    /// quality choice.</remarks>
    public struct ShadowCandidate
    {
        public int Id;
        /// <summary>Distancia a la cámara en metros.</summary>
        public float Distance;
        /// <summary>Alcance de la luz en metros.</summary>
        public float Range;
        /// <summary>El jugador está dentro del radio de la luz.</summary>
        public bool ContainsViewer;     // la cámara está dentro del rango de la luz
        /// <summary>Dentro del campo visual.</summary>
        public bool InView;
        /// <summary>Sin tejado/pared entre la cámara y la luz.
        /// </summary>
        public bool LineOfSight;
    }

    /// <summary>
    /// Reparte un número fijo de sombras entre las luces candidatas.
    /// La elección lleva histéresis para que una luz no cambie de estado
    /// cada frame.
    /// </summary>
    public sealed class ShadowSelector
    {
        /// <summary>Tiempo mínimo entre un cambio y el siguiente en una
        /// misma luz.
        /// </summary>
        public float HoldSeconds = 0.5f;

        /// <summary>Factor con el que puntúa de más la luz que ya tiene
        /// sombra frente a una recién llegada.
        /// </summary>
        public float KeepBonus = 1.25f;

        private readonly HashSet<int> _on = new HashSet<int>();
        private readonly Dictionary<int, float> _changedAt = new Dictionary<int, float>();
        private readonly List<KeyValuePair<float, int>> _ranked = new List<KeyValuePair<float, int>>();
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly List<int> _stale = new List<int>();

        /// <summary>
        /// This returns the internal set itself. It changes on each Select, and any edit changes
        /// what the next Select treats as already lit.
        /// </summary>
        public HashSet<int> On { get { return _on; } }

        public static float Score(ShadowCandidate c)
        {
            // A light containing the viewer scores the maximum. It always gets a shadow and never
            // gets KeepBonus.
            if (c.ContainsViewer) return float.MaxValue; // siempre con sombra
            // Fuera del campo visual no puntúa.
            if (!c.InView) return 0f;
            // Alcance frente a distancia: pesa más la luz grande y cercana.
            float score = c.Range / Math.Max(1f, c.Distance);
            // Tapada cuenta menos, no nada.
            if (!c.LineOfSight) score *= 0.25f;
            return score;
        }

        public void Select(IList<ShadowCandidate> candidates, int budget, float now)
        {
            _ranked.Clear();
            _seen.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                ShadowCandidate c = candidates[i];
                _seen.Add(c.Id);
                float score = Score(c);
                // Example: a lit light scoring 1.0 becomes 1.25 and beats a newcomer at 1.2.
                if (score < float.MaxValue && _on.Contains(c.Id)) score *= KeepBonus;
                _ranked.Add(new KeyValuePair<float, int>(score, c.Id));
            }
            // Sorted by descending score, with ties broken by ascending Id, so the order is stable
            // from call to call.
            _ranked.Sort((x, y) => x.Key == y.Key
                ? x.Value.CompareTo(y.Value)
                : y.Key.CompareTo(x.Key));

            // A negative budget means no limit. A budget of 0 leaves only lights containing the
            // viewer.
            int allowed = budget < 0 ? int.MaxValue : budget;
            int granted = 0;
            for (int i = 0; i < _ranked.Count; i++)
            {
                KeyValuePair<float, int> e = _ranked[i];
                bool viewer = e.Key == float.MaxValue;
                // Lights containing the viewer also count toward granted, so they use up budget. A
                // score of 0 is never wanted.
                bool want = viewer || (granted < allowed && e.Key > 0f);
                bool current = _on.Contains(e.Value);

                float changed;
                // Lights containing the viewer skip the hold. A light held on still counts as
                // granted, so the lit total can pass the budget until its hold ends.
                if (want != current && !viewer
                    && _changedAt.TryGetValue(e.Value, out changed)
                    && now - changed < HoldSeconds)
                {
                    // Cambió hace poco: conserva su estado y se reevalúa
                    // en la próxima selección.
                    want = current;
                }

                if (want) granted++;
                if (want != current)
                {
                    if (want) _on.Add(e.Value); else _on.Remove(e.Value);
                    // The timestamp is set only on a real change, so HoldSeconds counts from the
                    // last switch.
                    _changedAt[e.Value] = now;
                }
            }

            // Las luces que ya no son candidatas se olvidan.
            _stale.Clear();
            // A light missing from this call loses both its state and its hold time. If it
            // returns, it starts fresh.
            foreach (int id in _changedAt.Keys)
                if (!_seen.Contains(id)) _stale.Add(id);
            for (int i = 0; i < _stale.Count; i++)
            {
                _changedAt.Remove(_stale[i]);
                _on.Remove(_stale[i]);
            }
            // After this, On only holds Ids passed in this call.
            _on.IntersectWith(_seen);
        }

        public void Clear()
        {
            _on.Clear();
            _changedAt.Clear();
        }

        /// <summary>Resolución de sombra de una luz según la calidad y la
        /// distancia.</summary>
        /// <returns>0: la que tenga puesta la antorcha.</returns>
        public static int ResolutionFor(PointShadowQuality quality, float distance)
        {
            // 0 means keep the light's own resolution. For example, Balanced at 10 m gives 512,
            // and Low at 20 m gives 256.
            switch (quality)
            {
                case PointShadowQuality.Balanced:
                    if (distance <= 8f) return 0;
                    if (distance <= 15f) return 512;
                    return 256;
                case PointShadowQuality.Low:
                    if (distance <= 8f) return 512;
                    return 256;
                default: return 0;
            }
        }
    }
}
