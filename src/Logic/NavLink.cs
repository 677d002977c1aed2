namespace TALRONOR.Perf.Logic
{
    /// <summary>Direcciones del mando en el panel de opciones.</summary>
    public enum Direction { Up, Down, Left, Right }

    /// <summary>Grafo de navegación por mando de una fila de botones.</summary>
    /// <remarks>Get and Set pair a node with a neighbour in each Direction.</remarks>
    public interface INavGraph<T> where T : class
    {
        T Get(T self, Direction direction);
        void Set(T self, Direction direction, T neighbour);
    }

    /// <summary>
    /// Inserción de un botón nuevo en la cadena del mando de una fila de
    /// botones. Unity solo recorre vecinos explícitos, así que el botón nuevo
    /// se enlaza con sus vecinos y éstos, cuando no apuntan ya a otro, con él.
    /// </summary>
    public static class NavLink
    {
        public static void Insert<T>(INavGraph<T> graph, T self, T up, T down, T left, T right)
            where T : class
        {
            T resolvedDown = down;
            // With no explicit down, self takes over what up pointed to. If up already points to
            // self, self's own down is reused, so inserting again does not lose the chain.
            if (resolvedDown == null && up != null)
            {
                T across = graph.Get(up, Direction.Down);
                resolvedDown = across == self ? graph.Get(self, Direction.Down) : across;
            }
            // A control never links to itself.
            if (resolvedDown == self) resolvedDown = null;

            graph.Set(self, Direction.Up, up);
            graph.Set(self, Direction.Down, resolvedDown);
            if (up != null) graph.Set(up, Direction.Down, self);
            if (resolvedDown != null)
            {
                T across = graph.Get(resolvedDown, Direction.Up);
                // The lower control's up link is taken only if it was empty or still pointed at
                // up. A link set to another control is left as it is.
                if (across == null || across == up)
                    graph.Set(resolvedDown, Direction.Up, self);
            }

            graph.Set(self, Direction.Left, left);
            graph.Set(self, Direction.Right, right);
            if (left != null)
            {
                T onward = graph.Get(left, Direction.Right);
                // Left's right link is replaced only if it is empty or points at a control self
                // now sits between. The right side below mirrors this.
                if (onward == null || onward == up || onward == right)
                    graph.Set(left, Direction.Right, self);
            }
            if (right != null)
            {
                T onward = graph.Get(right, Direction.Left);
                if (onward == null || onward == up || onward == left)
                    graph.Set(right, Direction.Left, self);
            }
        }
    }
}
