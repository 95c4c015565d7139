// Plain stand-in for the A* Pathfinding Project's AstarPath: no navigation graph is built here,
// so a graph update over some bounds is only reported.
using UnityEngine;

public class AstarPath
{
    public static AstarPath active { get; } = new AstarPath();

    public void UpdateGraphs(Bounds _bounds) => Debug.Log($"A* graphs updated around {_bounds.center}");
}
