using System;
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic
{
    /// <summary>Rectángulo plano del panel de opciones. Pura para poder
    /// probar la geometría fuera de Unity. Convención de ejes = Unity:
    /// el origen va abajo-izquierda y las filas más altas tienen YMax
    /// mayor.</summary>
    public readonly struct Box
    {
        public readonly float XMin, YMin, XMax, YMax;

        public Box(float xMin, float yMin, float xMax, float yMax)
        {
            // normaliza el orden de los extremos
            XMin = Math.Min(xMin, xMax);
            // After this, XMin <= XMax and YMin <= YMax hold for every Box, whatever order the
            // arguments came in.
            XMax = Math.Max(xMin, xMax);
            YMin = Math.Min(yMin, yMax);
            YMax = Math.Max(yMin, yMax);
        }

        public float Width => XMax - XMin;
        public float Height => YMax - YMin;
        public float CenterX => (XMin + XMax) * 0.5f;
        public float CenterY => (YMin + YMax) * 0.5f;

        /// <summary>
        /// Moves the box and keeps its width and height.
        /// </summary>
        public Box Offset(float dx, float dy) => new Box(XMin + dx, YMin + dy, XMax + dx, YMax + dy);

        /// <summary>Hay solape horizontal.</summary>
        public bool OverlapsX(Box other, float tolerance)
            => other.XMin < XMax - tolerance && other.XMax > XMin + tolerance;

        /// <summary>Hay solape vertical.</summary>
        public bool OverlapsY(Box other, float tolerance)
            => other.YMin < YMax - tolerance && other.YMax > YMin + tolerance;

        /// <summary>Solape estricto: comparten área. Tocarse por una arista
        /// no cuenta.
        /// </summary>
        public bool Intersects(Box other, float tolerance)
            => OverlapsX(other, tolerance) && OverlapsY(other, tolerance);

        /// <summary>
        /// The tolerance widens the outer box, so edges that touch or poke out by up to the
        /// tolerance still count as inside.
        /// </summary>
        public bool Inside(Box outer, float tolerance)
        {
            return XMin >= outer.XMin - tolerance && XMax <= outer.XMax + tolerance
                && YMin >= outer.YMin - tolerance && YMax <= outer.YMax + tolerance;
        }

        /// <summary>
        /// Invariant culture with one decimal, for logs that read the same on any locale.
        /// </summary>
        public override string ToString()
            => "[" + XMin.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ".." + XMax.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            + " x " + YMin.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ".." + YMax.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "]";
    }

    /// <summary>Geometría del panel de opciones: sitio de las filas que
    /// añade el mod y búsqueda del control más cercano en cada dirección.
    /// </summary>
    public static class RowLayout
    {
        /// <summary>Holgura de alineación de filas, en unidades de Canvas.</summary>
        public const float Tolerance = 0.5f;

        /// <summary>
        /// Posición donde insertar una fila nueva: justo detrás del último
        /// hijo activo y seleccionable, o al final si no hay ninguno.
        /// </summary>
        /// <param name="activeSelectableChildren">Hijos <b>seleccionables y
        /// activos</b> del padre, en orden de jerarquía (de arriba abajo).</param>
        /// <returns>Posición de índice donde insertar.</returns>
        public static int InsertIndex(IList<bool> activeSelectableChildren)
        {
            // Examples: [true, false, true, false] gives 3. All false gives Count (append at the
            // end). An empty list gives 0.
            int last = -1;
            for (int i = 0; i < activeSelectableChildren.Count; i++)
                if (activeSelectableChildren[i]) last = i;
            return last >= 0 ? last + 1 : activeSelectableChildren.Count;
        }

        // ---------------------------------------------------------------
        // Búsqueda del vecino
        // ---------------------------------------------------------------

        /// <summary>
        /// El control más cercano en la dirección pedida, mirando solo por
        /// delante. Coste: la distancia en esa dirección; a igual distancia
        /// gana el de mayor solape en el eje perpendicular.
        /// </summary>
        /// <returns>Índice del vecino o -1 si no hay.</returns>
        public static int Nearest(Box self, IList<Box> others, Direction direction)
        {
            int best = -1;
            // These starting values let the first valid candidate always win.
            float bestCost = float.MaxValue;
            float bestOverlap = -1f;
            for (int i = 0; i < others.Count; i++)
            {
                Box o = others[i];
                float along;   // distancia en la dirección del movimiento
                float across;  // solape en el eje perpendicular
                switch (direction)
                {
                    case Direction.Up:
                        // Up means a greater CenterY (Unity axes). A candidate needs horizontal
                        // overlap and a center more than Tolerance above, so boxes on the same row
                        // are skipped.
                        if (!self.OverlapsX(o, Tolerance) || o.CenterY <= self.CenterY + Tolerance) continue;
                        along = o.CenterY - self.CenterY;
                        across = Math.Min(o.XMax, self.XMax) - Math.Max(o.XMin, self.XMin);
                        break;
                    case Direction.Down:
                        if (!self.OverlapsX(o, Tolerance) || o.CenterY >= self.CenterY - Tolerance) continue;
                        along = self.CenterY - o.CenterY;
                        across = Math.Min(o.XMax, self.XMax) - Math.Max(o.XMin, self.XMin);
                        break;
                    case Direction.Left:
                        if (!self.OverlapsY(o, Tolerance) || o.CenterX >= self.CenterX - Tolerance) continue;
                        along = self.CenterX - o.CenterX;
                        across = Math.Min(o.YMax, self.YMax) - Math.Max(o.YMin, self.YMin);
                        break;
                    default: // Right
                        if (!self.OverlapsY(o, Tolerance) || o.CenterX <= self.CenterX + Tolerance) continue;
                        along = o.CenterX - self.CenterX;
                        across = Math.Min(o.YMax, self.YMax) - Math.Max(o.YMin, self.YMin);
                        break;
                }
                // Distances within 0.001 count as equal, and the larger perpendicular overlap
                // wins. On a full tie the earlier index is kept.
                if (along < bestCost - 0.001f
                    || (Math.Abs(along - bestCost) <= 0.001f && across > bestOverlap))
                {
                    best = i;
                    bestCost = along;
                    bestOverlap = across;
                }
            }
            return best;
        }

        /// <summary>Hay algún control cuya caja solape (estrictamente) con
        /// la del botón.</summary>
        public static bool OverlapsAny(Box self, IList<Box> others)
        {
            // This uses strict Intersects, so boxes that only share an edge are allowed. An empty
            // list gives false.
            for (int i = 0; i < others.Count; i++)
                if (self.Intersects(others[i], Tolerance)) return true;
            return false;
        }

        /// <summary>
        /// Busca un hueco libre y deja en <paramref name="placed"/> la caja
        /// del botón ya corrida. Prueba columna a columna, de izquierda a
        /// derecha empezando por la de la propia fila: el candidato queda un
        /// paso por debajo de la caja más baja de la columna, con el paso
        /// mínimo entre sus cajas (o el doble de la altura de la fila si solo
        /// hay una). Vale el primero que cabe en la página sin solapar nada.
        /// </summary>
        /// <param name="row">Caja propuesta.</param>
        /// <param name="others">Cajas ya en sitio, en este mismo sistema de
        /// referencia.</param>
        /// <param name="page">Página en ese mismo sistema de referencia.</param>
        public static bool TryPlaceBelow(Box row, IList<Box> others, Box page, out Box placed)
        {
            placed = row;

            // The row's own box is the first column, so its column is tried first.
            var columns = new List<Box> { row };
            // la copia se ordena (izquierda a derecha) sin tocar quien la llama
            var sortedOthers = new List<Box>(others);
            // Sorting by XMin makes each new column start at the leftmost box that overlaps no
            // column found so far.
            sortedOthers.Sort((a, b) => a.XMin.CompareTo(b.XMin));
            foreach (Box o in sortedOthers)
            {
                bool covered = false;
                foreach (Box c in columns)
                    if (c.OverlapsX(o, Tolerance)) { covered = true; break; }
                if (!covered) columns.Add(o);
            }

            foreach (Box anchor in columns)
            {
                var blocking = new List<Box>();
                // This collects every box in the column from the full list, not just the one that
                // started it.
                foreach (Box o in others)
                    if (anchor.OverlapsX(o, Tolerance)) blocking.Add(o);
                // For an empty column the anchor stands in as its only box.
                if (blocking.Count == 0) blocking.Add(anchor); // columna libre
                // The sort is by CenterY descending, so the last entry, held in lowest, is the
                // lowest box of the column.
                blocking.Sort((a, b) => b.CenterY.CompareTo(a.CenterY));
                Box lowest = blocking[blocking.Count - 1];

                float spacing = float.MaxValue;
                for (int j = 1; j < blocking.Count; j++)
                {
                    float gap = blocking[j - 1].CenterY - blocking[j].CenterY;
                    // This takes the smallest gap above Tolerance, so boxes with the same center
                    // are ignored. With centers 100, 70 and 40 the spacing is 30, and the
                    // candidate center is 10.
                    if (gap > Tolerance && gap < spacing) spacing = gap;
                }
                // With one box, or all boxes on the same line, the spacing is twice the row
                // height, never under 1. A row 24 high gives 48.
                if (spacing == float.MaxValue)
                    spacing = Math.Max(row.Height * 2f, 1f); // una sola caja: doblar

                // The candidate is aligned to the left edge of the lowest box and centered one
                // spacing below it, at the same size as row.
                Box candidate = row.Offset(lowest.XMin - row.XMin, (lowest.CenterY - spacing) - row.CenterY);
                // The first column whose candidate fits the page and overlaps nothing wins. All
                // boxes must be in the page's frame of reference.
                if (candidate.Inside(page, Tolerance) && !OverlapsAny(candidate, others))
                {
                    placed = candidate;
                    return true;
                }
            }
            // When no column fits, placed is still row, unmoved.
            return false;
        }
    }
}
