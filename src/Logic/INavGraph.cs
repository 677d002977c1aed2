namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Get and Set pair a node with a neighbour in each Direction.
    /// </summary>
    public interface INavGraph<T> where T : class
    {
        T Get(T node, Direction direction);
        void Set(T node, Direction direction, T target);
    }

    public enum Direction { Up, Down, Left, Right }
}
